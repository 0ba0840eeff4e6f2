/*
 * One entry in the home list: a page (PageName set), a favorite (FavoriteId also set), or a group
 * header built with isGroup true. The colors are derived from IsFocused, so changing focus raises
 * notifications for IsFocused, BackgroundColor and NameColor together. Clone and the copy
 * constructor make a separate instance that does not carry focus or the group flag. HomeController
 * compares items by reference and relies on this to tell apart copies of the same page.
 */
using System.ComponentModel;
using GalaSoft.MvvmLight;
using AldeLin.Favorite;
using AldeLin.ViewModelController;

namespace AldeLin.Home
{
    public class HomeItem : INotifyPropertyChanged
    {   
        public string Title { get; private set; }

        public string PageName { get; private set; }

        public FavoriteId FavoriteId { get; private set; }

        public bool IsGroup { get; private set; }

        private bool _IsFocused;
 
        /// <summary>
        /// Computed on every read: Dark when focused, LightBlue otherwise.
        /// </summary>
        public MNColor BackgroundColor
        {
            get
            {
                return new MNColor(IsFocused ? MNColorType.Dark : MNColorType.LightBlue);
            }
        }

        public MNColor NameColor
        {
            get
            {
                return new MNColor(IsFocused ? MNColorType.LightBlue : MNColorType.DarkBlue);
            }
        }

        public bool IsFocused
        {
            get
            {
                return this._IsFocused;
            }

            set
            {
                // Notifies only on a real change. The two color properties are raised as well
                // because their values depend on this flag.
                if (value != this._IsFocused)
                {
                    this._IsFocused = value;
                    this.NotifyPropertyChanged("IsFocused");
                    this.NotifyPropertyChanged("BackgroundColor");
                    this.NotifyPropertyChanged("NameColor");
                }
            }
        }
        
        public string ImagePath { get; private set; }

        /// <summary>
        /// A title-only item; HomeController.RemoveFavorite uses one as a lookup key matched by
        /// title.
        /// </summary>
        public HomeItem(string title)
        {
            this.Title = title;
        }

        public HomeItem(string pageName, string title, string imagePath)
            : this(title)
        {
            this.PageName = pageName;
            this.ImagePath = imagePath;
        }

        public HomeItem(string pageName, string title, string imagePath, FavoriteId favoriteId)
            : this(pageName, title, imagePath)
        {
            this.FavoriteId = favoriteId;
        }

        /// <summary>
        /// Copies the page, title, image and favorite id only; IsFocused and IsGroup start out
        /// false on the copy.
        /// </summary>
        public HomeItem(HomeItem item)
        {
            this.PageName = item.PageName;
            this.Title = item.Title;
            this.ImagePath = item.ImagePath;
            this.FavoriteId = item.FavoriteId;
        }

        public HomeItem(string title, bool isGroup)
        {
            this.Title = title;
            this.IsGroup = isGroup;
        }

        public HomeItem Clone()
        {
            return new HomeItem(this);
        }

        #region INotifyPropertyChanged Members

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(info));
            }
        }
        #endregion

        /// <summary>
        /// Clears the references; HomeViewModel.Destroy calls it for every item in every group.
        /// </summary>
        public void Destroy()
        {
            this.Title = null;
            this.PageName = null;
            this.FavoriteId = null;
            this.ImagePath = null;
        }
    }
}
