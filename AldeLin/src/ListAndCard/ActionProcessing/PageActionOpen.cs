/*
 * Opens lists, cards, reports, favorites, lookup cards and lookup lists as pages on the page
 * stack. Most entry points follow one order: CheckOnlineCall for the target page, then
 * PageActionClose clears the stack from the target position and stops if the user cancels, then
 * the data is loaded or downloaded, then the page is pushed with AddCardPage or
 * PageInfosManager.Add. Several card paths then run PageActionFieldControl. List filters are built
 * from a saved default filter, the last-used filter option, the page's own criteria and the page's
 * predefined filters. When a download with a saved filter fails, a second download with a narrower
 * fallback filter is tried. OpenLookupList adds its result to Result.Items instead of pushing a
 * page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Card;
using AldeLin.Card.FieldValues;
using AldeLin.Favorite;
using AldeLin.List;
using AldeLin.List.Filter;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Offline;
using AldeLin.Resources.Strings;
using AldeLin.State;
using AldeLin.Utils;
using AldeLin.WebService.Exceptions;

namespace AldeLin.ListAndCard.ActionProcessing
{
    /// <summary>
    /// Page action that opens a page and places it on the stack. It shares the progress view,
    /// InitParams and the PageInfosManager with the other page actions it creates, such as
    /// PageActionClose and PageActionFieldControl.
    /// </summary>
    public class PageActionOpen : PageActionBase
    {
        public PageActionOpen(PageActionParams actionParams)
            : base(actionParams)
        {
        }

        public PageActionOpen(IList<ViewModelController.PageControllerBase> controllers, IProgressView progressView)
            : base(controllers, progressView)
        {
        }

        /// <summary>
        /// Opens the card behind a list row at the position right after the list. Reports use
        /// DownloadReport; other pages use LoadOrDownload, filtered by the row's filters and tied
        /// to the parent cards of the list hierarchy. The modification result is then spread to the
        /// pages below the list. Field control runs only when isInitialCall is true.
        /// </summary>
        public void OpenCardByListItem(int listPageIndex, List.ListItem listItem, Page cardPage, Page listPage, ChangeLogHierarchyItem listHierarchyItem, ChangeLogHierarchyItem cardHierarchyItem, bool isInitialCall)
        {
            // The online-call check runs before anything is closed, so the user can decline before
            // the stack changes.
            CheckOnlineCall(cardPage, DontAskOrRememberHelper.MakeSettingsId(DontAskOrRememberHelper.Id.OnlineCallOpenCardByListItem, cardPage));

            // Close(listPageIndex + 1) removes every page above the list, so the new card lands
            // directly on top of it. A false return means the user cancelled closing; nothing is
            // opened then.
            if (!new PageActionClose(InitParams).Close(listPageIndex + 1, false))
            {
                // Adding has been canceled
                return;
            }

            _ProgressView.ProgressMessage = Strings.PLEASE_WAIT;
            ModificationResult result = null;
            try
            {
                // Download the target card
                if (listPage.IsReportPage)
                {
                    // Report rows are not located by card id. The report is built from the card
                    // page, the list page and the card hierarchy item.
                    result = new CardDownloader().DownloadReport(_ProgressView, cardPage, listPage, cardHierarchyItem);
                }
                else
                {
                    // CardId comes from the row's offline card id, and the row's filters identify
                    // the record. NotDeletedOnly and CallOnOpenFunction are set so the opened card
                    // behaves like a card opened directly.
                    result = new CardDownloader().LoadOrDownload(new CardDownloadParam(cardPage)
                    {
                        ProgressView = _ProgressView,
                        ListPage = listPage,
                        CardId = listItem.OfflineCardId,
                        Filters = listItem.GetFilters(),
                        DownloadCacheableImages = true,
                        CallOnOpenFunction = true,
                        NotDeletedOnly = true,
                        ParentCards = GetParentCards(listPageIndex, listHierarchyItem),
                        ParentHierarchy = cardHierarchyItem,
                        IsConnectedOffline = IsStartedInConnectedOfflineMode
                    });
                }
            }
            catch (CardNotFoundException cnfe)
            {
                Trace.LogError(cnfe);
                // Replaces the exception with the localized "no card" message when no card was
                // obtained or the exception concerns that card. Otherwise it is rethrown
                // unchanged, keeping its stack trace.
                if (result == null || result.Current.Card == null || cnfe.DoesBelongToCard(result.Current.Card))
                {
                    throw new Exception(Strings.ERROR_NO_CARD_IN_GETCARD);
                }
                else
                {
                    throw;
                }
            }

            // Add it to the stack and repaint
            AddCardPage(listPageIndex + 1, TagNameHelper.GetCardTagNameByCard(result.Current.Card), listPage.IsReportPage ? CardControllerType.Report : CardControllerType.Normal, result.Current.Card, cardHierarchyItem, CardTitleHelper.GetTitle(result.Current.Card), AddType.AddedExisting, openType: FlowFieldListOpenType.WithScrollOrReplace, hasFavoriteMenu: ListAndCardControllerBase.FavoriteMenu.Add, isNavigationPossible: !listPage.IsReportPage);

            // Process the results of the download
            SpreadModificationResult(result, listPageIndex - 1);

            // Field control runs only for the first opening, not for repeated or restored calls.
            if (isInitialCall)
            {
                new PageActionFieldControl(InitParams).Execute();
            }
        }

        /// <summary>
        /// Opens a list page at position 1, replacing everything on the stack. Items are downloaded
        /// only when the page is used offline in online mode, auto-refreshes on open, or has a
        /// saved default filter. Otherwise the list is registered with a filter but no items.
        /// </summary>
        public void OpenList(Page page, bool isListRefreshNeeded)
        {
            _ProgressView.ProgressMessage = Strings.PLEASE_WAIT;

            // The saved default filter for this page, looked up by page name with no favorite
            // name. A non-null value forces a download.
            var ownFilter = SessionManager.Instance.SavedFiltersManager.GetDefault(page.Name, null);
                
            // Example: a page with OfflineUsedInOnline false, AutoRefreshOnOpen false and no saved
            // filter gets shouldDownload false, so no download or online prompt happens.
            bool shouldDownload = page.OfflineUsedInOnline || page.AutoRefreshOnOpen || ownFilter != null;

            if (shouldDownload)
            {
                // The online-call prompt only appears when a download will actually happen now.
                if (isListRefreshNeeded)
                {
                    CheckOnlineCall(page, DontAskOrRememberHelper.MakeSettingsId(DontAskOrRememberHelper.Id.OnlineCallOpenList, page));
                }
            }

            // Clears the stack from position 1 so the list becomes the first page.
            if (!new PageActionClose(InitParams).Close(1, false))
            {
                // Opening has been canceled
                return;
            }

            ListFilter filter;
            // The last-used filter option decides whether own criteria are applied. They are added
            // when there is no such option, or when any of its configured filters was an own
            // filter.
            var lastUsedFilter = SessionManager.Instance.LastUsedFilterOptionManager.GetDefault(page.Name, null);
            IList<ListItem> listItems = null;

            if (shouldDownload)
            {
                ListFilter ownFilterWithoutDefault = null;
                if (ownFilter != null)
                {
                    // Starts from a copy of the saved filter's predefined and configured criteria.
                    filter = new ListFilter(ownFilter.PredefinedFilters, ownFilter.ConfiguredFilters);

                    // Fallback for DownloadListWithRetry: only the own criteria and the page
                    // predefined filters, without the saved default. It is used if the download
                    // with the saved filter fails.
                    ownFilterWithoutDefault = new ListFilter();
                    OwnFilterHelper.AddOwnCriteria(ownFilterWithoutDefault, page, ListFilterType.ConfiguredSingle);
                    FilterHelper.AddPagePredefinedFilters(page, ownFilterWithoutDefault);
                }
                else
                {
                    filter = new ListFilter();
                    // Without a saved filter there is no fallback, so a failed download propagates
                    // to the caller.
                    if (lastUsedFilter == null || lastUsedFilter.ConfiguredFilters.Any(f => f.IsOwn))
                    {
                        OwnFilterHelper.AddOwnCriteria(filter, page, ListFilterType.ConfiguredSingle);
                    }
                }
                // Page predefined filters are added to the main filter in both branches. The
                // fallback already received them above.
                FilterHelper.AddPagePredefinedFilters(page, filter);

                if (isListRefreshNeeded)
                {
                    // The out parameter replaces filter with whichever filter produced the items,
                    // so the list page shows the filter that was really applied.
                    listItems = DownloadListWithRetry(page, filter, ownFilterWithoutDefault, null, out filter);
                }
                else
                {
                    // With no refresh needed, the list starts empty but keeps the filter, so a
                    // later refresh can use it.
                    listItems = new List<ListItem>();
                }
            }
            else
            {
                // No download path: listItems stays null and only the filter is prepared.
                filter = new ListFilter();
                if (lastUsedFilter == null || lastUsedFilter.ConfiguredFilters.Any(f => f.IsOwn))
                {
                    OwnFilterHelper.AddOwnCriteria(filter, page, ListFilterType.ConfiguredSingle);
                }
                FilterHelper.AddPagePredefinedFilters(page, filter);
            }

            // Creation filters derived from the final filter are stored with the list page.
            PageInfosManager.Add(new ListPageInfo(1, TagNameHelper.GetListTagNameByPage(page), page, listItems, filter, creationFilters: GetCreationFilters(page, filter)));
        }

        /// <summary>
        /// Downloads a list with filter and returns the filter actually used through appliedFilter.
        /// If the download throws and a fallback filter exists, the error is shown in a message box
        /// and the download is repeated once with the fallback. Errors from the second attempt
        /// propagate. Without a fallback, the original exception is rethrown.
        /// </summary>
        private IList<ListItem> DownloadListWithRetry(Page page, ListFilter filter, ListFilter filterWithoutDefault, ChangeLogHierarchyItem hierarchyItem, out ListFilter appliedFilter)
        {
            try
            {
                // Assigned before the call so the out parameter is set on the success path. The
                // catch block overwrites it when the fallback is used.
                appliedFilter = filter;
                return new ListDownloader().LoadOrDownload(new ListDownloadParam(page)
                {
                    ProgressView = _ProgressView,
                    PredefinedFilters = filter.RealPredefined,
                    ConfiguredFilters = filter.RealConfigured,
                    IsConnectedOffline = IsStartedInConnectedOfflineMode
                });
            }
            catch (Exception e)
            {
                // No fallback filter: the caller gets the original exception.
                if (filterWithoutDefault == null)
                {
                    throw;
                }

                // The user sees why the saved filter failed before the list opens with the reduced
                // filter.
                ShowMessageBox(null, Strings.ERROR_TITLE, e.Message);
                appliedFilter = filterWithoutDefault;
                return new ListDownloader().LoadOrDownload(new ListDownloadParam(page)
                {
                    ProgressView = _ProgressView,
                    PredefinedFilters = filterWithoutDefault.RealPredefined,
                    ConfiguredFilters = filterWithoutDefault.RealConfigured,
                    IsConnectedOffline = IsStartedInConnectedOfflineMode
                });
            }
        }

        /// <summary>
        /// Opens a stored favorite at position 1. The favorite's filter criteria are rebuilt
        /// against the page's fields, then the favorite opens as a list, a card or a report
        /// depending on its type. Each opened page gets a favorite menu offering removal.
        /// </summary>
        public void OpenFavorite(FavoriteId favoriteId)
        {
            var favorite = SessionManager.Instance.FavoritesManager.Get(favoriteId);
            var page = SessionManager.Instance.Configuration.GetPageByName(favorite.PageName);
            // The list id is the default. The card and report types switch it, so each favorite
            // type has its own remembered online-call setting.
            var id = DontAskOrRememberHelper.Id.OnlineCallOpenFavoriteList;
            if (favorite.Type == FavoriteItem.FavoriteType.List)
            {
                id = DontAskOrRememberHelper.Id.OnlineCallOpenFavoriteList;
            }
            else if (favorite.Type == FavoriteItem.FavoriteType.Card)
            {
                id = DontAskOrRememberHelper.Id.OnlineCallOpenFavoriteCard;
            }
            else if (favorite.Type == FavoriteItem.FavoriteType.Report)
            {
                id = DontAskOrRememberHelper.Id.OnlineCallOpenFavoriteReport;
            }
            CheckOnlineCall(page, DontAskOrRememberHelper.MakeSettingsId(id, page));

            if (!new PageActionClose(InitParams).Close(1, false))
            {
                // Opening has been canceled
                return;
            }

            _ProgressView.ProgressMessage = Strings.PLEASE_WAIT;
            var filterCriterias = new List<ListFilterCriteria>();
            // A favorite without stored criteria yields an empty criteria list.
            if (favorite.FilterCriterias != null)
            {
                foreach (var filterCriteriaXml in favorite.FilterCriterias)
                {
                    var field = page.GetFieldByName(filterCriteriaXml.Filter);
                    IFieldValue value;
                    try
                    {
                        // The stored criterion is first read as a real value. If that throws for
                        // any reason, it is read as an editable value instead.
                        value = FieldValueFactory.CreateWithRealValue(field, filterCriteriaXml.Criteria, true);
                    }
                    catch (Exception)
                    {
                        value = FieldValueFactory.CreateWithEditableValue(field, filterCriteriaXml.Criteria, true);
                    }

                    // Missing optional flags fall back to defaults: a null Type becomes
                    // Predefined, and a null IsOwn or IsPagePredefined becomes false.
                    filterCriterias.Add(new ListFilterCriteria(field, value, filterCriteriaXml.SearchType, filterCriteriaXml.Type == null ? ListFilterType.Predefined : filterCriteriaXml.Type.Value, filterCriteriaXml.IsOwn != null && filterCriteriaXml.IsOwn.Value, filterCriteriaXml.IsPagePredefined != null && filterCriteriaXml.IsPagePredefined.Value));
                }
            }

            if (favorite.Type == FavoriteItem.FavoriteType.List)
            {
                // Own criteria are added as predefined criteria only when the favorite recorded
                // OwnSet as true.
                if (favorite.OwnSet != null && favorite.OwnSet.Value)
                {
                    OwnFilterHelper.AddOwnCriteria(filterCriterias, page, true, ListFilterType.Predefined);
                }

                // The saved default filter is looked up by page name and favorite name, so a
                // favorite can have its own saved filter.
                var ownFilter = SessionManager.Instance.SavedFiltersManager.GetDefault(favorite.PageName, favorite.Name);
                ListFilter predefinedFilter;
                ListFilter ownFilterWithDefault = null;
                if (ownFilter != null)
                {
                    // The favorite's criteria are added as predefined criteria on top of the saved
                    // filter's criteria.
                    predefinedFilter = new ListFilter(ownFilter.PredefinedFilters, ownFilter.ConfiguredFilters);
                    predefinedFilter.AddPredefined(filterCriterias);
                }
                else
                {
                    predefinedFilter = new ListFilter(filterCriterias, null);
                }

                // A fallback filter exists only when a saved filter or favorite criteria could
                // make the first download fail. It holds only the page predefined filters added
                // below.
                if (ownFilter != null || filterCriterias.Count > 0)
                {
                    ownFilterWithDefault = new ListFilter();
                }

                FilterHelper.AddPagePredefinedFilters(page, predefinedFilter);
                FilterHelper.AddPagePredefinedFilters(page, ownFilterWithDefault);
                ListFilter filter;
                // The filter that produced the items comes back in filter and is stored with the
                // list page.
                var listItems = DownloadListWithRetry(page, predefinedFilter, ownFilterWithDefault, null, out filter);
                // The tag name is derived from the favorite id rather than the page.
                PageInfosManager.Add(new ListPageInfo(1, TagNameHelper.GetListTagNameByFavoriteId(favoriteId), page, listItems, filter, creationFilters: GetCreationFilters(page, filter), hasFavoriteMenu: ListAndCardControllerBase.FavoriteMenu.Remove, favoriteId: favoriteId));
            }
            else
            {
                if (favorite.Type == FavoriteItem.FavoriteType.Card)
                {
                    Card.Card card = null;
                    try
                    {
                        // Card favorites locate their record solely through the rebuilt criteria,
                        // passed as plain FilterCriteria.
                        card = new CardDownloader().LoadOrDownload(new CardDownloadParam(page)
                        {
                            ProgressView = _ProgressView,
                            Filters = filterCriterias.Cast<FilterCriteria>().ToList(),
                            DownloadCacheableImages = true,
                            CallOnOpenFunction = true,
                            IsConnectedOffline = IsStartedInConnectedOfflineMode
                        }).Current.Card;
                    }
                    catch (CardNotFoundException cardNotFoundException)
                    {
                        // The exception is turned into FavoriteCardNoReachableException with the
                        // favorite id when no card was obtained or the exception concerns that
                        // card. Otherwise it is rethrown.
                        if (card == null || cardNotFoundException.DoesBelongToCard(card))
                        {
                            throw new FavoriteCardNoReachableException(favorite.Id);
                        }
                        else
                        {
                            throw;
                        }
                    }
                    // The favorite's name is used as the card title, and no tag name is given.
                    AddCardPage(1, null, CardControllerType.Normal, card, null, favorite.Name, AddType.AddedExisting, hasFavoriteMenu: ListAndCardControllerBase.FavoriteMenu.Remove, favoritItem: favorite);
                    new PageActionFieldControl(InitParams).Execute();
                }
                else if (favorite.Type == FavoriteItem.FavoriteType.Report)
                {
                    // Report favorites do not filter. Each criterion becomes a modified value
                    // holding its field name and real value, and SetDefaultToModified is set on
                    // the download.
                    var card = new CardDownloader().LoadOrDownload(new CardDownloadParam(page)
                    {
                        ProgressView = _ProgressView,
                        ModifiedValues = filterCriterias.Select(f => new ChangeLogModifiedValue {FieldName = f.Field.Name, NewValue = f.FieldValue.GetReal()}).ToList(),
                        SetDefaultToModified = true,
                        DownloadCacheableImages = true,
                        CallOnOpenFunction = true,
                        IsConnectedOffline = IsStartedInConnectedOfflineMode
                    }).Current.Card;
                    AddCardPage(1, null, CardControllerType.Report, card, null, favorite.Name, AddType.AddedExisting, hasFavoriteMenu: ListAndCardControllerBase.FavoriteMenu.Remove, favoritItem: favorite);
                    new PageActionFieldControl(InitParams).Execute();
                }
            }
        }

        /// <summary>
        /// Opens the card referenced by a lookup field of an open card and appends it to the end of
        /// the stack. If a card with the same tag is already open, nothing is added.
        /// </summary>
        public void OpenLookupCard(int cardPageIndex, CardItem item, bool initial)
        {
            var openedCard = PageInfosManager.GetOpenedCard(cardPageIndex);
            // The remember-setting id combines the opened card's page, the lookup field and the
            // related page, so each lookup field has its own prompt setting.
            CheckOnlineCall(item.Relation.RelatedPage, DontAskOrRememberHelper.MakeSettingsId(DontAskOrRememberHelper.Id.OnlineCallOpenLookupCard, openedCard.Card.Page, item.Field, item.Relation.RelatedPage));

            // Pages above the source card are closed first.
            if (!new PageActionClose(InitParams).Close(cardPageIndex + 1, false))
            {
                // Opening has been canceled
                return;
            }

            Card.Card relatedCard;
            // The related card is found from the field's modified value, so unsaved edits on the
            // source card decide which record opens.
            relatedCard = CardHierarchyBuilder.DownloadLookupCard(openedCard.Card, item, CardItemValueType.Modified, true, IsStartedInConnectedOfflineMode, _ProgressView);
            // The same modified real value builds the filters used to tag the related card.
            var filters = CardHierarchyBuilder.CollectRelatedFilters(openedCard.Card, item, CardItemValueType.Modified, item.ValueModified.GetReal());

            var relatedCardTag = TagNameHelper.GetCardTagNameByFilters(relatedCard, item.Relation.RelatedPage.RelatedPage, filters);
            // Tag comparison detects an already open copy of the related card. The method then
            // returns, and the pages above the source card stay closed.
            foreach (var card in PageInfosManager.GetOpenedCards())
            {
                if (card.TagName == relatedCardTag)
                {
                    return;
                }
            }

            // GetOpenedCount() as the position appends the card after the last open page.
            AddCardPage(PageInfosManager.GetOpenedCount(), relatedCardTag, CardControllerType.Normal, relatedCard, null, null, AddType.AddedExisting);
            if (initial)
            {
                new PageActionFieldControl(InitParams).Execute();
            }
        }

        /// <summary>
        /// Opens a card page directly at position 1, with no list behind it. Field control always
        /// runs afterwards.
        /// </summary>
        public void OpenCard(Page page)
        {
            CheckOnlineCall(page, DontAskOrRememberHelper.MakeSettingsId(DontAskOrRememberHelper.Id.OnlineCallOpenCard, page));

            if (!new PageActionClose(InitParams).Close(1, false))
            {
                // Opening has been canceled
                return;
            }

            _ProgressView.ProgressMessage = Strings.PLEASE_WAIT;
            ModificationResult result = null;
            try
            {
                // No card id or filters are passed. Only the page, plus the same NotDeletedOnly
                // and OnOpen settings as a card opened from a list, decides what is loaded.
                result = new CardDownloader().LoadOrDownload(new CardDownloadParam(page)
                {
                    ProgressView = _ProgressView,
                    DownloadCacheableImages = true,
                    CallOnOpenFunction = true,
                    NotDeletedOnly = true,
                    IsConnectedOffline = IsStartedInConnectedOfflineMode
                });
            }
            catch (CardNotFoundException cnfe)
            {
                Trace.LogError(cnfe);
                // Same rule as OpenCardByListItem: the localized "no card" message replaces the
                // exception when no card was obtained or the exception concerns that card.
                if (result == null || result.Current.Card == null || cnfe.DoesBelongToCard(result.Current.Card))
                {
                    throw new Exception(Strings.ERROR_NO_CARD_IN_GETCARD);
                }
                else
                {
                    throw;
                }
            }

            // Add it to the stack and repaint
            AddCardPage(1, TagNameHelper.GetCardTagNameByCard(result.Current.Card), CardControllerType.Normal, result.Current.Card, null, CardTitleHelper.GetTitle(result.Current.Card), AddType.AddedExisting, hasFavoriteMenu: ListAndCardControllerBase.FavoriteMenu.No);
            new PageActionFieldControl(InitParams).Execute();
        }

        /// <summary>
        /// Prepares the lookup list for a card field. It first runs the field's function or
        /// OnPressed operation if it has one, then downloads the related list and adds it to
        /// Result.Items. Nothing is closed before opening.
        /// </summary>
        public void OpenLookupList(int cardPageIndex, CardItem cardItem, LookupListDialogState modalState, bool initial)
        {
            var cardPageInfo = PageInfosManager.GetOpenedCard(cardPageIndex);
            _ProgressView.ProgressMessage = Strings.PLEASE_WAIT;

            // Function fields call a server function. Operation fields are those on offline
            // template pages with a JavaScript OnPressed handler.
            var isCalcFunction = cardItem.Field.IsFunction;
            var isOperation = cardPageInfo.Page.IsOffline && cardPageInfo.Page.HasTemplate && cardItem.Field.JSOnPressedDefined;
            CheckOnlineCall(cardItem.Relation.RelatedPage, DontAskOrRememberHelper.MakeSettingsId(DontAskOrRememberHelper.Id.OnlineCallOpenLookupList, cardPageInfo.Card.Page, cardItem.Field, cardItem.Relation.RelatedPage));
            if (isCalcFunction || isOperation)
            {
                try
                {
                    var functionCalled = false;
                    if (isCalcFunction)
                    {
                        // The function is called with the card page name, the field's function
                        // name and the card key.
                        new FunctionExecuter().Execute(cardPageInfo.Card.Page.Name, cardItem.Field.FunctionName,
                            ((CardPageInfo)cardPageInfo).Card.Key);
                        // Only fields of MobileType.Refresh mark the card for refresh and count as
                        // a called function. For other function fields, functionCalled stays
                        // false.
                        if (cardItem.Field.MobileType == MobileType.Refresh)
                        {
                            cardPageInfo.IsRefreshNeeded = true;
                            functionCalled = true;
                        }
                    }
                    else if (isOperation)
                    {
                        // The operation result may replace the current card, so it is handed to
                        // HandleRefreshedCurrentCard.
                        var result = new PageActionFunctionExecution(InitParams).ExecuteOnPressedScriptOrOperation(cardPageInfo, cardItem.Field, false, false);
                        HandleRefreshedCurrentCard(cardPageInfo, result);
                        functionCalled = true;
                    }

                    if (initial)
                    {
                        if (functionCalled)
                        {
                            //Calling OnOpen again here to work with newly created record to have it editable next time
                            new PageActionFieldControl(InitParams).Execute();
                        }
                    }

                    // The function or operation may have closed the card page. In that case no
                    // lookup list is opened.
                    if (!PageInfosManager.IsOpened(cardPageInfo))
                    {
                        return;
                    }
                }
                catch (CardNotFoundException cardNotFoundException)
                {
                    Trace.LogError(cardNotFoundException);
                    // If the card itself no longer exists, its page is closed and the localized
                    // "no card" error is raised. Otherwise the exception is rethrown.
                    if (cardNotFoundException.DoesBelongToCard(cardPageInfo.Card))
                    {
                        new PageActionClose(InitParams).Close(cardPageIndex, true);
                        throw new Exception(Strings.ERROR_NO_CARD_IN_GETCARD);
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            // The list is filtered by the card's relation filters. Download is forced for cards of
            // type SyncFailed. Configured filters are restored from the modal state when one is
            // given.
            var result2 = DownloadLookupList(cardPageInfo.Card.Page, cardItem, FilterHelper.GetCardPredefinedFilters(cardPageInfo.Card, cardItem.Relation), true, cardPageInfo.Type == CardControllerType.SyncFailed, modalState == null ? null : PageActionRestore.CreateConfiguredFilters(cardItem.Relation.RelatedPage, modalState.ListState), IsStartedInConnectedOfflineMode, _ProgressView);

            Result.Items.Add(new LookupListResultItem(cardPageInfo, result2));
        }

        /// <summary>
        /// Static, so other callers can reuse it without an instance. It builds the lookup list
        /// filter and downloads the items when there are predefined filters, or when the related
        /// page is used offline in online mode, auto-refreshes, or has a saved default filter.
        /// Otherwise it returns a result with a filter and no items.
        /// </summary>
        public static LookupListResult DownloadLookupList(Page page, CardItem cardItem, IList<FilterCriteria> predefinedFilters, bool onRelatedPage, bool forceDownload, IList<ListFilterCriteria> configuredFilters, bool isConnectedOfflineEnabled, IProgressView progressView)
        {
            var relatedPage = cardItem.Relation.RelatedPage;
            // OnlineOnly later receives true when the related page has no temporary offline key.
            var isOfflineAllowed = !relatedPage.HasTemporaryOfflineKey;
            // The hierarchy item names the source page and field. It is passed to the download and
            // returned with the result.
            var hierarchyItem = new ChangeLogHierarchyItem();
            hierarchyItem.PageName = page.Name;
            hierarchyItem.FieldName = cardItem.Field.Name;
            // Saved and last-used filters are keyed by related page, source page, field and
            // onRelatedPage, so each lookup field keeps its own defaults.
            var ownFilter = SessionManager.Instance.SavedFiltersManager.GetDefault(relatedPage.Name, page.Name, cardItem.Field.Name, onRelatedPage, null);
            var lastUsedFilter = SessionManager.Instance.LastUsedFilterOptionManager.GetDefault(relatedPage.Name, page.Name, cardItem.Field.Name, onRelatedPage, null);

            // && binds tighter than ||: a non-empty predefinedFilters list alone is enough to
            // download.
            if (predefinedFilters != null && predefinedFilters.Count > 0 || (relatedPage.OfflineUsedInOnline || relatedPage.AutoRefreshOnOpen || ownFilter != null))
            {
                var totalPredefinedFilters = new List<ListFilterCriteria>();
                ListFilter ownFilterWithoutDefault = null;

                // Combine predefined filter criteria from parameter and saved filter
                List<ListFilterCriteria> predefinedFilterCriterias = null;
                if (predefinedFilters != null)
                {
                    // Each incoming criterion becomes a non-own Predefined list criterion.
                    predefinedFilterCriterias = predefinedFilters.Select(pf => new ListFilterCriteria(pf, ListFilterType.Predefined, false)).ToList();
                    totalPredefinedFilters.AddRange(predefinedFilterCriterias);
                    if (ownFilter != null)
                    {
                        // With a saved filter, the fallback starts from the incoming predefined
                        // criteria only, without the saved filter's criteria.
                        ownFilterWithoutDefault = new ListFilter(predefinedFilterCriterias, null);
                    }
                }

                var totalConfiguredFilters = new List<ListFilterCriteria>();
                if (ownFilter != null)
                {
                    if (ownFilter.PredefinedFilters != null)
                    {
                        totalPredefinedFilters.AddRange(ownFilter.PredefinedFilters);
                    }
                    // If there were no incoming predefined filters, the fallback starts empty. It
                    // then gets own criteria and page predefined filters.
                    if (ownFilterWithoutDefault == null)
                    {
                        ownFilterWithoutDefault = new ListFilter(null, null);
                    }
                    OwnFilterHelper.AddOwnCriteria(ownFilterWithoutDefault, relatedPage, ListFilterType.ConfiguredSingle);
                    FilterHelper.AddPagePredefinedFilters(relatedPage, ownFilterWithoutDefault);
                    if (ownFilter.ConfiguredFilters != null)
                    {
                        totalConfiguredFilters.AddRange(ownFilter.ConfiguredFilters);
                    }
                }
                if (configuredFilters != null)
                {
                    foreach (var configuredFilter in configuredFilters)
                    {
                        // Incoming configured filters replace saved ones on the same field.
                        // Example: the saved filter has Status and the modal state has Status; the
                        // saved Status is removed and the modal one added. A repeated field in
                        // configuredFilters also leaves only its last entry.
                        var cf = totalConfiguredFilters.FirstOrDefault(f => f.Field.Name == configuredFilter.Field.Name);
                        if (cf != null)
                        {
                            totalConfiguredFilters.Remove(cf);
                        }
                        totalConfiguredFilters.Add(configuredFilter);
                    }
                }
                var filter = new ListFilter(totalPredefinedFilters, totalConfiguredFilters);
                FilterHelper.AddPagePredefinedFilters(relatedPage, filter);

                // Own criteria follow the same last-used rule as in OpenList.
                if (lastUsedFilter == null || lastUsedFilter.ConfiguredFilters.Any(f => f.IsOwn))
                {
                    OwnFilterHelper.AddOwnCriteria(filter, relatedPage, ListFilterType.ConfiguredSingle);
                }

                IList<ListItem> listItems;
                ListFilter appliedFilter;
                try
                {
                    // Copies of the criteria are passed to the downloader.
                    listItems = new ListDownloader().LoadOrDownload(new ListDownloadParam(relatedPage)
                    {
                        ProgressView = progressView,
                        PredefinedFilters = filter.PredefinedCopies.Cast<FilterCriteria>().ToList(),
                        ConfiguredFilters = filter.ConfiguredCopies.Cast<FilterCriteria>().ToList(),
                        ParentCardHierarchyItem = hierarchyItem,
                        ForceDownload = forceDownload,
                        OnlineOnly = isOfflineAllowed,
                        IsConnectedOffline = isConnectedOfflineEnabled
                    });
                    appliedFilter = filter;
                }
                catch (Exception e)
                {
                    // The failure is only logged here, not shown. The fallback is tried only when
                    // a saved filter existed.
                    Trace.LogError(e);
                    if (ownFilterWithoutDefault == null)
                    {
                        throw;
                    }

                    listItems = new ListDownloader().LoadOrDownload(new ListDownloadParam(relatedPage)
                    {
                        ProgressView = progressView,
                        PredefinedFilters = ownFilterWithoutDefault.PredefinedCopies.Cast<FilterCriteria>().ToList(),
                        ConfiguredFilters = ownFilterWithoutDefault.ConfiguredCopies.Cast<FilterCriteria>().ToList(),
                        ParentCardHierarchyItem = hierarchyItem,
                        ForceDownload = forceDownload,
                        OnlineOnly = isOfflineAllowed,
                        IsConnectedOffline = isConnectedOfflineEnabled
                    });
                    appliedFilter = ownFilterWithoutDefault;
                }

                // Filter is the filter that produced ListItems, either the full filter or the
                // fallback.
                return new LookupListResult
                {
                    Page = relatedPage,
                    CardItem = cardItem,
                    ListItems = listItems,
                    Filter = appliedFilter,
                    FilterHierarchyItem = hierarchyItem,
                    ForceDownload = forceDownload,
                    OnRelatedPage = onRelatedPage
                };
            }
            else
            {
                // No download: only configured filters and possibly own criteria, and ListItems is
                // left unset.
                var filter = new ListFilter(null, configuredFilters);
                if (lastUsedFilter == null || lastUsedFilter.ConfiguredFilters.Any(f => f.IsOwn))
                {
                    OwnFilterHelper.AddOwnCriteria(filter, relatedPage, ListFilterType.ConfiguredSingle);
                }
                return new LookupListResult
                {
                    Page = relatedPage,
                    CardItem = cardItem,
                    Filter = filter,
                    FilterHierarchyItem = hierarchyItem,
                    ForceDownload = forceDownload,
                    OnRelatedPage = onRelatedPage
                };
            }
        }

        /// <summary>
        /// Builds criteria for creating a record from a list. It keeps the predefined-type criteria
        /// whose FilterType is not Filter, and adds the page's own field as an equality criterion
        /// when no predefined criterion targets that field yet.
        /// </summary>
        protected IList<FilterCriteria> GetCreationFilters(Page page, ListFilter filter)
        {
            Field ownFilterField;
            IFieldValue ownFilterCriterias;
            OwnFilterHelper.GetOwnFieldAndValue(page, out ownFilterField, out ownFilterCriterias);

            // Filters whose type is not Predefined, and criteria with FilterType Filter, are left
            // out.
            var creationFilterCriterias=new List<FilterCriteria>(filter.PredefinedCopies.Where(pf => pf.Type == ListFilterType.Predefined && pf.FilterType != CriteriaFilterType.Filter).Cast<FilterCriteria>());
            // Example: own field "Salesperson" with no predefined criterion on "Salesperson" adds
            // Salesperson = own value. If the filter already has one, nothing is added, so the
            // field never appears twice.
            if (ownFilterField != null && !filter.Predefined.Any(f => f.Field.Name == ownFilterField.Name))
            {
                creationFilterCriterias.Add(new FilterCriteria(ownFilterField, ownFilterCriterias, FilterSearchType.Equal));
            }

            return creationFilterCriterias;
        }
    }
}
