/*
 * Lists the saved filters for one page and context and lets the user open or delete them. Saved
 * filters are loaded from the session's SavedFiltersManager by page name, hierarchy item,
 * related-page flag and favorite name, then passed to the view. Selecting a name rebuilds the
 * filter items for the saved filter's own page and opens a FilterController in a modal dialog.
 * Applying passes the controller's result to the list's apply action, and any other outcome
 * reloads the list. Deleting asks for confirmation, removes the filter from the manager and from
 * the local list, then refreshes the view.
 */
using AldeLin.Card;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.List.Filter;
using AldeLin.Resources.Strings;
using AldeLin.Utils;
using AldeLin.Utils.Modal;
using AldeLin.ViewModelController;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AldeLin.List.Filter
{
    public class FilterListController : ControllerBase
    {
        private IFilterListView _View;
        private List<SavedFilter> _Filters;
        private Page _Page;
        private ChangeLogHierarchyItem _FilterHierarchyItem;
        private bool _OnRelatedPage;
        private string _FavoriteName;
        private Action<IList<ListFilterCriteria>> _ApplyAction;
        private Action _CloseNeededAction;
        private SavedFilter _SavedFilter;
        private List<FilterCriteria> _ListPredefinedFilters;

        public FilterListController(IFilterListView view, Page page, ChangeLogHierarchyItem filterHierarchyItem,
            bool onRelatedPage, string favoriteName, Action<IList<ListFilterCriteria>> applyAction, Action closeNeededAction, SavedFilter savedFilter, List<FilterCriteria> listPredefinedFilters)
            : base(view)
        {
            _View = view;
            _Page = page;
            _FilterHierarchyItem = filterHierarchyItem;
            _OnRelatedPage = onRelatedPage;
            _FavoriteName = favoriteName;
            _ApplyAction = applyAction;
            _CloseNeededAction = closeNeededAction;
            _SavedFilter = savedFilter;
            _ListPredefinedFilters = listPredefinedFilters;

            // The view's callbacks are wired before the first load, so they are in place by the
            // time the view shows any filters.
            view.Init(OnFilterSelected, OnFilterDeleted);
            LoadFilters();
        }

        private void OnFilterSelected(string name)
        {
            // First throws if the name is not in _Filters, so the view must only report names it
            // received from SetFilters.
            SavedFilter savedFilter = _Filters.First(f => f.Name == name);
            // The saved filter's own recorded page name picks the page, not _Page.
            Page savedPage = SessionManager.Instance.Configuration.GetPageByName(savedFilter.PageName);

            var filterView = MNPlatform.Inst.ViewFactory.CreateFilterView();

            // Both start as null so the callbacks below can capture them before they are assigned;
            // the callbacks read them only when invoked.
            FilterController filterController = null;
            ICloseableDialog filterDialog = null;

            // ToList copies the single configured filters, so own criteria added below change only
            // this copy and not the saved filter.
            var configuredFilters = savedFilter.ConfiguredFilters.Where(f => f.Type == ListFilterType.ConfiguredSingle).ToList();
            if (savedFilter.OwnFilterSet != null && (bool)savedFilter.OwnFilterSet)
            {
                // Own criteria are added only when the saved filter asks for them and none are
                // present yet, which avoids a duplicate.
                if (!configuredFilters.Any(f => f.IsOwn))
                {
                    OwnFilterHelper.AddOwnCriteria(configuredFilters, savedPage, true, ListFilterType.ConfiguredSingle);
                }
            }

            var filterItems = FilterHelper.GetFilterItems(savedPage, savedFilter.PredefinedFilters, savedFilter.ConfiguredFilters);
            // Every configured filter's field name counts as activated, whatever its type.
            var activatedKeys = savedFilter.ConfiguredFilters.Select(c => c.Field.Name).ToList();
            FilterHelper.ApplyLastUsedSearchType(_SavedFilter, filterItems, activatedKeys);

            filterController = new FilterController(filterView, filterItems, activatedKeys, isReportFilter: false, 
                filterAppliedAction: (applied) => 
                {
                    if (applied)
                    {
                        _ApplyAction(filterController.GetResult());
                    }
                    else
                    {
                        // When the dialog ends without applying, the list is reloaded from the
                        // manager.
                        LoadFilters();
                    }
                }, 
                closeNeededAction: (closeList) =>
                {
                    // The dialog closes before the controller is destroyed; closeList also closes
                    // the surrounding list.
                    filterDialog.CloseDialog();
                    if (closeList)
                    {
                        _CloseNeededAction();
                    }
                    filterController.Destroy();
                },
                page: savedPage, configuredSingleFilters: configuredFilters, 
                filterHierarchyItem: savedFilter.ParentPageName != null ? new ChangeLogHierarchyItem { PageName = savedFilter.ParentPageName, FieldName = savedFilter.ParentFieldName } : null,
                onRelatedPage: savedFilter.OnRelatedPage, favoriteName: savedFilter.FavoriteName, 
                filterName: savedFilter.Name, isDefault: savedFilter.IsDefault,
                savingEnabled: true, listPredefinedFilters: _ListPredefinedFilters);

            // The title is the filtering caption followed by the filter's name.
            filterDialog = MNPlatform.Inst.ModalDialogHandler.ShowModalDialog(this, 
                String.Format("{0}: {1}", Strings.TITLE_FILTERING, savedFilter.Name), filterController, filterController.GetButtons(), 
                ModalDialogSize.FullHeight, ModalDialogStyle.AldeLinBlue, (byButton) =>
                {
                    // Closing the dialog other than by a button still destroys the controller.
                    if (!byButton)
                    {
                        filterController.Destroy();
                    }
                }, false
            );
        }

        private void OnFilterDeleted(string name, object owner)
        {
            // The owner is passed on to the message box, and nothing is removed unless the user
            // answers yes.
            MNPlatform.Inst.MessageBoxHelper.ShowYesNoQuestion(Strings.WARNING_TITLE, Strings.DELETE_QUESTION, (yes) =>
            {
                if (yes)
                {
                    SavedFilter savedFilter = _Filters.First(f => f.Name == name);
                    // Besides the name, the manager needs the full key: page, parent page and
                    // field, related-page flag and favorite name.
                    SessionManager.Instance.SavedFiltersManager.Remove(name, savedFilter.PageName, savedFilter.ParentPageName, savedFilter.ParentFieldName, savedFilter.OnRelatedPage, savedFilter.FavoriteName);
                    // The local list is edited and shown again instead of being reloaded from the
                    // manager.
                    _Filters.Remove(savedFilter);
                    _View.SetFilters(_Filters);
                }
            }, owner);
        }

        private void LoadFilters()
        {
            // _Filters is replaced wholesale, and the selection and delete handlers look names up
            // in this list.
            _Filters = SessionManager.Instance.SavedFiltersManager.Get(_Page.Name, _FilterHierarchyItem, _OnRelatedPage, _FavoriteName);
            _View.SetFilters(_Filters);
        }
    }
}
