/*
 * Wraps one check list item for binding. Id, Text, Index and Checked read through to the wrapped
 * item, and setting Checked writes back to it, so anyone holding the same item sees the change.
 */
using GalaSoft.MvvmLight;
using AldeLin.ViewModelController;

namespace AldeLin.Controls.CheckList
{
    public class CheckListItemViewModel : ViewModelBase
    {
        private bool _IsFocused;

        public ICheckListItem Item { get; private set; }
        public string Id { get { return Item.Id; } }
        public string Text { get { return Item.Text; } }
        public bool Checked
        {
            get { return Item.Checked; }
            set
            {
                Item.Checked = value;
                RaisePropertyChanged("Checked");
            }
        }

        /// <summary>
        /// Only the colour names are raised, because FontColor and BackgroundColor are derived from
        /// this flag. Focus swaps the main background colour into the text colour.
        /// </summary>
        public bool IsFocused
        {
            get { return _IsFocused; }
            set
            {
                _IsFocused = value;
                RaisePropertyChanged("BackgroundColor");
                RaisePropertyChanged("FontColor");
            }
        }

        public MNColor FontColor
        {
            get { return new MNColor(IsFocused ? MNColorType.MainBackground : MNColorType.SecondaryFontColor); }
        }

        public MNColor BackgroundColor
        {
            get { return new MNColor(IsFocused ? MNColorType.NavigationToolbarBackground : MNColorType.MainBackground); }
        }

        public int Index { get { return Item.Index; } }
        public CheckListItemViewModel(ICheckListItem item)
        {
            Item = item;
        }
    }
}
