/*
 * View model behind the check list view that the controller drives. Init wraps each item in a
 * CheckListItemViewModel and stores the controller's callback, and the list button command
 * forwards the clicked item's Id to that callback. The controller then calls back into CheckItem
 * and SetRowFocus. The row that gains focus becomes SelectedItem, which asks the page to scroll to
 * it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GalaSoft.MvvmLight.Command;
using AldeLin.Common.ViewModelController;

namespace AldeLin.Controls.CheckList
{
    public class CheckListViewModel : MNViewModelBase, ICheckListView
    {
        private Action<string> _OnItemSelectedAction;
        public Action<CheckListItemViewModel> ScrollToSelectedItem;

        private ObservableCollection<CheckListItemViewModel> _Items;
        private CheckListItemViewModel _SelectedItem;

        public virtual bool IsListItemEnabled
        {
            get { return true; }
        }

        public void Init(Action<string> onItemSelectedAction, IList<ICheckListItem> items, int? focusedIndex, bool useSelectionTemplate, bool isSort, bool isShortcutEnabled)
        {
            ListItemButtonCommand = new RelayCommand<CheckListItemViewModel>(OnListItemButtonCommand);

            _Items = new ObservableCollection<CheckListItemViewModel>(items.Select(i => new CheckListItemViewModel(i)));
            _OnItemSelectedAction = onItemSelectedAction;
        }

        public RelayCommand<CheckListItemViewModel> ListItemButtonCommand { get; set; }

        private void OnListItemButtonCommand(CheckListItemViewModel listItem)
        {
            _OnItemSelectedAction(listItem.Id);
        }

        public ObservableCollection<CheckListItemViewModel> Items
        {
            get { return _Items; }
            set
            {
                _Items = value;
                RaisePropertyChanged("Items");
            }
        }

        public CheckListItemViewModel SelectedItem
        {
            get { return _SelectedItem; }
            set
            {
                // Null is ignored, so the last focused row stays selected.
                if (value == null)
                    return;

                _SelectedItem = value;

                if (ScrollToSelectedItem != null)
                    ScrollToSelectedItem(SelectedItem);
                RaisePropertyChanged("SelectedItem");
            }
        }

        public IList<ICheckListItem> AllItems
        {
            // Rows whose item Index is -1 are left out of the list handed back to the controller.
            get { return (_Items.Where(i => i.Item.Index != -1).Select(i => i.Item).ToList()); }
        }

        /// <summary>
        /// Toggles from the value read before any clearing. Example: A is checked, deselectOthers
        /// is true and the id is B, so all are cleared and B is set true; with id A instead, A ends
        /// up unchecked. First throws if the id is missing.
        /// </summary>
        public void CheckItem(string id, bool deselectOthers)
        {
            var checkedItem = _Items.Where(i => i.Id == id).First();
            var before = checkedItem.Checked;
            if (deselectOthers)
            {
                foreach (var item in _Items)
                {
                    item.Checked = false;
                }
            }
            checkedItem.Checked = !before;
            RaisePropertyChanged("Items");
        }

        /// <summary>
        /// Only rows whose state differs are touched, so notifications fire for at most the old and
        /// the new row. An index outside the list just clears focus, and a row that is already
        /// focused is not assigned to SelectedItem again.
        /// </summary>
        public void SetRowFocus(int index)
        {
            if (Items == null)
                return;

            for (var i = 0; i < Items.Count; i++)
            {
                var item = Items[i];
                if (item.IsFocused && i != index)
                    item.IsFocused = false;
                if (!item.IsFocused && i == index)
                {
                    item.IsFocused = true;
                    SelectedItem = item;
                }
            }
        }

        public override void Destroy()
        {
            base.Destroy();
            _OnItemSelectedAction = null;
            ScrollToSelectedItem = null;
        }
    }
}
