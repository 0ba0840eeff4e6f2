/*
 * Declares a view that shows SavedFilter items, reporting a selection with a string and a deletion
 * with a string plus an object.
 */
using System;
using System.Collections.Generic;
namespace AldeLin.List.Filter
{
    public interface IFilterListView : IViewBase
    {
        void Init(Action<string> filterSelectedAction, Action<string, object> filterDeletedAction);
        void SetFilters(List<SavedFilter> filters);
    }
}
