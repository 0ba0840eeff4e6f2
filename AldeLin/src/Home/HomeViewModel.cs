/*
 * View model behind the home page and the IHomeView that HomeController drives. SetItems replaces
 * the whole group list. AddItem and RemoveItem patch the favorites group in place, matching groups
 * and items by title. Focus is kept as the IsFocused flag on items: SetRowFocus clears the old
 * item and marks the new one, and PageBorder switches between Dark and LightBlue. Clicks from the
 * ItemButtonCommand binding are passed to the delegate registered through SetItemClicked.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using GalaSoft.MvvmLight.Command;
using AldeLin.Pages;
using AldeLin.Resources.Strings;
using AldeLin.Utils;
using AldeLin.ViewModelController;

namespace AldeLin.Home
{
    public class HomeViewModel : PageViewModelBase, IHomeView
    {
        private ObservableCollection<HomeGroupItemViewModel> _Groups;
        /// <summary>
        /// Invoked at the start of SetItems, before the groups are replaced.
        /// </summary>
        public Action BeforeGroupsChanged;
        private HomeItem _SelectedItem;
        /// <summary>
        /// Invoked at the start of every SetRowFocus call, even when the position turns out to be
        /// invalid or already focused.
        /// </summary>
        public Action FocusChanged;
        private Action<HomeItem, bool> _ItemClickedDelegate;
        private Action<bool, HomeGroupItem> _GroupViewShowHideDelegate;

        public ObservableCollection<HomeGroupItemViewModel> Groups
        {
            get
            {
                return this._Groups;
            }

            set
            {
                this._Groups = value;
                this.RaisePropertyChanged("Groups");
            }
        }

        public HomeItem SelectedItem
        {
            get
            {
                return this._SelectedItem;
            }

            set
            {
                // Null is ignored, so SelectedItem and SelectItem keep the last non-null
                // selection.
                if (value == null)
                {
                    return;
                }

                this._SelectedItem = value;
                this.RaisePropertyChanged("SelectedItem");
            }
        }

        /// <summary>
        /// Flattens the groups into one list, with a header item in front of each group. Groups
        /// [Favorites{F1}, All{A, B}] give [Favorites header, F1, All header, A, B]. A new
        /// collection and new header items are built on every read.
        /// </summary>
        public ObservableCollection<HomeItem> GroupsAndItems
        {
            get
            {
                ObservableCollection<HomeItem> groupsAndItems = new ObservableCollection<HomeItem>();
                foreach (var group in this._Groups)
                {
                    groupsAndItems.Add(new HomeItem(group.Title, true));
                    foreach (var item in group)
                    {
                        groupsAndItems.Add(item);
                    }
                }
                
                return groupsAndItems;
            }
        }

        public RelayCommand<HomeItem> ItemButtonCommand { get; set; }

        public bool IsShortcutEnabled { get; set; }

        public override bool IsMainMenuVisible
        {
            get { return false; }
        }

        public override bool IsCloseButtonVisible
        {
            get { return false; }
        }

        public double CurrentScrollPosition { get; set; }

        public HomeViewModel()
        {
            this.ItemButtonCommand = new RelayCommand<HomeItem>(this.OnItemButtonCommand);
            this.SetTitle(Strings.HOME_TITLE);
            this.GroupViewClosingCommand = new RelayCommand(this.OnGroupViewClosingCommand);
            this.GroupViewOpenedCommand = new RelayCommand(this.OnGroupViewOpenedCommand);
        }

        public RelayCommand GroupViewOpenedCommand { get; set; }

        private void OnGroupViewOpenedCommand()
        {
            if (this._GroupViewShowHideDelegate != null)
            {
                this._GroupViewShowHideDelegate(true, null);
            }
        }

        public RelayCommand GroupViewClosingCommand { get; set; }

        private void OnGroupViewClosingCommand()
        {
            if (this._GroupViewShowHideDelegate != null)
            {
                this._GroupViewShowHideDelegate(false, null);
            }
        }

        public void SetItems(List<HomeGroupItem> items)
        {
            if (this.BeforeGroupsChanged != null)
            {
                this.BeforeGroupsChanged();
            }

            // Every group gets a new wrapper, so the previous wrappers, and any focus flags on
            // items that are not reused, are dropped.
            this._Groups = new ObservableCollection<HomeGroupItemViewModel>(items.Select(i => { return new HomeGroupItemViewModel(i); }));
            this.RaisePropertyChanged("Groups");
            this.RaisePropertyChanged("GroupsAndItems");
        }

        public void AddItem(HomeGroupItem group, int groupIndex, int itemIndex)
        {
            // group[0] is the item to add. If a group with the same title is shown, the item is
            // inserted at itemIndex. Otherwise the whole one-item group is inserted at groupIndex,
            // as when the first favorite is added.
            HomeGroupItemViewModel favGroup = this._Groups.FirstOrDefault(gr => gr.Title == group.Title);
            if (favGroup != null)
            {
                favGroup.Insert(itemIndex, group[0]);
            }
            else
            {
                this._Groups.Insert(groupIndex, new HomeGroupItemViewModel(group));
            }

            this.RaisePropertyChanged("Groups");
            this.RaisePropertyChanged("GroupsAndItems");
        }

        public void RemoveItem(HomeGroupItem group)
        {
            HomeGroupItemViewModel favGroup = this._Groups.FirstOrDefault(gr => gr.Title == group.Title);

            // Removes the first item whose title equals group[0].Title. The loop breaks straight
            // after Remove because the collection has just changed.
            foreach (var favorite in favGroup)
            {
                if (favorite.Title == group[0].Title)
                {
                    favGroup.Remove(favorite);
                    if (favGroup.Count == 0)
                    {
                        // Index 0 is removed because HomeController always places the favorites
                        // group first.
                        this._Groups.RemoveAt(0);
                    }
                    
                    this.RaisePropertyChanged("Groups");
                    this.RaisePropertyChanged("GroupsAndItems");
                    break;
                }
            } 
        }

        public void SetItemClicked(Action<HomeItem, bool> del)
        {
            this._ItemClickedDelegate = del;
        }

        public void OnItemButtonCommand(HomeItem item)
        {
            // Forwards with isListRefreshNeeded true.
            this._ItemClickedDelegate(item, true);
        }

        public void SetGroupViewOpenedClosed(Action<bool, HomeGroupItem> groupShowHideDel)
        {
            this._GroupViewShowHideDelegate = groupShowHideDel;
        }

        public override void OnToolBarCommand(PageToolbarItemViewModel selectedItem, MNRect rect)
        {
        }

        public void MoveFocus(bool up)
        {
        }

        /// <summary>
        /// Reports whether both indices fall within the current groups.
        /// </summary>
        private bool IsFocusedItemIsValid(int groupIndex, int index)
        {
            if (this._Groups.Count - 1 < groupIndex)
            {
                return false;
            }

            if (this._Groups[groupIndex].Count - 1 < index)
            {
                return false;
            }

            return true;
        }

        public void SetRowFocus(int groupIndex, int index)
        {
            if (this.FocusChanged != null)
            {
                this.FocusChanged();
            }

            // An invalid position falls back to the first row of the first group. Nothing is
            // focused if there are no groups or the first group is empty.
            if (!this.IsFocusedItemIsValid(groupIndex, index))
            {
                Trace.LogDebug("The focused page position is not valid");
                groupIndex = 0;
                index = 0;
                if (this._Groups.Count == 0 || this._Groups[groupIndex].Count == 0)
                {
                    return;
                }
            }

            // Already focused: nothing to clear or notify.
            if (this._Groups[groupIndex][index].IsFocused)
            {
                return;
            }

            this.RemoveRowFocus();

            this._Groups[groupIndex][index].IsFocused = true;
            // Focus and selection move together, so the Ok key opens the focused row.
            this.SelectedItem = this._Groups[groupIndex][index];
            this.PageBorder = new MNColor(MNColorType.Dark);
            this.RaisePropertyChanged("Groups");
        }

        /// <summary>
        /// Clears IsFocused on the first focused item it finds and stops there. SetRowFocus clears
        /// before setting, so it expects at most one focused item.
        /// </summary>
        public void RemoveRowFocus()
        {
            this.PageBorder = new MNColor(MNColorType.LightBlue);
            
            for (int groupIndex = 0; groupIndex < this._Groups.Count; groupIndex++)
            {
                var group = this._Groups[groupIndex];
                var groupIsFocused = false;
                for (int index = 0; index < group.Count; index++)
                {
                    var item = group[index];
                    if (item.IsFocused)
                    {
                        item.IsFocused = false;
                        groupIsFocused = true;
                        break;
                    }
                }

                if (groupIsFocused)
                {
                    return;
                }
            }
        }

        public HomeItem SelectItem()
        {
            return this._SelectedItem;
        }

        public void SelectGroupHeader(HomeGroupItem groupItem)
        {
           
        }

        public override void Destroy()
        {
            base.Destroy();

            // Destroys every item before dropping the groups, clearing their references.
            if (this._Groups != null)
            {
                foreach (var group in this._Groups)
                {
                    foreach (var item in group)
                    {
                        item.Destroy();
                    }
                }

                this._Groups = null;
            }

            this.ItemButtonCommand = null;
            this._ItemClickedDelegate = null;
            this._GroupViewShowHideDelegate = null;
            this.GroupViewClosingCommand = null;
            this.GroupViewOpenedCommand = null;
            this.FocusChanged = null;
        }
    }
}
