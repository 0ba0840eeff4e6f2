/*
 * A bindable menu entry with id, title and optional image. Its text and background colors are
 * computed from IsFocused, and changing focus raises change notifications for both colors so bound
 * views repaint. Subclasses can override whether the item runs directly when it stands alone.
 */
using AldeLin.ViewModelController;
using AldeLin.Model.Configuration;
using System.ComponentModel;

namespace AldeLin
{
    public class MNMenuItem : INotifyPropertyChanged
    {
        private bool _IsFocused = false;
        private AldeLin.ViewModelController.MNColor _TextColor;
        private AldeLin.ViewModelController.MNColor _BackgroundColor;
        public string Title { get; set; }
        public string Id { get; private set; }
        public string ImageNameOrPath { get; set; }
        /// <summary>
        /// The setter notifies only the two color properties, since their getters depend on focus.
        /// </summary>
        public bool IsFocused
        {
            get
            {
                return _IsFocused;
            }
            set
            {
                _IsFocused = value;
                NotifyPropertyChanged("BackgroundColor");
                NotifyPropertyChanged("TextColor");
            }
        }
        /// <summary>
        /// Builds a new MNColor from the focus state on every read; a value assigned through the
        /// setter does not change what the getter returns.
        /// </summary>
        public MNColor TextColor
        {
            get
            {
                return new MNColor(this.IsFocused ? MNColorType.MNMenuItemFocusedTextColor : MNColorType.MNMenuItemNormalTextColor);
            }
            set
            {
                _TextColor = value;
            }
        }
        public MNColor BackgroundColor
        {
            get
            {
                return new MNColor(this.IsFocused ? MNColorType.MNMenuItemFocusedBackgroundColor : MNColorType.MNMenuItemFocusedTextColor);
            }
            set
            {
                _BackgroundColor = value;
            }
        }
        /// <summary>
        /// Defaults to false; MNFieldMenuItem returns a value set at construction.
        /// </summary>
        public virtual bool ExecuteDirectlyIfStandalone
        {
            get { return false; }
        }
        public MNMenuItem(string id, string title, string imageNameOrPath)
        {
            ImageNameOrPath = imageNameOrPath;
            Title = title;
            Id = id;
        }
        /// <summary>
        /// Leaves ImageNameOrPath null.
        /// </summary>
        public MNMenuItem(string id, string title)
        {
            Title = title;
            Id = id;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises the event only when there is at least one subscriber.
        /// </summary>
        protected void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
    }
}
