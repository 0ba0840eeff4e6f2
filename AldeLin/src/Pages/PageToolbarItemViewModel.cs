/*
 * Wraps an MNMenuItem for data binding, reading its values straight from the item; the two setters
 * write into the wrapped item, then raise change notification so bound views re-read the value.
 */
using GalaSoft.MvvmLight;

namespace AldeLin.Pages
{
    public class PageToolbarItemViewModel : ViewModelBase
    {
        public MNMenuItem Item { get; private set; }

        public string Title { get { return Item.Title; } }

        public string Id { get { return Item.Id; } }

        public string ImageNameOrPath { get { return Item.ImageNameOrPath; } }

        public PageToolbarItemViewModel(MNMenuItem item)
        {
            Item = item;
        }

        public void SetImageNameOrPath(string imageNameOrPath)
        {
            Item.ImageNameOrPath = imageNameOrPath;
            RaisePropertyChanged("ImageNameOrPath");
        }

        public void SetTitle(string title)
        {
            Item.Title = title;
            RaisePropertyChanged("Title");
        }
    }
}
