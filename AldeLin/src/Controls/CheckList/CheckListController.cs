/*
 * Drives a check list view from item clicks and keyboard shortcuts, in single or multiple
 * selection mode. The constructor hands OnItemSelected to the view as its click callback, so
 * clicks and the Ok shortcut share one path: it updates focus, toggles the check through the view
 * and fires an optional one-shot action. _FocusedRowIndex is the controller's own copy of the
 * focused row and is kept in step with the view through SetRowFocus. Checked state is read back
 * from the view through AllItems and CheckedItems.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.ViewModelController;

#region

using AldeLin.Shortcut;
using AldeLin.Utils;

#endregion

namespace AldeLin.Controls.CheckList
{
    public class CheckListController : ControllerBase
    {
        private bool _IsMultipleSelection;
        /// <summary>
        /// Optional callback that runs once on the first selection and is then cleared. While it is
        /// set, the Ok shortcut also reports the key as handled when there is nothing to select.
        /// </summary>
        private Action<string> _ItemSelectedAction;
        private int? _FocusedRowIndex;
        /// <summary>
        /// Set by OnItemSelected. False means the selection is final, so the Ok shortcut closes the
        /// dialog.
        /// </summary>
        private bool _IsOnlySelect;
        private bool _IsSort;
        private IList<ICheckListItem> _Items;
        private bool _HandleKeys;

        public ICheckListView CheckListView
        {
            get { return (ICheckListView)View; }
        }

        public CheckListController(ICheckListView view, bool isMultipleSelection, IList<ICheckListItem> items, bool handleKeys, bool isSort)
            : base(view)
        {
            _IsMultipleSelection = isMultipleSelection;
            _Items = items;
            _HandleKeys = handleKeys;
            _IsSort = isSort;

            // Focus starts on the first checked item. If no item is checked, the index is left null
            // here and SetInitialFocus falls back to row 0.
            if (_HandleKeys && items.Count > 0)
            {
                //focus the first checked element
                var checkedItem = items.FirstOrDefault(i => i.Checked);
                if (checkedItem != null)
                    _FocusedRowIndex = items.IndexOf(checkedItem);
            }

            CheckListView.Init(OnItemSelected, items, _FocusedRowIndex, _HandleKeys, _IsSort, IsShortcutEnabled);

            SetInitialFocus();
        }

        /// <summary>
        /// Builds single-selection items whose Id and Text are both the given name, with sorting
        /// on, so SetInitialFocus moves no focus. The action is assigned only after the chained
        /// constructor has already initialised the view.
        /// </summary>
        public CheckListController(ICheckListView view, Action<string> onItemSelectedAction, List<string> names, bool handleKeys )
            : this(view, false, names.Select(s => new CheckListItem() {Id = s, Text = s}).Cast<ICheckListItem>().ToList(), handleKeys, true)
        {
            _ItemSelectedAction = onItemSelectedAction;
        }

        /// <summary>
        /// Focus is drawn only when the list is unsorted and shortcuts are enabled. Otherwise
        /// _FocusedRowIndex keeps whatever the constructor found, possibly null.
        /// </summary>
        private void SetInitialFocus()
        {
            if (!_IsSort && IsShortcutEnabled)
            {
                if (_FocusedRowIndex != null)
                    CheckListView.SetRowFocus(_FocusedRowIndex.Value);
                else
                {
                    _FocusedRowIndex = 0;
                    CheckListView.SetRowFocus(0);
                }
            }
        }

        private void OnItemSelected(string id)
        {
            // First throws if the id is not in _Items.
            var item = _Items.First(i => i.Id == id);
            _FocusedRowIndex = _Items.IndexOf(item);

            if (!_IsSort && IsShortcutEnabled)
                CheckListView.SetRowFocus(_FocusedRowIndex.Value);

            // In single selection with no pending action, picking an already checked item changes
            // nothing and marks the choice as final. Any other case toggles the item, clearing the
            // others when only one may be checked. Example: A is checked and B is focused, so Ok
            // checks B and clears A; a second Ok on B then closes the dialog.
            if (!_IsMultipleSelection && _ItemSelectedAction == null && item.Checked)
            {
                _IsOnlySelect = false;
            }
            else
            {
                _IsOnlySelect = true;
                CheckListView.CheckItem(id, !_IsMultipleSelection);
                if (_ItemSelectedAction != null)
                {
                    _ItemSelectedAction(id);
                    _ItemSelectedAction = null;
                }
            }
        }

        public IList<ICheckListItem> AllItems
        {
            get { return CheckListView.AllItems; }
        }

        public IList<ICheckListItem> CheckedItems
        {
            get { return AllItems.Where(item => item.Checked).ToList(); }
        }

        public override bool OnKeyUp(int key)
        {
            // Keys are ignored only when key handling or shortcuts are off and Enter/Esc closing
            // is off as well.
            if ((!_HandleKeys || !IsShortcutEnabled) && !IsCloseWindowOnEnterEscEnabled)
                return false;

            // if no shortcuts are enabled, just call the base functionality
            if (!IsShortcutEnabled)
            {
                return base.OnKeyUp(key);
            }

            GlobalShortcut? fittingGlobalShortcut = SessionManager.Instance.ShortcutSettingsManager.GetGlobal(key);

            if (fittingGlobalShortcut != null)
            {
                if (fittingGlobalShortcut == GlobalShortcut.Ok)
                {
                    bool isCalledFromServerProcessing = _ItemSelectedAction != null;
                    // With no items or no focused row, the key counts as handled only while a
                    // one-shot action is still waiting.
                    if (_Items.Count == 0 || _FocusedRowIndex == null)
                        return isCalledFromServerProcessing;
                    OnItemSelected(_Items[_FocusedRowIndex.Value].Id);

                    if (!_IsOnlySelect)
                        MNPlatform.Inst.ModalDialogHandler.CloseTopMostDialog(this, true);
                    return true;
                }
                else if (fittingGlobalShortcut == GlobalShortcut.Up || fittingGlobalShortcut == GlobalShortcut.Down)
                {
                    int nextIndex;
                    if (fittingGlobalShortcut == GlobalShortcut.Up)
                    {
                        // A null focus counts as row 0, so Up does nothing there and Down moves to
                        // row 1. The index stops at both ends instead of wrapping.
                        if (_Items.Count == 0 || _FocusedRowIndex.GetValueOrDefault() == 0)
                            return true;
                        nextIndex = _FocusedRowIndex.GetValueOrDefault() - 1;
                    }
                    else
                    {
                        if (_Items.Count == 0 || _FocusedRowIndex.GetValueOrDefault() == _Items.Count - 1)
                            return true;
                        nextIndex = _FocusedRowIndex.GetValueOrDefault() + 1;
                    }
                    _FocusedRowIndex = nextIndex;
                    
                    CheckListView.SetRowFocus(_FocusedRowIndex.Value);
                    return true;
                }
            }
            return base.OnKeyUp(key);
        }

        public override void Destroy()
        {
            base.Destroy();
            _ItemSelectedAction = null;
        }
    }
}
