/*
 * View model behind the boolean editor. It exposes the checked state with change notification and
 * a read-only text, both first filled by Init.
 */
using System.Runtime.CompilerServices;
using GalaSoft.MvvmLight.Command;
using AldeLin.Common.ViewModelController;
using AldeLin.ViewModelController;

namespace AldeLin.Card.ModifyControl
{
    public class BooleanEditorViewModel : MNViewModelBase, IBooleanEditorView
    {
        private bool _IsChecked;
        private string _Text;
        public bool IsChecked
        {
            get
            {
                return _IsChecked;
            }
            set
            {
                // Notification is raised on every assignment, including ones that leave the value
                // unchanged.
                _IsChecked = value;
                RaisePropertyChanged("IsChecked");
            }
        }
        public string Text
        {
            get
            {
                return _Text;
            }
        }
        /// <summary>
        /// Writes the backing fields directly, so no change notification is raised for these
        /// initial values; Text can only be set here.
        /// </summary>
        public void Init(bool isChecked, string text)
        {
            _IsChecked = isChecked;
            _Text = text;
        }
    }
}
