/*
 * Wraps one HomeGroupItem in an observable collection for binding. Its items are copied once at
 * construction, so later changes to the wrapped group do not appear here; Title is always read
 * through Item.
 */
using System.Collections.ObjectModel;
using AldeLin.ViewModelController;

namespace AldeLin.Home
{
    public class HomeGroupItemViewModel : ObservableCollection<HomeItem>
    {
        public HomeGroupItem Item { get; set; }
        public MNColor BackgroundColor { get; set; } 

        public string Title
        {
            get { return Item.Title; }
        }

        public HomeGroupItemViewModel(HomeGroupItem groupItem)
        {
            Item = groupItem;
            foreach (var item in groupItem)
            {
                Add(item);
            }
        }
    }
}
