/*
 * Drives one list page: it builds the toolbar, turns list items into view rows, loads data in the
 * background through ListDownloader, and keeps selection, keyboard focus and the opened row
 * consistent across reloads. The two constructors set it up either as a browsing list that opens
 * related cards or as a selectable lookup list that tracks one chosen value and may put an empty
 * entry at index 0. All filtering goes through one ListFilter that the filter dialogs, saved
 * filters, the own filter toggle, favorites and barcode scans rewrite before asking for a refresh.
 * A barcode scan on a browsing list can keep the filter it replaced so OnNextPagesClosed can put
 * it back later. Both constructors run Init before anything else, because it wires the view
 * callbacks and reads the order keys, image field, own filter and barcode fields the toolbar is
 * built from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Barcode;
using AldeLin.Resources.Strings;
using AldeLin.Card;
using AldeLin.Card.FieldValues;
using AldeLin.Controls.CheckList;
using AldeLin.Database;
using AldeLin.Help;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Model.Sort;
using AldeLin.List.Filter;
using AldeLin.List.Sort;
using AldeLin.ListAndCard;
using AldeLin.ListAndCard.ActionProcessing;
using AldeLin.State;
using AldeLin.Utils;
using AldeLin.Utils.BackgroundWorkHelper;
using AldeLin.Utils.Modal;
using AldeLin.Settings;
using AldeLin.Shortcut;
using AldeLin.ViewModelController;
using AldeLin.WebService.Parser;

namespace AldeLin.List
{
    /// <summary>
    /// The class is not partial, so members used here but not declared, such as _FocusedRowIndex,
    /// _HasPageFocus, _HasBarcodeFocus, _ProgressView, _ParentHierarchyItem and
    /// _BarcodeFocusSetter, come from ListAndCardControllerBase.
    /// </summary>
    public class ListController : ListAndCardControllerBase
    {
        #region constants

        private const string DLG_BUTTON_ID_OK = "DLG_BUTTON_ID_OK";
        private const string DLG_BUTTON_ID_RESET = "DLG_BUTTON_ID_RESET";
        private const string DLG_BUTTON_ID_CANCEL = "DLG_BUTTON_ID_CANCEL";

        /// <summary>
        /// Toolbar ids are also the ids OnToolBarClicked dispatches on; any id that matches none of
        /// them is handed on as a filter menu id.
        /// </summary>
        private const string TOOLBAR_BUTTON_ID_BARCODE = "BARCODE";
        public const string TOOLBAR_BUTTON_ID_ADD = "ADD";
        public const string TOOLBAR_BUTTON_ID_REFRESH = "REFRESH";
        public const string TOOLBAR_BUTTON_ID_SORTING = "SORTING";
        public const string TOOLBAR_BUTTON_ID_FILTER = "FILTER";
        private const string TOOLBAR_BUTTON_ID_FLOW_FILTER = "FLOW_FILTER";
        private const string TOOLBAR_BUTTON_ID_OWN = "OWN";

        /// <summary>
        /// Saved filter menu entries use this prefix followed by the filter name;
        /// OnFilterMenuClicked cuts the prefix off by its length to get the name back.
        /// </summary>
        private const string MENU_ID_FILTER_ITEM_PREFIX = "MENU_ID_FILTER_ITEM_PREFIX";
        private const string MENU_ID_FILTER_EDIT = "MENU_ID_FILTER_EDIT";
        private const string MENU_ID_FILTER_SAVED_LIST = "MENU_ID_FILTER_SAVED_LIST";

        #endregion constants

        #region lookupParentInfo

        /// <summary>
        /// Assigned only in Init: the browsing constructor passes null and the lookup constructor
        /// passes its argument through.
        /// </summary>
        public ParentInfo LookupParentInfo { get; private set; }

        #endregion lookupParentInfo

        #region private fields

        /// <summary>
        /// One inner list per barcodeable field group. Only each group's first entry is used to
        /// identify the group, and _FieldToBarcode is matched against that entry's Field by name.
        /// It stays empty when the barcode manager is not initialized or not enabled, which hides
        /// the barcode button and blocks barcode focus.
        /// </summary>
        private IList<IList<BarcodeFieldInfo>> _BarcodeableFields;

        /// <summary>
        /// Field a device scan goes into when smart scanning is off. It is cycled by
        /// SetNextBarcodeField and, in single focus mode, shown as the barcode button text.
        /// </summary>
        private Field _FieldToBarcode;

        /// <summary>
        /// Filter captured before a barcode scan on a browsing list. It is stored only after a
        /// FilterByBarcode refresh succeeds, cleared by a plain filter refresh, and consumed by
        /// OnNextPagesClosed.
        /// </summary>
        private BeforeBarcodingInfo _BeforeBarcodingInfo;

        /// <summary>
        /// Created on first use by a device button click or by a scan, and destroyed in Destroy.
        /// </summary>
        private RelatedBarcodeHelper _RelatedBarcodeHelper;

        /// <summary>
        /// Sort keys for the page; when the list is empty the sort toolbar item is left out.
        /// </summary>
        private List<OrderKey> _OrderKeys;

        private IListActionListener _ActionListener;
        /// <summary>
        /// First visible cacheable image field of the page, or null. When set, every row gets an
        /// image path and Init puts the view into image mode.
        /// </summary>
        private Field _CacheableImageField;


        private IListView _View;

        /// <summary>
        /// Null means no data has been loaded (IsRefreshed is false). Otherwise it holds the rows
        /// exactly as shown, so for lookup lists with the empty entry, index 0 is an EmptyListItem
        /// and real rows start at 1.
        /// </summary>
        private IList<ListItem> _Items;

        private ListFilter _Filter;

        /// <summary>
        /// Field and value of the own filter, filled by InitOwnFilter; a null field hides the own
        /// toggle and leaves creation filters without an own entry.
        /// </summary>
        private Field _OwnFilterField;


        private IFieldValue _OwnFilterValue;

        /// <summary>
        /// Column positions within ListItem.Values of the stored value and of the displayed value.
        /// Only the lookup constructor sets them, and .Value is read only on lookup paths.
        /// </summary>
        private int? _SelectedValueFieldIndex;
        private int? _SelectedVisibleValueFieldIndex;

        /// <summary>
        /// Index into _Items of the chosen row; -1 means nothing is chosen and GetSelectedItem
        /// returns null.
        /// </summary>
        private int _SelectedIndex = -1;
        /// <summary>
        /// Last row whose selection was confirmed; OnKeyUp compares against it so a second Ok on
        /// the same row runs _ItemSelectedByFocus instead of only selecting again.
        /// </summary>
        private int _OldSelectedIndex;

        /// <summary>
        /// Written by SetSelection, including -1; ScrollToListItem falls back to it when no row is
        /// marked open.
        /// </summary>
        private int _LastKnownOpenedItemIndex;

        /// <summary>
        /// Row currently shown as opened. After a refresh it is found again by reference, so only
        /// the same instance gets its IsOpen flag back.
        /// </summary>
        private ListItem _OpenedItem;

        /// <summary>
        /// Raw value of the chosen row in the value column; empty string for the empty entry. After
        /// a barcode scan on a lookup list it holds the scanned text, so the next refresh selects
        /// the matching row.
        /// </summary>
        private string _SelectedValue;
        /// <summary>
        /// True only for the lookup constructor. It also decides the modal owner, the filter
        /// hierarchy used for last used options, and whether the add button can appear.
        /// </summary>
        private bool _Selectable;
        private bool _AddEmptyItem;

        /// <summary>
        /// Keys of the focused row, kept so keyboard focus can follow the same record after the
        /// list is reordered or reloaded.
        /// </summary>
        private IList<string> _FocusedItemKeys;

        /// <summary>
        /// Called when Ok is pressed on a row that was already selected; set only by the lookup
        /// constructor.
        /// </summary>
        private Action _ItemSelectedByFocus;

        /// <summary>
        /// True while the page has not been searched yet. It is passed as init to UpdateList so the
        /// first selection also becomes the focus, and it is saved in ListState.
        /// </summary>
        private bool _InitialRefresh;

        private Card.Card _ParentCard;

        /// <summary>
        /// Together with page name, related page flag and favorite name, this is the key under
        /// which saved filters are looked up and cleared.
        /// </summary>
        private ChangeLogHierarchyItem _FilterHierarchyItem;

        private bool _OnRelatedPage;

        /// <summary>
        /// Overrides every other title source once set; OnAddedToFavorites sets it to the
        /// favorite's name.
        /// </summary>
        private string _Title;
        private string _ParentFieldCaption;

        private bool _ReadOnly;
        /// <summary>
        /// Passed to ListDownloader as ForceDownload; the browsing constructor always passes false.
        /// </summary>
        private bool _ForceDownload;

        /// <summary>
        /// Toolbar rect captured when a camera scan starts; the scan result arrives later and uses
        /// it to place the field selection menu.
        /// </summary>
        private MNRect _BarcodeRect;

        #endregion private fields

        /// <summary>
        /// Recomputed on every read from the current filter, so callers get the criteria as they
        /// are at that moment.
        /// </summary>
        public IList<FilterCriteria> CreationFilters
        {
            get { return GetCreationFilters(); }
        }

        #region public methods

        /// <summary>
        /// Shared setup for both constructors. The order matters: InitOwnFilter and InitBarcode
        /// must run before ToolBarItems is read, since that property uses _OwnFilterField,
        /// _BarcodeableFields and _FieldToBarcode, and _OrderKeys must be loaded first for the sort
        /// item.
        /// </summary>
        protected void Init(IListView view, IList<ListItem> listItems, ListFilter filter,
            ChangeLogHierarchyItem filterHierarchyItem, bool onRelatedPage, ParentInfo lookupParentInfo,
            IListActionListener actionListener, IProgressView progressView, bool readOnly, bool forceDownload)
        {
            _ProgressView = progressView;

            _ReadOnly = readOnly;
            _ForceDownload = forceDownload;

            _View = view;
            _Filter = filter;
            _FilterHierarchyItem = filterHierarchyItem;
            _OnRelatedPage = onRelatedPage;
            LookupParentInfo = lookupParentInfo;
            
            _ActionListener = actionListener;

            // Both click overloads are registered: one by row index, one by offline card id.
            _View.SetListItemClicked(new Action<int, bool>(OnItemClicked));
            _View.SetListItemClicked(new Action<OfflineCardId>(OnItemClicked));

            _OrderKeys = OrderKeyManager.GetOrderKeys(Page);

            _CacheableImageField = Page.GetCacheableImageFields().FirstOrDefault(f => f.IsVisible);

            InitOwnFilter();
            // A null list means the page has not been searched; _Items then starts empty while
            // _InitialRefresh records that no load has happened.
            _Items = listItems ?? new List<ListItem>();
            _InitialRefresh = listItems == null;
            // The original listItems is passed, so a null list shows the initial search label, and
            // isInit lets the filter panel open automatically on first load.
            ShowNoItemLabel(listItems, true);

            _HelpType = HelpType.List;

            InitBarcode();

            var toolbarItems = ToolBarItems;
            _View.SetToolBarItems(toolbarItems);
            _View.SetToolBarClicked(OnToolBarClicked);
            // The toolbar is shown only when the list is not read-only and at least one toolbar
            // item exists.
            _View.SetMode(readOnly, _CacheableImageField != null,
                !readOnly && toolbarItems.Count > 0);
        }

        /// <summary>
        /// Browsing constructor: rows open the related page, and the list may be read-only. It
        /// passes no lookup parent info and never forces a download.
        /// </summary>
        public ListController(IListView view, IProgressView progressView, Page page, string tagName, int pageIndex,
            IList<ListItem> listItems, ListFilter filter, ChangeLogHierarchyItem parentHierarchyItem, ChangeLogHierarchyItem filterHierarchyItem,
            bool onRelatedPage, FavoriteMenu hasFavoriteMenu, Favorite.FavoriteId favoriteId, Card.Card parentCard,
            IListActionListener listActionListener, bool readOnly, IBarcodeFocusSetter barcodeFocusSetter, string parentFieldCaption, bool openedByDefaultDrillDown)
            : base(view, hasFavoriteMenu, favoriteId, page, tagName, pageIndex, listActionListener, parentHierarchyItem, barcodeFocusSetter, openedByDefaultDrillDown)
        {
            _ParentCard = parentCard;
            _ParentFieldCaption = parentFieldCaption;
            Init(view, listItems, filter, filterHierarchyItem, onRelatedPage, null, listActionListener, progressView, readOnly, false);
            // Set after Init because GetTitle reads Page and the parent card and caption stored
            // just above.
            _View.SetTitle(GetTitle());
            UpdateList(_Items);
        }

        /// <summary>
        /// Lookup constructor: rows select a value instead of opening a card, and an empty entry
        /// may be added so the user can pick no value.
        /// </summary>
        public ListController(IListView view, IProgressView progressView, Page page, string tagName, int pageIndex,
            IList<ListItem> listItems, ListFilter filter, ChangeLogHierarchyItem filterHierarchyItem,
            bool onRelatedPage, ParentInfo lookupParentInfo, string selectedValue, int selectedValueFieldIndex, int selectedVisibleValueFieldIndex,
            bool addEmptyItem, FavoriteMenu hasFavoriteMenu, Favorite.FavoriteId favoriteId,
            IListActionListener listActionListener, bool forceDownload, Action itemSelectedByFocus, string parentFieldCaption)
            : base(view, hasFavoriteMenu, favoriteId, page, tagName, pageIndex, listActionListener)
        {
            // Must be set before Init, because ToolBarItems reads _Selectable to decide the add
            // button and the order of the last two items.
            _Selectable = true;
            _ItemSelectedByFocus = itemSelectedByFocus;
            _AddEmptyItem = addEmptyItem;
            _ParentFieldCaption = parentFieldCaption;

            IList<ListItem> extListItems;
            if (_AddEmptyItem)
            {
                // The second argument is whether data was passed at all; AddEmptyItem uses it to
                // add the empty entry to a loaded but empty list.
                extListItems = AddEmptyItem(listItems, listItems != null, filter);
            }
            else
            {
                // A new list is made so rows added or removed later do not change the caller's
                // list.
                extListItems = listItems != null ? new List<ListItem>(listItems) : null;
            }

            Init(view, extListItems, filter, filterHierarchyItem, onRelatedPage, lookupParentInfo, listActionListener, progressView, false, forceDownload);

            // The column indexes are only needed for selection, so they are set after Init and
            // before the selected row is looked up.
            _SelectedValueFieldIndex = selectedValueFieldIndex;
            _SelectedVisibleValueFieldIndex = selectedVisibleValueFieldIndex;
            _SelectedValue = selectedValue;

            _View.SetSelectionInfo(_Selectable, _SelectedValueFieldIndex, _SelectedVisibleValueFieldIndex);

            bool selectionChanged;
            // Finds the row holding selectedValue. Example: rows [empty, A, B] with value B skips
            // the empty entry, matches row 2 and reports no change.
            int? selectedIndex = GetSelectedListItemIndex(_Items, selectedValue, selectedValueFieldIndex,
                out selectionChanged);
            if (selectedIndex.HasValue)
            {
                _SelectedIndex = selectedIndex.Value;
            }

            // init is true, so the row found here also becomes the keyboard focus row.
            UpdateList(_Items, selectedIndex, init:true, selectionChanged: selectionChanged);
        }

        /// <summary>
        /// Built fresh on each read. Order: barcode, add, own, filter, then the view settings item
        /// and refresh, whose order depends on viewSettingsFirst.
        /// </summary>
        private IList<MNMenuItem> ToolBarItems
        {
            get
            {
                // On the portal the barcode, own filter and flow filter items are left out; add,
                // filter, refresh and sort still follow their own rules.
                bool hideToolbar = MNPlatform.Inst.PlatformType == MNPlatformType.Portal;

                var items = new List<MNMenuItem>();
                if (!hideToolbar && _BarcodeableFields.Count > 0)
                {
                    var title = Strings.LIST_TOOLBAR_TITLE_BARCODE;
                    // In single focus mode the button is labelled with the current target field.
                    // _FieldToBarcode is set here because SetCurrentBarcodeField picks a field
                    // whenever any group exists.
                    if (BarcodeManager.FocusMode == BarcodeFocusMode.SingleFocus)
                    {
                        title = _FieldToBarcode.LocalizedName;
                    }

                    items.Add(new MNMenuItem(TOOLBAR_BUTTON_ID_BARCODE, title, _HasBarcodeFocus ? ResourceHelper.CreateImageId("barcode_focused") : ResourceHelper.CreateImageId("barcode")));
                }

                // Add needs a browsing list, insert permission and a related page to open the new
                // record in.
                if (Page.InsertAllowed && !_Selectable && Page.RelatedPage != null)
                {
                    items.Add(new MNMenuItem(TOOLBAR_BUTTON_ID_ADD, Strings.LIST_TOOLBAR_TITLE_ADD, ResourceHelper.CreateImageId("add")));
                }

                if (!hideToolbar && IsOwnFilterToolbarItemVisible())
                {
                    items.Add(CreateOwnFilterToolBarItem());
                }

                if (!Page.HideListFilter)
                {
                    items.Add(new MNMenuItem(TOOLBAR_BUTTON_ID_FILTER, Strings.LIST_TOOLBAR_TITLE_FILTER, GetFilterImage()));
                }

                MNMenuItem refreshItem = !Page.HideListRefresh
                    ? new MNMenuItem(TOOLBAR_BUTTON_ID_REFRESH, Strings.MENU_REFRESH, ResourceHelper.CreateImageId("search"))
                    : null;

                // Sort needs at least one order key and must not be hidden by the page.
                MNMenuItem sortItem = _OrderKeys.Count > 0 && !Page.HideListSort
                     ? new MNMenuItem(TOOLBAR_BUTTON_ID_SORTING, Strings.LIST_TOOLBAR_TITLE_SORTING, ResourceHelper.CreateImageId("sort"))
                     : null;

                MNMenuItem flowFilterItem = !hideToolbar && Page.HasFlowFilterField && !Page.HideListFlowFilters
                    ? new MNMenuItem(TOOLBAR_BUTTON_ID_FLOW_FILTER, Strings.FLOW_FILTER, ResourceHelper.CreateImageId("sort"))
                    : null;

                // When both sort and flow filter exist they are grouped under one view settings
                // item that opens a menu; otherwise whichever one exists stands alone, or nothing.
                MNMenuItem group = null;
                if (sortItem != null && flowFilterItem != null)
                {
                    group = new MNMenuItemGroup(Strings.VIEW_SETTINGS, ResourceHelper.CreateImageId("sort"));
                    ((MNMenuItemGroup)group).Items.Add(sortItem);
                    ((MNMenuItemGroup)group).Items.Add(flowFilterItem);
                }
                else
                {
                    if (sortItem != null) group = sortItem;
                    if (flowFilterItem != null) group = flowFilterItem;
                }

                // Example: a browsing list holding barcode, own and filter items (three) on a
                // platform that does not show every item gets refresh before view settings; a
                // lookup list always gets view settings first.
                var viewSettingsFirst = _Selectable || MNPlatform.Inst.PlatformBehavior.AllListToolbarItemVisible || items.Count <= 2;
                AddPageToolbarItem(items, viewSettingsFirst ? group : refreshItem);
                AddPageToolbarItem(items, viewSettingsFirst ? refreshItem : group);

                return items;
            }
        }

        /// <summary>
        /// The own toggle is hidden when the own field is already fixed by a predefined filter,
        /// since the user could not change it anyway.
        /// </summary>
        private bool IsOwnFilterToolbarItemVisible()
        {
            return _OwnFilterField != null && !_Filter.IsOwnInPredefined(_OwnFilterField.Name);
        }

        /// <summary>
        /// Lets the caller pass optional items and skips the null ones.
        /// </summary>
        private void AddPageToolbarItem(List<MNMenuItem> items, MNMenuItem item)
        {
            if (item == null) return;
            items.Add(item);         
        }

        /// <summary>
        /// The icon reflects whether the own criterion is currently among the configured filters.
        /// </summary>
        private MNMenuItem CreateOwnFilterToolBarItem()
        {
            return new MNMenuItem(TOOLBAR_BUTTON_ID_OWN, Strings.LIST_TOOLBAR_TITLE_SALES_PERSON_CODE, GetOwnFilterImagePath());
        }

        /// <summary>
        /// The item is looked up in a freshly built toolbar. If the id names a group, its child
        /// items are shown as a context menu and nothing else happens.
        /// </summary>
        public override void OnToolBarClicked(string id, MNRect rect, bool? yesAnswered = null)
        {
            Trace.LogInfo("Toolbar clicked: " + id);
            var item = FindToolbarItem(ToolBarItems, id);
            if(item is MNMenuItemGroup)
            {
                var currItem = (MNMenuItemGroup) item;
                _View.ShowToolbarContextMenu(currItem.Items, rect, GetModalOwner());
                return;
            }

            if (id == TOOLBAR_BUTTON_ID_REFRESH)
            {
                Refresh(RefreshType.Refresh);
            }
            else if (id == TOOLBAR_BUTTON_ID_SORTING)
            {
                OnSortClicked();
            }
            else if (id == TOOLBAR_BUTTON_ID_OWN)
            {
                OnOwnFilterClicked();
            }
            else if (id == TOOLBAR_BUTTON_ID_ADD)
            {
                OnAddClicked();
            }
            else if (id == TOOLBAR_BUTTON_ID_FILTER)
            {
                OnFilterClicked(rect);
            }
            else if (id == TOOLBAR_BUTTON_ID_FLOW_FILTER)
            {
                OnFlowFilterClicked();
            }
            else if (id == TOOLBAR_BUTTON_ID_BARCODE)
            {
                OnBarcodeClicked(rect);
            }
            else
            {
                // Any id that is not a toolbar id, such as saved filter, edit or saved list menu
                // entries, is treated as a filter menu choice.
                OnFilterMenuClicked(id);
            }
        }

        private void ShowNoItemLabel(IList<ListItem> listItems)
        {
            ShowNoItemLabel(listItems, false);
        }

        /// <summary>
        /// A null list means not searched yet and shows the initial search label; an empty list
        /// shows the no items label. Example: null gives (true, false), an empty list (false,
        /// true), a filled list (false, false).
        /// </summary>
        private void ShowNoItemLabel(IList<ListItem> listItems, bool isInit)
        {
            bool isPageRefreshed = listItems == null;
            bool showNoItems = listItems != null && listItems.Count == 0;
            _View.SetInitialSearchLabelVisible(isPageRefreshed, showNoItems);

            // When this page has focus and shortcuts are on, focus moves to the empty list area so
            // key handling keeps working without rows.
            if (_HasPageFocus && IsShortcutEnabled)
            {
                if (isPageRefreshed || showNoItems)
                {
                    _View.SetEmptyListFocus();
                }
            }

            // The loaded callback is cleared on every call and set again only during Init for an
            // unsearched page that opens its filter panel automatically, so the filter dialog
            // opens once at most.
            _View.SetOnLoadedDelegate(null);
            if (isInit)
            {  
                if (isPageRefreshed && Page.ShowFilterPanelAuto) _View.SetOnLoadedDelegate(OnLoaded);
            }
        }

        /// <summary>
        /// Also called from OnAddedToFavorites, because the barcodeable fields depend on the filter
        /// that favorites change.
        /// </summary>
        private void InitBarcode()
        {
            if (BarcodeManager.IsInitialized && BarcodeManager.IsEnabled)
            {
                SetCurrentBarcodeField();
            }
            else
            {
                _BarcodeableFields = new List<IList<BarcodeFieldInfo>>();
            }
        }
         
        /// <summary>
        /// Convenience overload with no pre-refresh action and no barcode state.
        /// </summary>
        private void Refresh(RefreshType type)
        {
            Refresh(null, type, null);
        }

        private void RefreshWithAction(RefreshType type, Action<IProgressView> actionBeforeRefresh)
        {
            Refresh(actionBeforeRefresh, type, null);
        }

        /// <summary>
        /// RefreshList runs as background work; OnRefreshFinished then receives either the
        /// exception or the loaded items, together with the refresh type and any pre-scan filter to
        /// store.
        /// </summary>
        private void Refresh(Action<IProgressView> actionBeforeRefresh, RefreshType type, BeforeBarcodingInfo beforeBarcodingInfo)
        {
            BackgroundWorkStarter.StartWithRet(_ProgressView, p => RefreshList(p, actionBeforeRefresh),
                (ex, listItems) => OnRefreshFinished(ex, listItems, type, beforeBarcodingInfo));
        }

        /// <summary>
        /// Runs inside the background work started by Refresh.
        /// </summary>
        private IList<ListItem> RefreshList(IProgressView progressView, Action<IProgressView> actionBeforeRefresh)
        {
            // Checks whether the page needs an online call before loading, using a remembered
            // answer keyed by page.
            PageActionBase.CheckOnlineCall(Page, DontAskOrRememberHelper.MakeSettingsId(DontAskOrRememberHelper.Id.OnlineCallRefreshList, Page), progressView, GetModalOwner());
            // The optional action runs in the same background work before the download, so sort
            // keys or flow filters it saves are already in place when the list loads.
            if (actionBeforeRefresh != null) actionBeforeRefresh(progressView);

            progressView.ProgressMessage = Strings.SEARCH_PROGRESS;
            // Filters are passed as copies. Lookup lists on pages without a temporary offline key
            // are loaded online only.
            return new ListDownloader().LoadOrDownload(new ListDownloadParam(Page)
            {
                ProgressView = _ProgressView,
                PredefinedFilters = _Filter.RealPredefinedCopies,
                ConfiguredFilters = _Filter.RealConfiguredCopies,
                ParentCardHierarchyItem = _ParentHierarchyItem,
                ForceDownload = _ForceDownload,
                OnlineOnly = !Page.HasTemporaryOfflineKey && _Selectable,
                IsConnectedOffline = ConnectionStateManager.Inst.IsConnectedOffline
            }
            );            
        }

        private void OnRefreshFinished(Exception ex, IList<ListItem> listItems, RefreshType type, BeforeBarcodingInfo beforeBarcodingInfo)
        {
            if (ex != null)
            {
                // A cancelled online call ends the refresh with no error box and no change to the
                // list.
                if (!(ex is OnlineCallCanceledException))
                {
                    ErrorHelper.ShowError(ex, null, GetModalOwner());
                    // On any other error the list becomes empty (not null), selection is cleared
                    // for lookup lists and the page no longer counts as unsearched.
                    IList<ListItem> items = new List<ListItem>();
                    _Items = new List<ListItem>(items);
                    if (_Selectable)
                    {
                        _SelectedIndex = -1;
                        _SelectedValue = string.Empty;
                    }
                    _InitialRefresh = false;
                    UpdateList(items);
                    ShowNoItemLabel(items);
                }
                return;
            }
            IList<ListItem> extListItems = listItems;
            // The empty entry is inserted again after each load, because the downloaded list never
            // contains it.
            if (_Selectable && _AddEmptyItem)
            {
                extListItems = AddEmptyItem(listItems, listItems != null, _Filter);
            }
            // _Items takes a copy, or null when the download returned nothing.
            _Items = extListItems != null ? new List<ListItem>(extListItems) : null;
            if (_Selectable)
            {
                bool selectionChanged;
                // Row positions change with new data, so the selection is located again by the
                // stored value rather than kept by index.
                int? selectedIndex = GetSelectedListItemIndex(extListItems, _SelectedValue, _SelectedValueFieldIndex.Value,
                    out selectionChanged);

                // _InitialRefresh is still true on the first load, so that load also moves focus
                // to the selected row.
                UpdateList(extListItems, selectedIndex, init: _InitialRefresh, selectionChanged: selectionChanged);
                if (selectedIndex.HasValue)
                {
                    // The empty entry stores an empty value. Any other row gives the selected
                    // value from its configured field.
                    if (extListItems[selectedIndex.Value] is EmptyListItem)
                    {
                        _SelectedValue = string.Empty;
                    }
                    else
                    {
                        _SelectedValue = extListItems[selectedIndex.Value].Values[_SelectedValueFieldIndex.Value].Value;
                    }
                    _SelectedIndex = selectedIndex.Value;
                }
                else
                {
                    // No row matches, so nothing is selected; _SelectedValue is kept, so a later
                    // refresh can still find the row.
                    _SelectedIndex = -1;
                }
            }
            else
            {
                UpdateList(extListItems);

                // A filter refresh drops the pre-scan filter, so OnNextPagesClosed will not
                // restore an older filter over one the user chose since.
                if (type == RefreshType.Filter)
                {
                    _BeforeBarcodingInfo = null;
                }
            }
            _InitialRefresh = false;
            ShowNoItemLabel(extListItems);

            // Only the same instance as _OpenedItem is marked open again, compared by reference.
            if (_Items != null)
            {
                for (int i = 0; i < _Items.Count; i++)
                {
                    if (_Items[i] == _OpenedItem)
                    {
                        _Items[i].IsOpen = true;
                        break;
                    }
                }
            }

            // Re-shows the open row as selected on browsing lists; SetSelection does nothing for
            // lookup lists and on the portal.
            SetSelection(null);

            // Once the list has 1000 or more rows, reached is true and no automatic opening
            // follows, even after the user closes the warning.
            CheckListItemCountLimit(GetModalOwner(), reached =>
            {
                if (reached) return;

                // After a barcode filter, a single match is acted on at once: on a lookup list two
                // rows mean the empty entry plus one match, so row 1 is chosen; on a browsing list
                // one row is opened.
                if (type == RefreshType.FilterByBarcode)
                {
                    if(_Selectable)
                    {
                        if(extListItems != null && extListItems.Count == 2)
                        {
                            OnItemClicked(1, true);
                        }
                    }
                    else
                    {
                        // The pre-scan filter is stored only now, after the barcode refresh
                        // succeeded, so a failed refresh leaves the earlier state.
                        _BeforeBarcodingInfo = beforeBarcodingInfo;
                        if (extListItems != null && extListItems.Count == 1)
                        {
                            OnItemClicked(0, true);
                        }
                    }
                }
            });
        }

        private void UpdateList(IList<ListItem> items, int? selectedIndex)
        {
            UpdateList(items, selectedIndex, false, false);
        }

        /// <summary>
        /// On the first load or when the selection moved, focus jumps to the selected row;
        /// otherwise CalculateRowFocus tries to keep the focused record and falls back to the
        /// selected row or row 0.
        /// </summary>
        private void UpdateList(IList<ListItem> items, int? selectedIndex, bool init, bool selectionChanged)
        {
            if (init || selectionChanged)
            {
                if (selectedIndex != null)
                {
                    StoreFocusIndex(selectedIndex.Value, items);
                }                
            }

            CalculateRowFocus(items, selectedIndex == null ? 0 : selectedIndex.Value);
            _View.UpdateList(CollectRows(items), selectedIndex, _FocusedRowIndex, IsShortcutEnabled);
        }

        /// <summary>
        /// For lists without a selection; when focus cannot be kept it falls back to row 0.
        /// </summary>
        private void UpdateList(IList<ListItem> items)
        {
            CalculateRowFocus(items, 0);
            _View.UpdateList(CollectRows(items), _FocusedRowIndex, _HasPageFocus, IsShortcutEnabled);
        }

        /// <summary>
        /// Turns items into view rows. Portal rows carry one value per grid field; rows on other
        /// platforms instead carry whether they are the opened row.
        /// </summary>
        private IList<ListItemRow> CollectRows(IList<ListItem> items)
        {
            List<ListItemRow> listItemRows = new List<ListItemRow>();
            IList<KeyValuePair<Field, bool>> gridFieldReadability = null;
            if (MNPlatform.Inst.PlatformType == MNPlatformType.Portal)
            {
                // Each pair is a grid field and a flag saying whether its value may be shown.
                gridFieldReadability = Page.FieldsForGridListItem;
            }
            int openedItemIndex = GetOpenedItemIndex();
            if (items != null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    ListItem listItem = items[i];
                    string imagePath = null;
                    if (_CacheableImageField != null)
                    {
                        // An image path is looked up for each row only when the page has a visible
                        // cacheable image field.
                        imagePath = SessionManager.Instance.CacheableFileDownloader.GetFilePath(Page, listItem,
                                listItem.OfflineCardId, _CacheableImageField);
                    }

                    FieldsControl fieldsControl = null;
                    if (!(listItem is EmptyListItem))
                    {
                        // A value of the FieldControl type is parsed to get the row's display
                        // style; the empty entry has no values and gets none.
                        ListItemField fieldsControlField = listItem.Values
                            .Where(field => field.Field.MobileType == MobileType.FieldControl).FirstOrDefault();
                        if (fieldsControlField != null)
                        {                            
                            fieldsControl = new FieldsControlParser().Parse(fieldsControlField.Value);
                        }
                    }

                    if (MNPlatform.Inst.PlatformType == MNPlatformType.Portal)
                    {
                        List<ListItemField> fieldValues = new List<ListItemField>();
                        if (!(listItem is EmptyListItem))
                        {
                            foreach (KeyValuePair<Field, bool> listItemFieldInfo in gridFieldReadability)
                            {
                                // First needs every grid field to be present in the item's values;
                                // a missing one throws InvalidOperationException.
                                ListItemField field =
                                    listItem.Values.First(lif => lif.Field.Name == listItemFieldInfo.Key.Name);
                                // Fields that may not be shown keep their raw value but get an
                                // empty visible text.
                                fieldValues.Add(
                                    new ListItemField(field.Field, field.Value, listItemFieldInfo.Value ? field.GetVisibleValue(!MNPlatform.Inst.PlatformBehavior.MultilinesOnList) : string.Empty, listItemFieldInfo.Value));
                            }
                        }
                        listItemRows.Add(new ListItemRow(i, listItem.FirstLine, listItem.SecondLine, fieldValues, imagePath,
                            listItem.OfflineCardId, fieldsControl == null ? null : fieldsControl.ListItemStyle));
                    }
                    else
                    {                        
                        // Non-portal rows carry a flag for the opened row, found once before the
                        // loop.
                        listItemRows.Add(new ListItemRow(i, listItem.FirstLine, listItem.SecondLine, imagePath, fieldsControl == null ? null : fieldsControl.ListItemStyle,
                            openedItemIndex == i));
                    }
                }
            }
            return listItemRows;
        }

        /// <summary>
        /// Click arriving by card id: it opens a bare ListItem that holds only the id, and is
        /// ignored when the page has no related page.
        /// </summary>
        private void OnItemClicked(OfflineCardId cardId)
        {
            if (Page.RelatedPage == null) return;

            ListItem listItem = new ListItem(null, new List<ListItemField>(), null, null, cardId);
            OpenCard(listItem);
        }

        private void OnItemClicked(ListItemRow listItemRow)
        {
            OnItemClicked(listItemRow.Index, true);
        }

        /// <summary>
        /// Click by row index. Browsing lists without a related page ignore it, and lookup lists
        /// always handle it.
        /// </summary>
        private void OnItemClicked(int index, bool setFocus)
        {
            if (Page.RelatedPage == null && !_Selectable) return;

            ListItem item = _Items[index];
            _SelectedIndex = _Items.IndexOf(item);
            
            // The clicked row becomes the focus row, and its keys are stored so focus follows it
            // across reloads.
            StoreFocusIndex(_SelectedIndex, _Items);

            if (_Selectable)
            {
                if (item is EmptyListItem)
                {
                    _SelectedValue = string.Empty;
                }
                else
                {
                    _SelectedValue = item.Values[_SelectedValueFieldIndex.Value].Value;
                }

                // With shortcuts off, or for a click that does not set focus, the row is selected
                // at once and recorded as confirmed; with keyboard focus, confirming is left to
                // the Ok handling in OnKeyUp.
                if (!setFocus || !IsShortcutEnabled)
                {
                    _View.SetSelection(index);
                    _OldSelectedIndex = index;
                }

                if (IsShortcutEnabled) _View.SetRowFocus(index);
            }
            else
            {
                if (IsShortcutEnabled)
                {
                    _View.SetRowFocus(index);

                    // Tells the listener this page now has focus before the card opens.
                    _ActionListener.OnPageFocusSelected(_PageIndex);

                }
                OpenCard(item);
            }                      
        }

        /// <summary>
        /// Report pages open the page named by the row's PageName field; other pages open their
        /// related page.
        /// </summary>
        private void OpenCard(ListItem listItem)
        {
            Page nextPage;
            if (Page.IsReportPage)
            {
                nextPage = SessionManager.Instance.Configuration.GetPageByName(listItem.GetFieldByName("PageName").Value);
            }
            else nextPage = Page.RelatedPage;

            // The listener may take over the selection; a true result stops the default opening.
            if (_ActionListener.OnListItemSelecting(nextPage, listItem)) return;

            // Null when there is no parent hierarchy, so a top-level list opens cards without one.
            ChangeLogHierarchyItem listHierarchyItem = CreateListHierarchyItem();

            _ActionListener.CreatePageActionStarter().OpenListItem(_PageIndex, listItem, nextPage, Page,
                _ParentHierarchyItem, listHierarchyItem);
        }

        private string GetOwnFilterImagePath()
        {
            if (_Filter.IsOwnInConfigured)
            {
                return ResourceHelper.CreateImageId("salesperson_on");
            }
            return ResourceHelper.CreateImageId("salesperson_off");
        }

        private void InitOwnFilter()
        {
            // Fills _OwnFilterField and _OwnFilterValue from the page; the field stays null when
            // the page has none.
            OwnFilterHelper.GetOwnFieldAndValue(Page, out _OwnFilterField, out _OwnFilterValue);
        }

        /// <summary>
        /// Toggles the own criterion. Both branches first remove the existing own criterion so
        /// adding it back never duplicates it. The list is not reloaded here; the filter icons and
        /// last used options are updated.
        /// </summary>
        private void OnOwnFilterClicked()
        {
            if (_Filter.IsOwnInConfigured)
            {
                _Filter.RemoveConfigured(_OwnFilterField.Name, true);
            }
            else
            {
                _Filter.RemoveConfigured(_OwnFilterField.Name, true);
                _Filter.AddConfigured(_OwnFilterField, _OwnFilterValue, FilterSearchType.Equal, false, true);
            }

            ApplyFilterIconState();
            ApplyOwnFilterIconState();
            SaveLastUsedFilterOptions();
        }

        /// <summary>
        /// Returns the first criterion on the own field, or null when there is no own field or no
        /// such criterion.
        /// </summary>
        private FilterCriteria GetOwnFilter(IList<FilterCriteria> filters)
        {
            if (_OwnFilterField == null) return null;

            foreach (FilterCriteria filter in filters)
            {
                if (filter.Field.Name == _OwnFilterField.Name)
                {
                    return filter;
                }
            }

            return null;
        }

        /// <summary>
        /// Rules in order: no rows gives null; one row gives 0; a lookup list with two rows gives
        /// 1; an empty value gives 0; otherwise the first non-empty row whose value column equals
        /// the value. isChanged stays true unless a match confirms the same value.
        /// </summary>
        private int? GetSelectedListItemIndex(IList<ListItem> listItems, string selectedValue, int selectedValueFieldIndex, out bool isChanged)
        {
            isChanged = true;
            if (listItems == null || listItems.Count == 0)
            {
                return null;
            }
            if (listItems.Count == 1)
            {
                return 0;
            }

            if (_Selectable && listItems.Count == 2)
            {
                // Example: rows [empty, X] with value X gives index 1 and no change; with value Y,
                // index 1 and a change.
                isChanged = string.IsNullOrEmpty(selectedValue) ||
                            listItems[1].Values[selectedValueFieldIndex].Value != selectedValue;
                return 1;               
            }

            if (string.IsNullOrEmpty(selectedValue))
            {
                return 0;
            }

            for (int i = 0; i < listItems.Count; i++)
            {
                ListItem listItem = listItems[i];
                // The empty entry has no values to compare and is skipped.
                if(listItem is EmptyListItem) continue;
                if (listItem.Values[selectedValueFieldIndex].Value == selectedValue)
                {
                    isChanged = false;
                    return i;
                }
            }
            // Not found: null, with isChanged still true.
            return null;
        }

        /// <summary>
        /// Opens creation of a new record for this page through the listener.
        /// </summary>
        private void OnAddClicked()
        {
            _ActionListener.CreatePageActionStarter().Create(_PageIndex, Page);
        }

        /// <summary>
        /// Chains this list under its parent so cards opened from it know which list they came
        /// from; null without a parent.
        /// </summary>
        private ChangeLogHierarchyItem CreateListHierarchyItem()
        {
            if (_ParentHierarchyItem == null) return null;

            return new ChangeLogHierarchyItem { ParentHierarchy = _ParentHierarchyItem, ListPageName = Page.Name };
        }

        /// <summary>
        /// parentCards is asked from the listener only when there is a parent hierarchy; parentCard
        /// is its first element, or null when the result is null or empty.
        /// </summary>
        public void GetParentInfo(out ChangeLogHierarchyItem listHierarchyItem, out Card.Card parentCard,
            out IList<Card.Card> parentCards)
        {
            listHierarchyItem = CreateListHierarchyItem();

            parentCard = null;
            parentCards = null;
            if (_ParentHierarchyItem != null)
            {
                parentCards = _ActionListener.GetParentCards(TagName, _ParentHierarchyItem);
                parentCard = parentCards == null || parentCards.Count == 0 ? null : parentCards[0];
            }            
        }

        /// <summary>
        /// Copies, so callers can change the list without touching _Filter.
        /// </summary>
        public List<FilterCriteria> GetPredefinedFilters()
        {
            return _Filter.PredefinedCopies.Cast<FilterCriteria>().ToList();
        }

        /// <summary>
        /// Creation filters are the predefined criteria whose filter type is not plain Filter, plus
        /// the own configured criterion when the own field is not already fixed by a predefined
        /// one. New records start with these values.
        /// </summary>
        private IList<FilterCriteria> GetCreationFilters()
        {
            List<FilterCriteria> creationFilters = new List<FilterCriteria>(_Filter.PredefinedCopies.Where(pf => pf.Type == ListFilterType.Predefined && pf.FilterType != CriteriaFilterType.Filter).Cast<FilterCriteria>());
            if (_OwnFilterField != null && !_Filter.Predefined.Any(f => f.Field.Name == _OwnFilterField.Name))
            {
                ListFilterCriteria ownFilter = _Filter.GetOwnInConfiguredNotGrouped(_OwnFilterField.Name);
                if (ownFilter != null)
                {
                    creationFilters.Add(ownFilter);
                }
            }

            return creationFilters;
        }

        /// <summary>
        /// Null stays null. The empty entry goes first when there are rows, or when data was
        /// loaded, is empty and no configured filter is set. Example: loaded empty with no filter
        /// gives [empty]; loaded empty with a filter gives [].
        /// </summary>
        private static IList<ListItem> AddEmptyItem(IList<ListItem> listItems, bool filled, ListFilter filter)
        {
            if (listItems == null) return null;

            List<ListItem> modifiedList = new List<ListItem>(listItems);

            if (listItems.Count > 0 || filled && listItems.Count == 0 && !filter.IsConfiguredSet(false))
            {
                // The caption is shown in angle brackets to set it apart from real values.
                EmptyListItem item = new EmptyListItem(string.Format("<{0}>", Strings.RELATED_PAGE_EMPTY_ITEM_TITLE));
                modifiedList.Insert(0, item);
            }

            return modifiedList;
        }

        /// <summary>
        /// The empty entry yields empty strings; other rows give their value and visible value
        /// columns. Null when nothing is selected.
        /// </summary>
        public SelectedItem GetSelectedItem()
        {
            if (_SelectedIndex < 0)
            {
                return null;
            }
            ListItem item = _Items[_SelectedIndex];
            if (item is EmptyListItem)
            {
                return new SelectedItem
                {
                    Value = string.Empty,
                    VisibleValue = string.Empty
                };
            }
            return new SelectedItem
            {
                Value = item.Values[_SelectedValueFieldIndex.Value].Value,
                VisibleValue = item.Values[_SelectedVisibleValueFieldIndex.Value].Value
            };
        }

        /// <summary>
        /// The sort dialog saves the chosen keys on Apply. If the change needs new data, saving
        /// runs as the pre-refresh action of a reload; otherwise it runs as its own background
        /// work.
        /// </summary>
        private void OnSortClicked()
        {
            var vm = MNPlatform.Inst.ViewFactory.CreateSortView();
            var controller = new SortController(vm, Page, _OrderKeys);

            Action<IProgressView, IList<ICheckListItem>, bool> saveAction = (p, checkedItems, ascending) =>
            {
                p.ProgressMessage = Strings.SEARCH_PROGRESS;
                controller.SaveUserKeySelection(checkedItems, ascending);
            };

            Action action = () =>
            {
                // Values are read from the view model when Apply is pressed and captured for the
                // background work.
                var checkedItems = vm.CheckedItems;
                var ascending = vm.Ascending;

                if (vm.IsListRefreshNeeded)
                    RefreshWithAction(RefreshType.Refresh, p => saveAction(p, checkedItems, ascending));
                else
                    BackgroundWorkStarter.Start(_ProgressView, p => saveAction(p, checkedItems, ascending), OnSortSavingFinished);
            };

            MNPlatform.Inst.ModalDialogHandler.ShowModalDialog(GetModalOwner(), 
                Strings.LIST_TOOLBAR_TITLE_SORTING, controller, ModalDialogButtonListHelper.GetApplyCancelButtons(action), ModalDialogSize.FullHeight, ModalDialogStyle.AldeLinBlue);
        }

        /// <summary>
        /// Errors from saving sort keys without a reload end up here.
        /// </summary>
        private void OnSortSavingFinished(Exception ex)
        {
            if (ex != null)
            {
                ErrorHelper.ShowError(ex, null, GetModalOwner());
            }
        }

        /// <summary>
        /// With no saved filters the editor opens directly; otherwise a menu lists the saved
        /// filters by name followed by edit and saved list entries.
        /// </summary>
        private void OnFilterClicked(MNRect rect)
        {
            List<SavedFilter> savedFilters = SessionManager.Instance.SavedFiltersManager.Get(Page.Name, _FilterHierarchyItem, _OnRelatedPage, GetFavoriteName());
            if (savedFilters.Count == 0)
            {
                ShowFilter();
                return;
            }

            List<MNMenuItem> menuItems = savedFilters.Select(sf => new MNMenuItem(string.Format("{0}{1}", MENU_ID_FILTER_ITEM_PREFIX, sf.Name), sf.Name)).ToList();
            menuItems.Add(new MNMenuItem(MENU_ID_FILTER_EDIT, Strings.MENU_FILTER_EDIT));
            menuItems.Add(new MNMenuItem(MENU_ID_FILTER_SAVED_LIST, Strings.MENU_SAVED_FILTERS));

            _View.ShowToolbarContextMenu(menuItems, rect, GetModalOwner());
        }

        /// <summary>
        /// Opens the filter editor on copies of the current criteria, so nothing changes until the
        /// apply callback calls ApplyFilters.
        /// </summary>
        private void ShowFilter()
        {
            var vm = MNPlatform.Inst.ViewFactory.CreateFilterView();
            FilterController controller = null;
            ICloseableDialog filterDialog = null;
            List<FilterItem> filterItems = FilterHelper.GetFilterItems(Page, _Filter.PredefinedCopies, _Filter.ConfiguredCopies);
            List<string> configuredItemNames = _Filter.Configured.Select(c => c.Field.Name).ToList();

            // Search types from the last used options are applied to the editor items before it
            // opens.
            FilterHelper.ApplyLastUsedSearchType(GetSavedFilter(), filterItems, configuredItemNames);

            controller = new FilterController(vm, filterItems, configuredItemNames, false, (applied) =>
            {
                if (_View == null)
                {
                    MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.UNEXPECTED_EXCEPTION_OCCURED);
                    return;
                }
                bool isEmptyListAfterFilter;
                // The editor's flag becomes isListRefreshNeeded: true reloads, false clears the
                // list without a download.
                ApplyFilters(controller.GetResult(out isEmptyListAfterFilter), savedFilter: false, isListRefreshNeeded: isEmptyListAfterFilter);
            }, closeList =>
            {
                // filterDialog is assigned after the controller is built; the callback reads it
                // only when called, by which point it is set.
                filterDialog.CloseDialog();
                controller.Destroy();
            }, Page, _Filter.ConfiguredCopies.Where(f => f.Type == ListFilterType.ConfiguredSingle).ToList(), _FilterHierarchyItem, _OnRelatedPage, GetFavoriteName(), GetPredefinedFilters());
            // A dialog closed other than by a button still destroys the controller.
            filterDialog = MNPlatform.Inst.ModalDialogHandler.ShowModalDialog(GetModalOwner(), 
                Strings.LIST_TOOLBAR_TITLE_FILTER, controller, controller.GetButtons(), ModalDialogSize.FullHeight, ModalDialogStyle.AldeLinBlue, 
                byButton => { if (!byButton) { controller.Destroy(); } }, false);
        }

        private void OnFilterMenuClicked(string menuItemId)
        {
            if (menuItemId == MENU_ID_FILTER_EDIT)
            {
                ShowFilter();
            }
            else if (menuItemId == MENU_ID_FILTER_SAVED_LIST)
            {
                ShowFilterList();
            }
            else
            {
                // Menu ids for saved filters are the prefix followed by the name, so the name is
                // what follows the prefix.
                string filterName = menuItemId.Substring(MENU_ID_FILTER_ITEM_PREFIX.Length);
                SavedFilter savedFilter;
                // Inside a favorite, saved filters are looked up under the favorite's name.
                if (FavoriteId != null)
                {
                    savedFilter = SessionManager.Instance.SavedFiltersManager.Get(filterName, Page.Name, _FilterHierarchyItem, _OnRelatedPage, SessionManager.Instance.FavoritesManager.Get(FavoriteId).Name);
                }
                else
                {
                    savedFilter = SessionManager.Instance.SavedFiltersManager.Get(filterName, Page.Name, _FilterHierarchyItem, _OnRelatedPage, null);
                }

                // A saved filter brings both predefined and configured criteria and, with
                // savedFilter true, replaces the configured set without keeping current entries.
                ApplyFilters(savedFilter.PredefinedFilters, savedFilter.ConfiguredFilters, savedFilter: true);
            }
        }

        private void ShowFilterList()
        {
            var vm = MNPlatform.Inst.ViewFactory.CreateFilterListView();
            FilterListController controller = null;
            ICloseableDialog filterDialog = null;
            controller = new FilterListController(vm, Page, _FilterHierarchyItem, _OnRelatedPage, GetFavoriteName(), filters =>
            {
                // Filters picked from the saved list are applied as configured criteria and merged
                // with the current ungrouped ones.
                ApplyFilters(filters, false);
            }, () =>
            {
                filterDialog.CloseDialog();
            }, GetSavedFilter(), GetPredefinedFilters());
            filterDialog = MNPlatform.Inst.ModalDialogHandler.ShowModalDialog(GetModalOwner(),
                Strings.TITLE_SAVED_FILTER_LIST, controller, ModalDialogButtonListHelper.GetCloseButton(), ModalDialogSize.FullHeight, ModalDialogStyle.AldeLinBlue);
        }

        private string GetFavoriteName()
        {
            return FavoriteId != null ? SessionManager.Instance.FavoritesManager.Get(FavoriteId).Name : null;
        }

        private bool ApplyFilters(IList<ListFilterCriteria> configuredFilters, bool savedFilter, bool isListRefreshNeeded)
        {
            return ApplyFilters(null, configuredFilters, savedFilter, isListRefreshNeeded);
        }

        private bool ApplyFilters(IList<ListFilterCriteria> configuredFilters, bool savedFilter)
            {
                return ApplyFilters(null, configuredFilters, savedFilter);
            }

        /// <summary>
        /// Builds a new ListFilter from the current predefined criteria and the given configured
        /// ones, updates icons and last used options, then reloads or clears. Returns whether a
        /// configured filter is set afterwards.
        /// </summary>
        private bool ApplyFilters(IList<ListFilterCriteria> predefinedFilters, IList<ListFilterCriteria> configuredFilters, bool savedFilter, bool isListRefreshNeeded = true)
        {
            List<ListFilterCriteria> modifiedConfiguredFilters = new List<ListFilterCriteria>(configuredFilters);
            if (!savedFilter)
            {
                // Outside saved filters, current ungrouped configured criteria survive when the
                // new set has nothing on their field. Example: current own on field S, editor
                // returns field N, result [N, S].
                foreach (ListFilterCriteria singleFilter in _Filter.Configured.Where(f => !f.IsGrouped))
                {
                    if (!modifiedConfiguredFilters.Any(f => f.Field.Name == singleFilter.Field.Name))
                    {
                        modifiedConfiguredFilters.Add(singleFilter);
                    }
                }
            }
            _Filter = new ListFilter(_Filter.Predefined, modifiedConfiguredFilters);
            if (predefinedFilters != null)
            {
                // Predefined criteria from a saved filter are added on top of those kept from the
                // current filter.
                _Filter.AddPredefined(predefinedFilters);
            }
            ApplyFilterIconState();
            ApplyOwnFilterIconState();
            SaveLastUsedFilterOptions();
            if (isListRefreshNeeded)
            {
                Refresh(RefreshType.Filter);
            }
            else
            {
                // No reload: the list becomes empty and counts as searched.
                _Items = new List<ListItem>();
                _InitialRefresh = false;
            }
            return _Filter.IsConfiguredSet(true);
        }

        /// <summary>
        /// The filter icon shows whether any configured filter is set.
        /// </summary>
        private string GetFilterImage()
        {
            if (_Filter.IsConfiguredSet(true))
            {
                return ResourceHelper.CreateImageId("filter");
            }
            return ResourceHelper.CreateImageId("filter_empty");
        }

        private void ApplyFilterIconState()
        {
            _View.SetToolbarItemImage(TOOLBAR_BUTTON_ID_FILTER, GetFilterImage());
        }

        private void ApplyOwnFilterIconState()
        {
            // The own icon exists only while the own toggle is visible, so it is not updated
            // otherwise.
            if (!IsOwnFilterToolbarItemVisible()) return;

            _View.SetToolbarItemImage(TOOLBAR_BUTTON_ID_OWN, GetOwnFilterImagePath());
        }

        private void SetBarcodeIconState(bool focused)
        {
            _View.SetToolbarItemImage(TOOLBAR_BUTTON_ID_BARCODE, focused ? ResourceHelper.CreateImageId("barcode_focused") : ResourceHelper.CreateImageId("barcode"));
        }

        /// <summary>
        /// Flow filters are saved for this page and, when it is a different page, its related page
        /// too.
        /// </summary>
        private Page[] GetFlowFilterPages()
        {
            if (Page.RelatedPage != null && Page.Name != Page.RelatedPage.Name)
            {
                return new Page[] { Page, Page.RelatedPage };
            }

            return new Page[] { Page };
        }

        private void OnFlowFilterClicked()
        {
            ShowFlowFiltersDialog(GetModalOwner(), GetFlowFilterPages(), GetPredefinedFilters());
        }

        protected override void OnFlowFiltersApplied(IList<FlowFilterItem> changedFlowFilterItems)
        {
            OnFlowFiltersApplied(changedFlowFilterItems, null);
        }

        /// <summary>
        /// Offline pages only get the info message (with the optional callback) and no reload;
        /// online pages upload the changed flow filters inside the refresh before loading.
        /// </summary>
        private void OnFlowFiltersApplied(IList<FlowFilterItem> changedFlowFilterItems, Action offlineFinished)
        {
            if (Page.IsOffline)
            {
                ShowInfoAfterFlowFiltersApplied(offlineFinished);
                return;
            }
            RefreshWithAction(RefreshType.Filter, p => UploadFlowFilterItems(p, changedFlowFilterItems));
        }

        #region favorites

        /// <summary>
        /// Describes this list as a list favorite with its filters turned into fixed criteria.
        /// </summary>
        protected override void GetFavoriteInfo(out Page page, out bool isReport, out bool isList, out IList<ListFilterCriteria> filterCriterias)
        {
            isList = true;
            page = Page;
            isReport = false;
            filterCriterias = CollectFavoriteFilters();
        }

        /// <summary>
        /// Every criterion is stored as predefined, so opening the favorite fixes all filters the
        /// user had; configured ones are wrapped as PredefinedFromConfigured, keeping their own
        /// flag.
        /// </summary>
        private IList<ListFilterCriteria> CollectFavoriteFilters()
        {
            List<ListFilterCriteria> criterias = new List<ListFilterCriteria>();
            foreach (ListFilterCriteria filter in _Filter.All)
            {
                if (filter.Type == ListFilterType.Predefined || filter.Type == ListFilterType.PredefinedFromConfigured)
                {
                    criterias.Add(filter);
                }
                else
                {
                    criterias.Add(new ListFilterCriteria(filter, ListFilterType.PredefinedFromConfigured, filter.IsOwn));
                }
            }
            return criterias;
        }

        /// <summary>
        /// Once the list becomes a favorite, its configured criteria move to predefined. The loop
        /// runs backwards because RemoveConfigured shrinks Configured. The toolbar, barcode fields,
        /// tag name and title are rebuilt since they depend on these.
        /// </summary>
        protected override void OnAddedToFavorites(Favorite.FavoriteItem favorite)
        {
            for (int i = _Filter.Configured.Count - 1; i >= 0; i--)
            {
                ListFilterCriteria filter = _Filter.Configured[i];
                _Filter.AddPredefined(filter.Field, filter.FieldValue, filter.SearchType, true, filter.IsOwn);
                _Filter.RemoveConfigured(filter.Field.Name, filter.IsOwn);
            }
            CloseToolbarIfOpened();
            InitBarcode();
            _View.SetToolBarItems(ToolBarItems);
            _TagName = TagNameHelper.GetCardTagNameByFavoriteId(FavoriteId);
            _Title = favorite.Name;
            _View.SetTitle(GetTitle());
        }

        #endregion favorites

        /// <summary>
        /// Title order: favorite title set here, favorite name, then a title built from page and
        /// parent card; the parent field caption is included only when the page shows its source
        /// field name.
        /// </summary>
        public override string GetTitle()
        {
            if (_Title != null) return _Title;
            if (FavoriteId != null) return SessionManager.Instance.FavoritesManager.Get(FavoriteId).Name;

            if (_ParentCard != null)
                return ListTitleHelper.GetTitle(Page, _ParentCard,
                    Page.ShowSourceFieldName ? _ParentFieldCaption : null);

            return ListTitleHelper.GetTitle(Page, Page.ShowSourceFieldName ? _ParentFieldCaption : null);
        }

        public override void OnMainMenuItemClicked(string id)
        {
            base.OnMainMenuItemClicked(id);
        }

        public override string GetPageImagePath()
        {
            return MNPlatform.Inst.FileHelper.GetPageImagePath(Page);
        }

        #region barcode
        /// <summary>
        /// Camera scans start without moving input focus; the rect is kept for placing the field
        /// menu when the result arrives.
        /// </summary>
        private void OnBarcodeClickedCamera(MNRect rect)
        {
            if (!BarcodeManager.IsInitialized) return;
            if (_BarcodeFocusSetter != null)
            {
                _BarcodeFocusSetter.SetBarcodeFocus(TagName, BarcodeFocusSetType.SetWithoutFocus);
            }
            _BarcodeRect = rect;
            BarcodeManager.CameraReaderInstance.StartCameraScan(GetModalOwner());
        }

        /// <summary>
        /// If the page lacked barcode focus, the click only takes focus. Otherwise a menu lists the
        /// first field of each group, and the chosen field becomes the scan target and button
        /// label.
        /// </summary>
        private void OnBarcodeClickedDevice(MNRect rect)
        {
            if (SetBarcodeFocusToPage()) return;

            if (_RelatedBarcodeHelper == null)
            {
                _RelatedBarcodeHelper = new RelatedBarcodeHelper(_ProgressView, _View.ShowContextMenu, GetModalOwner(), GetPredefinedFilters());
            }

            var selectedItems = new List<BarcodeFieldInfo>();
            foreach (IList<BarcodeFieldInfo> fieldInfos in _BarcodeableFields)
            {
                selectedItems.Add(fieldInfos[0]);
            }

            _RelatedBarcodeHelper.HandleFieldSelection(rect, GetModalOwner(),
                selectedItems, (info, value, desc) =>
                {
                    _FieldToBarcode = info.Field;
                    SetBarcodeButtonTextToCurrentField();
                });
        }

        /// <summary>
        /// Camera mode in a focus mode with camera first takes page focus, and the camera starts
        /// only when the page already had it. In device mode, single focus shows the field menu and
        /// page focus only takes focus.
        /// </summary>
        private void OnBarcodeClicked(MNRect rect)
        {
            if (BarcodeManager.Mode == BarcodeScannerMode.Camera)
            {
                if (BarcodeManager.FocusMode == BarcodeFocusMode.SingleFocusWithCamera ||
                    BarcodeManager.FocusMode == BarcodeFocusMode.PageFocusWithCamera)
                {
                    if (SetBarcodeFocusToPage()) return;
                }
                OnBarcodeClickedCamera(rect);
            }
            else
            {
                if (BarcodeManager.FocusMode == BarcodeFocusMode.SingleFocus)
                {
                    OnBarcodeClickedDevice(rect);
                }
                else if (BarcodeManager.FocusMode == BarcodeFocusMode.PageFocus)
                {
                    SetBarcodeFocusToPage();
                }
            }
        }

        public override void OnBarcodeScannedByCamera(string barcode)
        {
            // A camera result may belong to any barcodeable field, so all field groups are
            // offered.
            OnBarcodeScanned(barcode, _BarcodeRect, MergeAllBarcodeFieldInfos());
        }

        /// <summary>
        /// Flattens all groups into one list.
        /// </summary>
        private List<BarcodeFieldInfo> MergeAllBarcodeFieldInfos()
        {
            var fieldInfos = new List<BarcodeFieldInfo>();
            foreach (IList<BarcodeFieldInfo> barcodeFieldInfos in _BarcodeableFields)
            {
                fieldInfos.AddRange(barcodeFieldInfos);
            }

            return fieldInfos;
        }

        /// <summary>
        /// Smart scanning or camera mode offers all groups; otherwise only the current field's
        /// group, and with no current field the scan is ignored.
        /// </summary>
        public override void OnBarcodeScannedByDevice(string barcode, string originalCharacters)
        {
            IList<BarcodeFieldInfo> barcodeFieldInfos;
            if (BarcodeSettingsManager.Instance.Settings.FocusBehavior == BarcodeFocusBehavior.SmartScanning || BarcodeSettingsManager.Instance.Settings.BarcodeScannerMode == BarcodeScannerMode.Camera)
            {
                barcodeFieldInfos = MergeAllBarcodeFieldInfos();
            }
            else
            {
                if (_FieldToBarcode == null) return;
                barcodeFieldInfos = FindCurrentBarcodeFieldInfos();
            }

            OnBarcodeScanned(barcode, _View.GetToolbarItemRect(TOOLBAR_BUTTON_ID_BARCODE), barcodeFieldInfos);
        }

        /// <summary>
        /// Smart scanning pairs each field with no extra criteria and plays the failure sound when
        /// nothing matches; otherwise the helper picks or asks for the field. Either way the result
        /// goes to OnBarcodeScannedToField.
        /// </summary>
        private void OnBarcodeScanned(string barcode, MNRect rect, IList<BarcodeFieldInfo> fieldInfos)
        {
            if (_RelatedBarcodeHelper == null)
            {
                _RelatedBarcodeHelper = new RelatedBarcodeHelper(_ProgressView, _View.ShowContextMenu, GetModalOwner(), GetPredefinedFilters());
            }

            if (BarcodeSettingsManager.Instance.Settings.FocusBehavior == BarcodeFocusBehavior.SmartScanning)
            {
                _RelatedBarcodeHelper.SmartScan(rect, GetModalOwner(), fieldInfos.Select(
                    fi => new KeyValuePair<BarcodeFieldInfo, IList<FilterCriteria>>(fi, new List<FilterCriteria>())).ToList(), barcode, (info, value, desc) =>
                    {
                        OnBarcodeScannedToField(desc, info.Field);
                    }, () =>
                    {
                        PlaySound(false);
                    });
            }
            else
            {
                _RelatedBarcodeHelper.HandleFieldSelection(rect, GetModalOwner(), fieldInfos, barcode, (info, value, desc) =>
                    {
                        OnBarcodeScannedToField(desc, info.Field);
                    }, null);
            }
        }

        /// <summary>
        /// Applies a scan to the list filter. Lookup lists keep the barcode as the value to select;
        /// browsing lists keep a clone of the current filter and whether the list had been loaded,
        /// so OnNextPagesClosed can undo the scan.
        /// </summary>
        public void OnBarcodeScannedToField(string barcode, Field field)
        {
            if (string.IsNullOrEmpty(barcode)) return;

            _FieldToBarcode = field;
            BeforeBarcodingInfo beforeBarcodingInfo = null;
            if (_Selectable)
            {
                _SelectedValue = barcode;
            }
            else
            {
                beforeBarcodingInfo = new BeforeBarcodingInfo(_Filter.Clone(), !_InitialRefresh);
            }
            try
            {
                IDictionary<Field, string> splittedBarcode = null;
                // A field with a regular expression has its barcode split into parts, one per
                // target field.
                if (!string.IsNullOrEmpty(field.RegEx))
                {
                    splittedBarcode = BarcodeHelper.Split(Page, field, barcode);
                }

                var filterValueMap = new Dictionary<Field, string>();

                if (splittedBarcode != null)
                {
                    var filterItems = FilterHelper.GetFilterItems(Page, _Filter.PredefinedCopies,
                        _Filter.ConfiguredCopies, false);
                    foreach (var barcodePart in splittedBarcode)
                    {
                        // Only parts whose field can be filtered on the page are used.
                        if (filterItems.Any(fi => fi.Field.Name == barcodePart.Key.Name))
                        {
                            var currentField = Page.GetFieldByName(barcodePart.Key.Name);
                            var valueWithApostrophes = FilterHelper.AppendApostrophesToBarcode(barcodePart.Value, barcodePart.Key);
                            var fieldValue = FieldValueFactory.CreateWithRealValue(currentField, valueWithApostrophes);
                            filterValueMap[currentField] = valueWithApostrophes;

                            var criteria = _Filter.GetConfigured(currentField.Name);
                            
                            // Normal fields get a new Equal criterion or have the existing one
                            // overwritten; flow filter fields are never added as configured
                            // criteria and an existing one is removed, since they are applied as
                            // flow filters below.
                            if(criteria == null)
                            {                            
                                if (currentField.Class != FieldClass.FlowFilter)
                                {
                                    _Filter.AddConfigured(currentField, fieldValue, FilterSearchType.Equal, true, false);
                                }
                            }
                            else if (currentField.Class != FieldClass.FlowFilter)
                            {
                                SetBarcodeValueToFilter(fieldValue, criteria);
                            }
                            else
                            {
                                _Filter.RemoveConfigured(currentField.Name, false);
                            }
                        }
                    }
                    // Fields of the same regex category that this barcode did not fill are removed
                    // from the filter, so parts of an earlier scan do not stay.
                    foreach (Field configuredField in Page.Fields.Where(f => BarcodeHelper.IsFieldBelongToRegexCategory(field.Category, f)))                       
                    {
                        if (!splittedBarcode.ContainsKey(configuredField))
                        {
                            _Filter.RemoveConfigured(configuredField.Name, false);
                        }
                    }
                }
                else
                {
                    ListFilterCriteria criteria = _Filter.GetConfigured(_FieldToBarcode.Name);
                    var valueWithApostrophes = FilterHelper.AppendApostrophesToBarcode(barcode, _FieldToBarcode);
                    var fieldValue = FieldValueFactory.CreateWithRealValue(_FieldToBarcode, valueWithApostrophes);
                    filterValueMap[_FieldToBarcode] = valueWithApostrophes;

                    if (criteria == null)
                    {
                        
                        if (_FieldToBarcode.Class != FieldClass.FlowFilter)
                        {
                            _Filter.AddConfigured(_FieldToBarcode, fieldValue, FilterSearchType.Equal, true, false);
                        }
                    }
                    else if (_FieldToBarcode.Class != FieldClass.FlowFilter)
                    {
                        SetBarcodeValueToFilter(fieldValue, criteria);
                    }
                    else
                    {
                        _Filter.RemoveConfigured(_FieldToBarcode.Name, false);
                    }
                }

                // Example: parts for an item field and a flow filter date field set both flags, so
                // flow filters are saved first and the barcode refresh runs after they are
                // applied.
                bool containFlowFilter = filterValueMap.Any(f => f.Key.Class == Model.Configuration.FieldClass.FlowFilter);
                bool containNormalFilter = filterValueMap.Any(f => f.Key.Class != Model.Configuration.FieldClass.FlowFilter);
                IList<FlowFilterItem> changedFlowFilterItems = null;

                if(containFlowFilter)
                {
                    var filterItems = FilterHelper.GetFlowFilterItems(Page);
                    var flowFilterCriterias = new List<ListFilterCriteria>();

                    // Every flow filter item is saved again, with the scanned value where the
                    // barcode supplied one.
                    foreach(var filterItem in filterItems)
                    {
                        string filterValue;
                        filterValueMap.TryGetValue(Page.GetFieldByName(filterItem.Field.Name), out filterValue);
                        if(filterValue != null)
                        {
                            filterItem.Filter.FieldValue.SetEditable(filterValue);
                        }
                        flowFilterCriterias.Add(new ListFilterCriteria(filterItem.Filter, ListFilterType.ConfiguredGrouped, false));
                    }

                    changedFlowFilterItems = FilterHelper.SaveFlowFilters(GetFlowFilterPages(), flowFilterCriterias);

                    // A scan of only flow filter fields is applied through the normal flow filter
                    // path, whose filter refresh drops the pre-scan filter and opens no row
                    // automatically.
                    if (!containNormalFilter)
                    {
                        OnFlowFiltersApplied(changedFlowFilterItems);
                        SetNextBarcodeFieldIfNeeded();
                        return;
                    }
                }

                SetNextBarcodeFieldIfNeeded();

                ApplyFilterIconState();

                if (containFlowFilter)
                {
                    OnFlowFiltersApplied(changedFlowFilterItems, () => Refresh(null, RefreshType.FilterByBarcode, beforeBarcodingInfo));
                }
                else
                {
                    Refresh(null, RefreshType.FilterByBarcode, beforeBarcodingInfo);
                }
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
                // A barcode not matching the field's pattern gets a specific message instead of
                // the generic error.
                if (ex is Barcode.Exceptions.RegExBarcodeException)
                {
                    MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.ERROR_BARCODE_REGEX_NO_MATCH, null, GetModalOwner());
                    return;
                }
                ErrorHelper.ShowError(ex, null, GetModalOwner());
            }
        }

        /// <summary>
        /// Overwrites the existing criterion in place so it keeps its position and type while its
        /// value and Equal search type change.
        /// </summary>
        private static void SetBarcodeValueToFilter(IFieldValue barcodedFieldValue, ListFilterCriteria barcodeCriteria)
        {
            barcodeCriteria.FieldValue = barcodedFieldValue;
            barcodeCriteria.SearchType = FilterSearchType.Equal;
        }

        /// <summary>
        /// Advances to the next field only when single focus is visible and the setting asks for it
        /// after each scan.
        /// </summary>
        private void SetNextBarcodeFieldIfNeeded()
        {
            if (BarcodeManager.IsSingleFocusVisible && BarcodeSettingsManager.Instance.Settings.FocusBehavior == BarcodeFocusBehavior.NextFieldAfterScan)
            {
                SetNextBarcodeField();
            }
        }

        /// <summary>
        /// Cycles the target field through the groups in order. Example: with three groups and the
        /// last one current, the first becomes current. With one group or none nothing changes.
        /// </summary>
        private void SetNextBarcodeField()
        {
            if (_BarcodeableFields.Count <= 1)
            {
                return;
            }
            for (int i = 0; i < _BarcodeableFields.Count; i++)
            {
                IList<BarcodeFieldInfo> fieldInfos = _BarcodeableFields[i];
                if (fieldInfos[0].Field.Name == _FieldToBarcode.Name)
                {
                    int index;
                    if (i == _BarcodeableFields.Count - 1)
                    {
                        index = 0;
                    }
                    else
                    {
                        index = i+1;
                    }

                    _FieldToBarcode = _BarcodeableFields[index][0].Field;
                    
                    SetBarcodeButtonTextToCurrentField();
                    break;
                }
            }
        }

        private void SetBarcodeButtonTextToCurrentField()
        {
            _View.SetToolbarItemText(TOOLBAR_BUTTON_ID_BARCODE, _FieldToBarcode.LocalizedName);
        }

        /// <summary>
        /// Rebuilds the barcodeable groups from the page and current filter. The current field is
        /// kept when it is still barcodeable, otherwise the first group's field is taken, and null
        /// when there are none.
        /// </summary>
        private void SetCurrentBarcodeField()
        {
            IList<IList<BarcodeFieldInfo>> barcodeableFields = RelatedBarcodeHelper.GetBarcodeFieldsForPage(
                Page, _Filter, false);
            if (barcodeableFields.Count == 0)
            {
                _FieldToBarcode = null;
            }
            else if (_FieldToBarcode == null)
            {
                _FieldToBarcode = barcodeableFields[0][0].Field;
            }
            else
            {
                bool fieldFound = false;
                foreach (IList<BarcodeFieldInfo> fieldInfos in barcodeableFields)
                {
                    Field field = fieldInfos[0].Field;
                    if (field.Name == _FieldToBarcode.Name)
                    {
                        fieldFound = true;
                        break;
                    }
                }

                if (!fieldFound)
                {
                    _FieldToBarcode = barcodeableFields[0][0].Field;
                }
            }

            _BarcodeableFields = barcodeableFields;
        }

        /// <summary>
        /// First throws when the current field is not in any group.
        /// </summary>
        private IList<BarcodeFieldInfo> FindCurrentBarcodeFieldInfos()
        {
            return _BarcodeableFields.First(infos => infos[0].Field.Name == _FieldToBarcode.Name);
        }

        /// <summary>
        /// Barcode focus needs at least one barcodeable field and a list that is not read-only.
        /// </summary>
        public override bool CanBarcodeFocus
        {
            get { return _BarcodeableFields.Count > 0 && !_ReadOnly; }
        }

        public override void SetBarcodeFocus(bool justOpened)
        {
            if (!CanBarcodeFocus) return;
             
            // The focus flag is set even in no focus mode; only the icon change is skipped.
            _HasBarcodeFocus = true;
            if (BarcodeManager.FocusMode == BarcodeFocusMode.NoFocus) return;

            SetBarcodeIconState(true);
        }

        public override void RemoveBarcodeFocus()
        {
            _HasBarcodeFocus = false;
            SetBarcodeIconState(false);
        }

        /// <summary>
        /// Returns true when it had to take focus, so callers stop there; false when the page
        /// already had barcode focus.
        /// </summary>
        private bool SetBarcodeFocusToPage()
        {
            if (_HasBarcodeFocus) return false;
            _ActionListener.OnPageFocusSelected(_PageIndex);
            if (_BarcodeFocusSetter != null)
            {
                _BarcodeFocusSetter.SetBarcodeFocus(TagName, BarcodeFocusSetType.SetWithFocus);
            }

            return true;
        }
        #endregion barcode

        /// <summary>
        /// With shortcuts on, focus goes back to the empty list area and the stored focus row.
        /// </summary>
        public override void SetPageFocus()
        {
            base.SetPageFocus();
            if (IsShortcutEnabled)
            {
                _View.SetEmptyListFocus();
                _View.SetRowFocus(_FocusedRowIndex);
            }
        }

        public override void RemovePageFocus()
        {
            base.RemovePageFocus();
            if (IsShortcutEnabled)
            {
                _View.RemoveEmptyListFocus();
                _View.RemoveRowFocus();
            }
        }

        /// <summary>
        /// Index of the first row marked open, or -1 when there is none or no data.
        /// </summary>
        private int GetOpenedItemIndex()
        {
            if (_Items != null)
            {
                for (int i = 0; i < _Items.Count; i++)
                {
                    if (_Items[i].IsOpen)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Marks the row of the given card as opened. A card still in delayed creation clears the
        /// selection. If the open row already matches, nothing changes; otherwise the first match
        /// is opened and every other row closed.
        /// </summary>
        public void MoveSelection(Card.Card card)
        {
            if (card.IsInDelayedCreationPhase())
            {
                RemoveSelection();
                return;
            }
            OfflineCardId openType = card.OfflineCardId;
            IList<string> listKeys = card.GetKeys();
            int openedItemIndex = GetOpenedItemIndex();
            if (openedItemIndex != -1)
            {
                ListItem item = _Items[openedItemIndex];
                if (item.IsMatch(openType, listKeys))
                {
                    return;
                }
            }
            int selectedIndex = -1;
            for (int i = 0; i < _Items.Count; i++)
            {
                ListItem listItem = _Items[i];
                if (selectedIndex != -1)
                {
                    listItem.IsOpen = false;
                    continue;
                }
                if (listItem.IsMatch(openType, listKeys))
                {
                    listItem.IsOpen = true;
                    selectedIndex = i;
                }
                else
                {
                    listItem.IsOpen = false;
                }
            }
            SetSelection(selectedIndex);
        }

        /// <summary>
        /// Lookup lists and the portal have no opened row. Null re-shows the row marked open,
        /// clearing the view selection first; an index opens that row. The resulting index, even
        /// -1, is recorded for scrolling.
        /// </summary>
        private void SetSelection(int? selectedIndex)
        {
            if (_Selectable || MNPlatform.Inst.PlatformType == MNPlatformType.Portal) return;

            int index;
            if (selectedIndex == null)
            {
                index = GetOpenedItemIndex();
            }
            else
            {
                index = selectedIndex.Value;
            }
            _LastKnownOpenedItemIndex = index;
            if (index == -1)
            {
                return;
            }
            if(selectedIndex == null)
            {
                RemoveSelection();
            }
            _OpenedItem = _Items[index];
            _OpenedItem.IsOpen = true;
            _View.SelectListItem(index);
        }

        /// <summary>
        /// The scroll is posted back to the UI thread from a new thread, so it runs after the
        /// current work.
        /// </summary>
        public override void ScrollToSelectedItem()
        {
            MNPlatform.Inst.StartThread(() =>
            {
                MNPlatform.Inst.BeginInvoke(ScrollToListItem);
            });
        }

        /// <summary>
        /// Scrolls to the open row, or else to the last known one with the flag set to true.
        /// </summary>
        public void ScrollToListItem()
        {
            if (MNPlatform.Inst.PlatformType == MNPlatformType.Portal) return;

            if (_Items == null || _Items.Count == 0) return;

            int openedItemIndex = GetOpenedItemIndex();
            if (_View != null)
            {
                if (openedItemIndex != -1)
                {
                    _View.ScrollToItem(openedItemIndex, false);
                }
                else if (_LastKnownOpenedItemIndex != -1)
                {
                    _View.ScrollToItem(_LastKnownOpenedItemIndex, true);
                }
            }
        }

        /// <summary>
        /// Closes every row and clears the view selection; not used on the portal.
        /// </summary>
        public void RemoveSelection()
        {
            if (MNPlatform.Inst.PlatformType == MNPlatformType.Portal) return;

            foreach (ListItem item in _Items)
            {
                item.IsOpen = false;
            }
            _View.RemoveSelection();
            _OpenedItem = null;
        }

        /// <summary>
        /// Saves what is needed to rebuild the page. Rows are not saved, and filter lists are
        /// filled only when set.
        /// </summary>
        public ListState GetState()
        {
            ListState state = new ListState();
            state.PageName = Page.Name;
            state.TagName = TagName;
            state.ReadOnly = _ReadOnly;
            state.InitialRefresh = _InitialRefresh;
            state.ParentFieldCaption = _ParentFieldCaption;
            state.OpenedByDefaultDrillDown = OpenedByDefaultDrillDown;
            state.FavoriteId = null;

            if (FavoriteId != null)
            {
                state.FavoriteId = FavoriteId.Value;
            }

            if (_ParentHierarchyItem != null)
            {
                state.ParentHierarchyItem = new ParentHierarchyItemState(_ParentHierarchyItem);
            }
            state.Items = new List<ListStateItem>();
            if (_Filter.IsPredefinedSet)
            {
                state.PredefinedFilters = new List<StateFilter>();
                foreach (ListFilterCriteria filter in _Filter.Predefined)
                {
                    state.PredefinedFilters.Add(new StateFilter(filter));
                }
            }
            if (_Filter.IsConfiguredSet(false))
            {
                state.ConfiguredFilters = new List<StateFilter>();
                foreach (ListFilterCriteria filter in _Filter.Configured)
                {
                    state.ConfiguredFilters.Add(new StateFilter(filter));
                }
            }
            return state;
        }

        /// <summary>
        /// Filters are cloned, including the pre-scan filter when there is one, so the page info
        /// does not share state with this controller.
        /// </summary>
        public override PageInfo GetPageInfo(int index)
        {
            return new ListPageInfo(index, TagName, Page, _Items, _Filter.Clone(),
                _BeforeBarcodingInfo == null ? null : _BeforeBarcodingInfo.Filter.Clone(),
                GetCreationFilters(), _ParentHierarchyItem, false, OpenedByDefaultDrillDown, false, null, _HasFavoriteMenu, FavoriteId, _ParentFieldCaption);
        }

        protected override void OnCloseClicked()
        {
            Close();
        }

        public void Refresh()
        {
            Refresh(RefreshType.Refresh);
        }

        /// <summary>
        /// True once any list has been assigned, even an empty one.
        /// </summary>
        public bool IsRefreshed
        {
            get { return _Items != null; }
        }

        protected override void Close()
        {             
            _ActionListener.CreatePageActionStarter().Close(_PageIndex, false);
        }

        /// <summary>
        /// Removes the saved filters stored under this list's key.
        /// </summary>
        protected override void ClearFilters()
        {
            SessionManager.Instance.SavedFiltersManager.Clear(Page.Name, _FilterHierarchyItem, _OnRelatedPage, GetFavoriteName());
        }

        /// <summary>
        /// Inside a favorite the tag name comes from the favorite id instead of the stored tag
        /// name.
        /// </summary>
        public override string TagName
        {
            get { return FavoriteId != null ? TagNameHelper.GetListTagNameByFavoriteId(FavoriteId) : _TagName; }
        }

        /// <summary>
        /// Points this controller at another page and data. Only the fields assigned here change;
        /// state set by Init, such as _OrderKeys and _BarcodeableFields, keeps its earlier values.
        /// </summary>
        public void ReplaceList(Page page, IList<ListItem> items, string tagName, Card.Card parentCard, ChangeLogHierarchyItem parentHierarchyItem,
            ChangeLogHierarchyItem filterHierarchyItem, ListFilter filter, bool openedByDefaultDrillDown)
        {
            Page = page;
            _Items = items;
            _TagName = tagName;
            _ParentCard = parentCard;
            _ParentHierarchyItem = parentHierarchyItem;
            _FilterHierarchyItem = filterHierarchyItem;
            _Filter = filter;
            OpenedByDefaultDrillDown = openedByDefaultDrillDown;
            _View.SetTitle(GetTitle());
            _View.SetToolBarItems(ToolBarItems);
            UpdateList(_Items);
            ShowNoItemLabel(items);
        }
        /// <summary>
        /// Lookup lists pass themselves as owner of dialogs and messages; browsing lists pass null.
        /// </summary>
        private object GetModalOwner()
        {
            return _Selectable ? this : null;            
        }

        /// <summary>
        /// Calls continueAction(false) when no data is loaded or the list is under 1000 rows. At or
        /// above that, a stored yes skips the warning; otherwise the warning is shown and
        /// continueAction(true) runs after it, saving the answer if the box was checked.
        /// </summary>
        public void CheckListItemCountLimit(object owner, Action<bool> continueAction)
        {
            if (_Items == null || _Items.Count < 1000)
            {
                continueAction(false);
                return;
            }

            AnswerStored setting =
                DontAskOrRememberHelper.LoadSetting(DontAskOrRememberHelper.Id.WarningListMaxSizeReached);
            if (setting == AnswerStored.YES)
            {
                continueAction(true);
                return;
            }

            MNPlatform.Inst.MessageBoxHelper.ShowWarningWithCheckBox(string.Format(Strings.WARNING_LIST_MAX_SIZE_REACHED, 1000),
                                Strings.ATTENTION_DO_NOT_SHOW_AGAIN,
                                isChecked =>
                                {
                                    if (isChecked)
                                    {
                                        DontAskOrRememberHelper.SaveSetting(DontAskOrRememberHelper.Id.WarningListMaxSizeReached,
                                            true);
                                    }

                                    continueAction(true);
                                }, owner);
        }

        /// <summary>
        /// Up and Down move focus one row within bounds and are reported as handled even at the
        /// edges. Example: five rows with focus on row 4, Down leaves it there and returns true.
        /// </summary>
        public override bool OnKeyDown(int key)
        {
            if (!IsShortcutEnabled) return false;

            GlobalShortcut? shortcut = SessionManager.Instance.ShortcutSettingsManager.GetGlobal(key);
            
            if (shortcut != null)
            {
                if (shortcut == GlobalShortcut.Up || shortcut == GlobalShortcut.Down)
                {
                    int newFocusIndex;
                    if (shortcut == GlobalShortcut.Up)
                    {
                        if (_Items.Count == 0 || _FocusedRowIndex == 0) return true;
                        newFocusIndex = (_FocusedRowIndex - 1);
                    }
                    else
                    {
                        if (_Items.Count == 0 || _FocusedRowIndex == (_Items.Count - 1)) return true;
                        newFocusIndex = (_FocusedRowIndex + 1);
                    }
                    StoreFocusIndex(newFocusIndex, _Items);
                    _View.SetRowFocus(_FocusedRowIndex);

                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Cancel works even with shortcuts off when closing on Enter or Esc is enabled: with a
        /// listener the page closes, otherwise the top-most dialog owned by this controller closes.
        /// </summary>
        public override bool OnKeyUp(int key)
        {
            if(!IsShortcutEnabled && !IsCloseWindowOnEnterEscEnabled) return false;

            GlobalShortcut? globalShortcut = SessionManager.Instance.ShortcutSettingsManager.GetGlobal(key);
            if (globalShortcut != null)
            {
                if (globalShortcut == GlobalShortcut.Cancel)
                {
                    if (_ActionListener != null)
                    {
                        Close();
                        return true;                        
                    }
                    return MNPlatform.Inst.ModalDialogHandler.CloseTopMostDialog(this, false);                   
                }
                if (!IsShortcutEnabled) return false;

                // Ok acts on the focused row. On a lookup list the first Ok on a new row selects
                // it; a second Ok on the same row runs _ItemSelectedByFocus.
                if (globalShortcut == GlobalShortcut.Ok)
                {
                    if (_Items.Count == 0 || _FocusedRowIndex == -1) return true;

                    OnItemClicked(_FocusedRowIndex, true);
                    if (_Selectable)
                    {
                        _View.SetSelection(_SelectedIndex);
                        if (_SelectedIndex == _OldSelectedIndex)
                        {
                            _ItemSelectedByFocus();
                        }
                        else
                        {
                            _OldSelectedIndex = _SelectedIndex;
                            _View.SetSelection(_SelectedIndex);
                        }
                    }

                    return true;
                }
                if (globalShortcut == GlobalShortcut.NextBarcodeField)
                {
                    SetNextBarcodeField();
                    return true;
                }

                return false;
            }

            // List shortcuts act only when their toolbar item is currently present, and then
            // behave like a click on it.
            ListShortcut? listShortCut = SessionManager.Instance.ShortcutSettingsManager.GetList(key);
            if (listShortCut == null) return false;
            string toolbarId;
            switch (listShortCut)
            {
                case ListShortcut.Add:
                    toolbarId = TOOLBAR_BUTTON_ID_ADD;
                    break;
                case ListShortcut.Own:
                    toolbarId = TOOLBAR_BUTTON_ID_OWN;
                    break;
                case ListShortcut.Refresh:
                    toolbarId = TOOLBAR_BUTTON_ID_REFRESH;
                    break;
                case ListShortcut.Filter:
                    toolbarId = TOOLBAR_BUTTON_ID_FILTER;
                    break;
                case ListShortcut.Sort:
                    toolbarId = TOOLBAR_BUTTON_ID_SORTING;
                    break;
                default: return false;
            }
            if (ToolBarItems.Where(t => t.Id == toolbarId).FirstOrDefault() != null)
            {
                OnToolBarClicked(toolbarId, _View.GetToolbarItemRect(toolbarId));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Callers must pass an index within items.
        /// </summary>
        private void StoreFocusIndex(int index, IList<ListItem> items)
        {
            _FocusedRowIndex = index;
            _FocusedItemKeys = items[index].GetKeys();
        }

        /// <summary>
        /// Keeps focus on the same record across reloads. Example: focus on row 2 with keys K;
        /// after a reload K is at row 5, so focus moves to 5; if K is gone, focus goes to the
        /// default row. Also resets the confirmed row to the focus row.
        /// </summary>
        private void CalculateRowFocus(IList<ListItem> items, int defaultFocusIndex)
        {
            if (items == null || items.Count == 0)
            {
                _FocusedRowIndex = -1;
                _FocusedItemKeys = null;
                return;
            }

            if (_FocusedRowIndex == -1)
            {
                StoreFocusIndex(defaultFocusIndex, items);
            }
            else if (items.Count - 1 < _FocusedRowIndex ||
                     (_FocusedItemKeys != null &&
                      !CompareListItemKeys(items[_FocusedRowIndex].GetKeys(), _FocusedItemKeys)))
            {
                bool found = false;
                for (int i = 0; i < items.Count; i++)
                {
                    ListItem item = items[i];
                    IList<string> keys = item.GetKeys();
                    if (CompareListItemKeys(keys, _FocusedItemKeys))
                    {
                        _FocusedRowIndex = i;
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    StoreFocusIndex(defaultFocusIndex, items);
                }
            }
            _OldSelectedIndex = _FocusedRowIndex;
        }

        /// <summary>
        /// Keys match only when both lists have the same length and equal strings at each position.
        /// </summary>
        private bool CompareListItemKeys(IList<string> keys1, IList<string> keys2)
        {
            if (keys1.Count != keys2.Count) return false;

            for (int i = 0; i < keys1.Count; i++)
            {
                if (keys1[i] != keys2[i]) return false;
            }

            return true;
        }

        /// <summary>
        /// Last used options are keyed by page and, for lookup lists, the filter hierarchy, or for
        /// browsing lists the parent hierarchy.
        /// </summary>
        private SavedFilter GetSavedFilter()
        {
            ChangeLogHierarchyItem listFilter = _Selectable ? _FilterHierarchyItem : _ParentHierarchyItem;
            SavedFilter savedFilter = SessionManager.Instance.LastUsedFilterOptionManager.GetDefault(Page.Name,
                listFilter == null ? null : listFilter.PageName, listFilter == null ? null : listFilter.FieldName, _OnRelatedPage, null);

            return savedFilter;
        }

        /// <summary>
        /// Merges the current configured criteria into the last used options, or stores them as
        /// new. The old own entry is replaced by the current own state; matching entries get only
        /// their search type updated and new ones are added as copies. Not done on the portal.
        /// </summary>
        private void SaveLastUsedFilterOptions()
        {
            if (MNPlatform.Inst.PlatformType == MNPlatformType.Portal) return;
            ChangeLogHierarchyItem listFilter = _Selectable ? _FilterHierarchyItem : _ParentHierarchyItem;
            SavedFilter lastUsedFilter = GetSavedFilter();
            if (lastUsedFilter == null)
            {
                SessionManager.Instance.LastUsedFilterOptionManager.Add(TagName, true, Page.Name, listFilter,
                    _Filter.ConfiguredCopies, _OnRelatedPage, null);
                return;
            }

            ListFilterCriteria oldOwn = lastUsedFilter.ConfiguredFilters.Where(cf => cf.IsOwn).FirstOrDefault();
            if (oldOwn != null)
            {
                lastUsedFilter.ConfiguredFilters.Remove(oldOwn);
            }

            if (_Filter.IsOwnInConfigured)
            {
                lastUsedFilter.ConfiguredFilters.Add(new ListFilterCriteria(_OwnFilterField,
                   _OwnFilterValue, FilterSearchType.Equal, ListFilterType.ConfiguredSingle, true));
            }
            bool exactFilterFound;
            foreach (ListFilterCriteria confFilter in _Filter.ConfiguredCopies)
            {
                exactFilterFound = false;
                foreach (ListFilterCriteria lastUsedConfFilter in lastUsedFilter.ConfiguredFilters)
                {
                    if (lastUsedConfFilter.Field.Name == confFilter.Field.Name && lastUsedConfFilter.IsOwn == confFilter.IsOwn)
                    {
                        exactFilterFound = true;
                        lastUsedConfFilter.SearchType = confFilter.SearchType;
                        break;
                    }
                }

                if (!exactFilterFound)
                {
                    lastUsedFilter.ConfiguredFilters.Add(confFilter.Copy());
                }
            }

            SessionManager.Instance.LastUsedFilterOptionManager.Update(lastUsedFilter.Name, true, Page.Name, listFilter,
                    lastUsedFilter.ConfiguredFilters, _OnRelatedPage, null);
        }

        /// <summary>
        /// Undoes a barcode filter after the opened pages close, but only while the list has at
        /// most one row. If the list had been loaded before the scan it reloads; otherwise it
        /// returns to the unsearched state.
        /// </summary>
        public void OnNextPagesClosed()
        {
            if(!HasLastBarcodeFilters) return;

            if(_Items.Count > 1) return;

            _Filter = _BeforeBarcodingInfo.Filter;

            ApplyFilterIconState();
            ApplyOwnFilterIconState();

            bool wasRefreshed = _BeforeBarcodingInfo.WasRefreshed;
            _BeforeBarcodingInfo = null;
            if (wasRefreshed)
            {
                Refresh(RefreshType.Filter);
            }
            else
            {
                _InitialRefresh = true;
                UpdateList(new ListItem[0]);
                ShowNoItemLabel(null);
            }
        }

        public bool HasLastBarcodeFilters { get { return _BeforeBarcodingInfo != null; } }

        private void OnLoaded()
        {
            ShowFilter();
        }

        /// <summary>
        /// Takes rows loaded elsewhere; the filter is replaced, and the pre-scan filter dropped,
        /// only when it changed.
        /// </summary>
        public void UpdateListItems(IList<ListItem> items, ListFilter filter, bool isFilterChanged)
        {
            _Items = items;
            _InitialRefresh = false;
            ShowNoItemLabel(items);
            UpdateList(_Items);
            if (isFilterChanged)
            {
                _Filter = filter;
                _BeforeBarcodingInfo = null;
                ApplyFilterIconState();
                ApplyOwnFilterIconState();
            }
        }

        public override string ToString()
        {
            return "List: " + Page.Name;
        }

        /// <summary>
        /// Releases references so the view and listener are no longer reachable from this
        /// controller; the barcode helper is destroyed as well.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();
            _View = null;
            _ActionListener = null;
            _ProgressView = null;
            _ParentCard = null;            
            _ParentHierarchyItem = null;
            _OrderKeys = null;
            _Filter = null;
            _OwnFilterField = null;
            _ItemSelectedByFocus = null;
            if (_RelatedBarcodeHelper != null)
            {
                _RelatedBarcodeHelper.Destroy();
                _RelatedBarcodeHelper = null;
            }        
        }

        #endregion public methods

        #region helper classes

        /// <summary>
        /// Result of a lookup: the stored value and the text shown for it; both are empty for the
        /// empty entry.
        /// </summary>
        public class SelectedItem
        {
            public string Value { get; set; }
            public string VisibleValue { get; set; }
        }

        /// <summary>
        /// Why a refresh ran: Filter drops the pre-scan filter, and FilterByBarcode stores it and
        /// may open a single match.
        /// </summary>
        private enum RefreshType
        {
            Refresh,
            Filter,
            FilterByBarcode
        }

        private class FoundItem
        {
            public ListItem Item { get; set; }
            public int Index { get; set; }
        }

        /// <summary>
        /// Filter in place before a barcode scan, and whether the list had been loaded then, which
        /// decides whether undoing the scan reloads.
        /// </summary>
        private class BeforeBarcodingInfo
        {
            public ListFilter Filter { get; private set; }
            public bool WasRefreshed { get; set; }

            public BeforeBarcodingInfo(ListFilter filter, bool wasRefreshed)
            {
                Filter = filter;
                WasRefreshed = wasRefreshed;
            }
        }

        #endregion helper classes
    }
}
