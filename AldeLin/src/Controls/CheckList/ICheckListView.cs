/*
 * Check list view set up with items, a selection callback that takes a string, an optional focused
 * index, and template, sort and shortcut flags; items are checked by id and focused by index.
 */
using System.Collections.Generic;
using System;

namespace AldeLin.Controls.CheckList
{
    public interface ICheckListView : IViewBase
    {
        void Init(Action<string> onItemSelectedAction, IList<ICheckListItem> items, int? focusedIndex, bool useSelectionTemplate, bool isSort, bool isShortcutEnabled);

        IList<ICheckListItem> AllItems { get; }

        void CheckItem(string id, bool deselectOthers);
        void SetRowFocus(int index);
    }
}
