/*
 * Rebuilds a stack of list, card and synchronization pages from a saved PagesState, opening pages
 * one at a time in ascending page-index order. Restore resets the index and calls ProcessNext,
 * which looks the next index up first among the saved lists, then among the saved cards, and at
 * index 1 can fall back to a synchronization page. Each Add method registers its page info with
 * PageInfosManager and then calls ProcessNext again, so the whole restore is one chain of nested
 * calls. The chain passes along each page's change-log hierarchy item so the following page can
 * link to it as its parent. The chain stops at the first index with nothing saved, or when a
 * failed-sync card cannot be matched.
 */
using System;
using System.Collections.Generic;
using AldeLin.Card;
using AldeLin.Model.Configuration;
using AldeLin.Model;
using AldeLin.Card.FieldValues;
using AldeLin.List;
using AldeLin.State;
using System.Linq;
using AldeLin.List.Filter;
using AldeLin.Synchronization;
using AldeLin.Database;
using AldeLin.Favorite;
using AldeLin.Offline;
using AldeLin.Utils;
using AldeLin.ViewModelController;
using AldeLin.Resources.Strings;
using AldeLin.ListAndCard.ActionProcessing;
using AldeLin;

namespace AldeLin.ListAndCard.ActionProcessing
{
    public class PageActionRestore : PageActionOpen
    {
        /// <summary>
        /// True when the saved state marks the page now being restored as the selected one; it
        /// reads the shared _PageIndex, so it only means something during the chain.
        /// </summary>
        private bool IsPageSelected { get { return (_State.SelectedIndex == _PageIndex); } }

        /// <summary>
        /// One-based index of the page being restored, shared by every step of the chain;
        /// ProcessNext increments it before each lookup, so the first page looked up is 1.
        /// </summary>
        private int _PageIndex;
        /// <summary>
        /// Saved state being restored; set once by Restore and read by every later step, including
        /// DownloadListItems for its synchronization state.
        /// </summary>
        private PagesState _State;
        /// <summary>
        /// When false, restored lists that need items get an empty list instead of loading
        /// anything.
        /// </summary>
        private bool _LoadLists;

        public PageActionRestore(IList<PageControllerBase> controllers, IProgressView progressView)
            : base(controllers, progressView)
        {
        }

        /// <summary>
        /// Entry point that sets the wait message, resets the index to 0 and starts the chain with
        /// no parent hierarchy item. Calling it again starts a new chain over the new state.
        /// </summary>
        public void Restore(PagesState state, bool loadLists)
        {
            _ProgressView.ProgressMessage = Strings.PLEASE_WAIT;

            _PageIndex = 0;
            _State = state;        
            _LoadLists = loadLists;
            ProcessNext(null);
        }

        /// <summary>
        /// Saved indices must run without gaps: with lists at 1 and 2 and a card at 4, index 3
        /// matches nothing and pages from 4 on are never opened. A list and a card saved under the
        /// same index resolve to the list.
        /// </summary>
        private void ProcessNext(ChangeLogHierarchyItem parentHierarchyItem)
        {
            _PageIndex++;

            if (_State.Lists.ContainsKey(_PageIndex))
            {
                AddList(_State.Lists[_PageIndex], parentHierarchyItem);
                return;
            }

            if (_State.Cards.ContainsKey(_PageIndex))
            {
                AddCard(_State.Cards[_PageIndex], parentHierarchyItem);
                return;
            }

            // A synchronization page is considered only at index 1 and only if no list or card was
            // saved there; at any later index an unmatched entry ends the chain.
            if (_PageIndex == 1 && _State.SynchronizationState != null)
            {
                AddSynchPage(_State.SynchronizationState.IsPendingOnlySet);
            }
        }

        /// <summary>
        /// Opens one saved list page, then continues the chain with this page's hierarchy item as
        /// the parent of the next page.
        /// </summary>
        private void AddList(ListState state, ChangeLogHierarchyItem parentHierarchyItem)
        {
            Page page = SessionManager.Instance.Configuration.GetPageByName(state.PageName);

            // Links this page's saved hierarchy entry to the previous page's item; when the page
            // saved no hierarchy entry this is null and the next page also gets a null parent.
            ChangeLogHierarchyItem currentParentHierarchyItem = CreateParentHierarchyItem(state.ParentHierarchyItem, parentHierarchyItem);

            ListFilter filter;
            IList<ListItem> listItems = null;

            // With no saved filters at all, an empty filter is used and the item list stays null,
            // so nothing is loaded for this page.
            if (state.PredefinedFilters == null && state.ConfiguredFilters == null)
            {
                filter = new ListFilter();
            }
            else
            {
                listItems = this.DownloadListItems(page, state, currentParentHierarchyItem, out filter);
            }

            // A page saved with a favorite id gets the Remove favorite menu together with that id;
            // without one it gets the Add menu and no id.
            ListPageInfo pageInfo = new ListPageInfo(_PageIndex, state.TagName, 
                                                     page, listItems, filter,
                                                     null, GetCreationFilters(page, filter),
                                                     currentParentHierarchyItem, true, 
                                                     state.OpenedByDefaultDrillDown, false, null,
                                                     (state.FavoriteId.HasValue == false ? ListAndCardControllerBase.FavoriteMenu.Add : ListAndCardControllerBase.FavoriteMenu.Remove),
                                                     (state.FavoriteId.HasValue == false ? null : new FavoriteId(state.FavoriteId.Value)),
                                                     state.ParentFieldCaption);
            // ReadOnly is not a constructor argument, so it is copied from the saved state before
            // the page info is registered.
            pageInfo.ReadOnly = state.ReadOnly;
            PageInfosManager.Add(pageInfo);
            
            // Continues only after this page is registered, so later steps that query
            // PageInfosManager, such as AddCard's parent lookups, already see it.
            ProcessNext(currentParentHierarchyItem);
        }

        /// <summary>
        /// Rebuilds the predefined and configured criteria from saved filter names and real values,
        /// returns them through filter, and then decides whether to skip, load or fake the list
        /// items.
        /// </summary>
        private IList<ListItem> DownloadListItems(Page page, ListState state, ChangeLogHierarchyItem currentParentHierarchyItem, out ListFilter filter)
        {
            List<ListFilterCriteria> allCriterias = new List<ListFilterCriteria>();

            List<ListFilterCriteria> predefinedCriterias = null;
            if (state.PredefinedFilters != null)
            {
                predefinedCriterias = new List<ListFilterCriteria>();

                Field field;
                IFieldValue fieldValue;
                foreach (StateFilter filterState in state.PredefinedFilters)
                {
                    field = page.GetFieldByName(filterState.Filter);
                    fieldValue = FieldValueFactory.Create(field);
                    // Predefined criteria restore their real value with false as the second
                    // argument, while configured criteria further down pass true.
                    fieldValue.SetReal(filterState.Criteria, false);
                    predefinedCriterias.Add(new ListFilterCriteria(field, fieldValue, filterState.SearchType, filterState.Type, filterState.IsOwn, filterState.IsPagePredefined));
                }

                allCriterias.AddRange(predefinedCriterias);
            }

            StateFilter ownPredefinedState = null;
            if (state.PredefinedFilters != null)
            {
                // Only the first saved filter flagged as own is used; its Type picks how the own
                // criteria are added, and any further own-flagged entries are ignored.
                ownPredefinedState = state.PredefinedFilters.FirstOrDefault(pf => pf.IsOwn);
            }
            if (ownPredefinedState != null)
            {
                // The list can only be null here if PredefinedFilters is null, which already keeps
                // ownPredefinedState null, so in practice the own criteria join the list built
                // above.
                if (predefinedCriterias == null)
                {
                    predefinedCriterias = new List<ListFilterCriteria>();
                }
                // The own criteria are added after the earlier AddRange, so they reach the
                // ListFilter through predefinedCriterias but are not in allCriterias.
                OwnFilterHelper.AddOwnCriteria(predefinedCriterias, page, true, ownPredefinedState.Type);
            }

            List<ListFilterCriteria> configuredCriterias = null;
            if (state.ConfiguredFilters != null)
            {
                configuredCriterias = new List<ListFilterCriteria>();

                Field field;
                IFieldValue fieldValue;
                foreach (StateFilter filterState in state.ConfiguredFilters)
                {
                    field = page.GetFieldByName(filterState.Filter);
                    fieldValue = FieldValueFactory.Create(field);
                    fieldValue.SetReal(filterState.Criteria, true);
                    configuredCriterias.Add(new ListFilterCriteria(field, fieldValue, filterState.SearchType, filterState.Type, filterState.IsOwn, filterState.IsPagePredefined));
                }

                allCriterias.AddRange(configuredCriterias);
            }

            StateFilter ownConfiguredState = null;
            if (state.ConfiguredFilters != null)
            {
                // Same first-match rule as the predefined side, applied to the configured filters.
                ownConfiguredState = state.ConfiguredFilters.FirstOrDefault(pf => pf.IsOwn);
            }
            if (ownConfiguredState != null)
            {
                if (configuredCriterias == null)
                {
                    configuredCriterias = new List<ListFilterCriteria>();
                }
                OwnFilterHelper.AddOwnCriteria(configuredCriterias, page, true, ownConfiguredState.Type);
            }

            // Either side may be null here, for example predefined criteria and null configured
            // criteria when only predefined filters were saved.
            filter = new ListFilter(predefinedCriterias, configuredCriterias);

            // A list saved as needing an initial refresh gets its filter but null items, taking
            // priority over _LoadLists.
            if (state.InitialRefresh == true)
            {
                return null;
            }
            if (_LoadLists == true)
            {
                // When the saved state includes a synchronization page, the download is forced;
                // otherwise the downloader is free to serve locally stored items. Both calls pass
                // copies of the real filter criteria.
                if (_State.SynchronizationState != null)
                {
                    return new ListDownloader().LoadOrDownload(new ListDownloadParam(page)
                                                                          {
                                                                              ProgressView = _ProgressView,
                                                                              PredefinedFilters = filter.RealPredefinedCopies,
                                                                              ConfiguredFilters = filter.RealConfiguredCopies,
                                                                              ParentCardHierarchyItem = currentParentHierarchyItem,
                                                                              ForceDownload = true,
                                                                              IsConnectedOffline = false
                                                                          });
                }
                else
                {
                    return new ListDownloader().LoadOrDownload(new ListDownloadParam(page)
                                                                          {
                                                                              ProgressView = _ProgressView,
                                                                              PredefinedFilters = filter.RealPredefinedCopies,
                                                                              ConfiguredFilters = filter.RealConfiguredCopies,
                                                                              ParentCardHierarchyItem = currentParentHierarchyItem,
                                                                              IsConnectedOffline = false
                                                                          });
                }
            }
            else
            {
                // An empty list rather than null, so this page is treated differently from the
                // initial-refresh case above.
                return new List<ListItem>();
            }
        }

        /// <summary>
        /// Opens one saved card page: obtains the card by creating, loading or downloading it
        /// depending on the card type and page, reapplies unsaved edits and workflow state,
        /// registers the page and continues the chain.
        /// </summary>
        private void AddCard(CardState state, ChangeLogHierarchyItem parentHierarchyItem)
        {
            _ProgressView.ProgressMessage = Strings.PLEASE_WAIT;

            Page page = SessionManager.Instance.Configuration.GetPageByName(state.PageName);
            Page listPage = state.ListPageName == null ? null : SessionManager.Instance.Configuration.GetPageByName(state.ListPageName);

            OfflineCardId offlineCardId = null;
            if (state.OfflineCardId.HasValue == true)
            {
                offlineCardId = new OfflineCardId(state.OfflineCardId.Value);
            }

            ChangeLogHierarchyItem currentParentHierarchyItem = CreateParentHierarchyItem(state.ParentHierarchyItem, parentHierarchyItem);

            // Collects up to two parent cards, most recent first. With opened cards A, B, C, last
            // is C; TakeWhile stops at C leaving A, B, whose last is B, so parentCards is [C, B].
            List<AldeLin.Card.Card> parentCards = new List<AldeLin.Card.Card>();
            CardPageInfo lastCardInfo = PageInfosManager.GetOpenedCards().LastOrDefault();
            if (lastCardInfo != null)
            {
                parentCards.Add(lastCardInfo.Card);

                CardPageInfo cardInfoBeforeLast = PageInfosManager.GetOpenedCards().TakeWhile(ci => (ci != lastCardInfo)).LastOrDefault();
                if (cardInfoBeforeLast != null)
                {
                    parentCards.Add(cardInfoBeforeLast.Card);
                }
            }

            // The card inherits the predefined criteria of the most recently opened list, or none
            // when no list is open yet.
            IList<ListFilterCriteria> parentCriteria = new List<ListFilterCriteria>();
            ListPageInfo lastListInfo = PageInfosManager.GetOpenedLists().LastOrDefault();
            if (lastListInfo != null)
            {
                parentCriteria = lastListInfo.Filter.Predefined;
            }

            List<FilterCriteria> filters = new List<FilterCriteria>();
            // Saved card filters restore their real values with true, like configured list
            // filters; the resulting criteria drive creation, lookup and download below.
            foreach (StateFilter filter in state.Filters)
            {
                Field field = page.GetFieldByName(filter.Filter);
                IFieldValue fieldValue = FieldValueFactory.Create(field);
                fieldValue.SetReal(filter.Criteria, true);
                filters.Add(new FilterCriteria(field, fieldValue, filter.SearchType));
            }

            VisibleChangeLogItem failedChangeLogItem = null;

            bool cardCreationCanceled = false;
            AldeLin.Card.Card card;
            if (state.Type == CardControllerType.Normal)
            {
                if (page.IsOffline == true)
                {
                    // An offline card saved without an offline id had not been stored yet, so a
                    // new card is created; with an id, the stored card is loaded, excluding
                    // deleted ones.
                    if (offlineCardId == null)
                    {
                        card = new CardCreator().Create(page, listPage, parentCards, filters, currentParentHierarchyItem, _ProgressView, false, out cardCreationCanceled).Current.Card;
                    }
                    else
                    {
                        card = new CardDownloader().Load(new CardLoadParam(page, offlineCardId)
                                                           {
                                                               NotDeletedOnly = true
                                                           }).Current.Card;
                    }
                }
                else
                {
                    // The flag stays true only when every key field has a filter with a value.
                    // Example: key fields No and Line with only No filtered sets it false and a
                    // new card is created; a page with no key fields keeps it true and downloads.
                    bool shouldCreate = true;
                    foreach (Field keyField in page.Fields.Where(field => field.IsKeyField))
                    {
                        Field keyField1 = keyField;
                        FilterCriteria keyFilter = filters.Where(filter => (filter.Field.Name == keyField1.Name)).FirstOrDefault();
                        if (keyFilter == null || keyFilter.FieldValue.HasValue == false)
                        {
                            shouldCreate = false;
                            break;
                        }
                    }

                    if (shouldCreate == false)
                    {
                        card = new CardCreator().Create(page, listPage, parentCards, filters, currentParentHierarchyItem, _ProgressView, false, out cardCreationCanceled).Current.Card;
                    }
                    else
                    {
                        card = new CardDownloader().LoadOrDownload(new CardDownloadParam(page)
                                                                       {
                                                                           ProgressView = _ProgressView,
                                                                           ListPage = listPage,
                                                                           Filters = filters,
                                                                           DownloadCacheableImages = true,
                                                                           IsConnectedOffline = false
                                                                       }).Current.Card;
                    }
                }
            }
            else if (state.Type == CardControllerType.Report)
            {
                // Report cards are always fetched through LoadOrDownload, never created.
                card = new CardDownloader().LoadOrDownload(new CardDownloadParam(page)
                                                                       {
                                                                           ProgressView = _ProgressView,
                                                                           ListPage = listPage,
                                                                           Filters = filters,
                                                                           DownloadCacheableImages = true,
                                                                           IsConnectedOffline = false
                                                                       }).Current.Card;
            }
            else
            {
                if (state.FailedChangeLogItemId.HasValue == true)
                {
                    // The failed change-log item is looked up in the first open synchronization
                    // page, which must already have been restored earlier in the chain, typically
                    // at index 1.
                    SyncPageInfo syncPageInfo = PageInfosManager.GetAllOpened().Where(ri => (ri is SyncPageInfo)).Cast<SyncPageInfo>().FirstOrDefault();
                    if (syncPageInfo != null)
                    {
                        failedChangeLogItem = syncPageInfo.ChangeLogItems.Where(ci => ci.Id == state.FailedChangeLogItemId.Value).FirstOrDefault();
                    }
                }

                // A failed card whose change log item is no longer there is not restored, which
                // ends the restore here.
                if (state.Type == CardControllerType.SyncFailed && failedChangeLogItem == null)
                {
                    return;
                }

                // A failed creation only ever existed locally, so the card is loaded by its
                // offline id rather than downloaded.
                if (state.Type == CardControllerType.SyncFailed && failedChangeLogItem.Type == CLType.Creation)
                {
                    card = new CardDownloader().Load(new CardLoadParam(page, offlineCardId)
                                                       {
                                                           NotDeletedOnly = true
                                                       }).Current.Card;
                }
                else if (state.Type == CardControllerType.SyncFailed)
                {
                    // For other failed changes the card is downloaded with the failed item's
                    // modified values applied, and the card's own page is passed as ListPage
                    // instead of the saved list page.
                    card = new CardDownloader().LoadOrDownload(new CardDownloadParam(page)
                                                                   {
                                                                       ProgressView = _ProgressView,
                                                                       ListPage = page,
                                                                       Filters = filters,
                                                                       ModifiedValues = failedChangeLogItem.ModifiedValues,
                                                                       DownloadCacheableImages = true,
                                                                       IsConnectedOffline = false
                                                                   }).Current.Card;
                }
                else
                {
                    card = new CardDownloader().LoadOrDownload(new CardDownloadParam(page)
                                                                   {
                                                                       ProgressView = _ProgressView,
                                                                       ListPage = listPage,
                                                                       Filters = filters,
                                                                       DownloadCacheableImages = true,
                                                                       IsConnectedOffline = false
                                                                   }).Current.Card;    
                }
            }

            // Reapplies edits that were pending when the state was saved, matching card items to
            // saved entries by field name; items with no saved entry keep their loaded values, and
            // only the first entry per field name is used.
            foreach (CardItem item in card.Items)
            {
                CardStateModifiedItem modifiedState = state.ModifiedItems.Where(mi => (mi.FieldName == item.Field.Name)).FirstOrDefault();
                if (modifiedState != null)
                {
                    item.SetRestoredValues(modifiedState.ValueRealOriginal, modifiedState.ValueRealModified, true);
                    // Called right after the restored values are set, on the same item; its return
                    // value is not used.
                    item.GetVisibleValue();
                }
            }

            // Rebuilds workflow wizard field states keyed by field name, then by stage number.
            // Repeated field names or stages overwrite earlier entries, so the last one saved
            // wins.
            Dictionary<string, Dictionary<uint, WorkflowWizardHelper.FieldState>> wizardActionFieldOrgState = new Dictionary<string, Dictionary<uint, WorkflowWizardHelper.FieldState>>();
            if (state.WorkFlowState != null && state.WorkFlowState.FieldStates != null)
            {
                foreach (WorkFlowFieldStates fieldState in state.WorkFlowState.FieldStates)
                {
                    Dictionary<uint, WorkflowWizardHelper.FieldState> stageStates = new Dictionary<uint, WorkflowWizardHelper.FieldState>();
                    foreach (WorkFlowFieldStageState stageState in fieldState.StageStates)
                    {
                        stageStates[stageState.Stage] = new WorkflowWizardHelper.FieldState(stageState.IsMandatory, 
                                                                                            stageState.IsValidated,
                                                                                            stageState.MandatoryState);
                    }
                    wizardActionFieldOrgState[fieldState.FieldName] = stageStates;
                }
            }

            // Registered as an existing addition. Without saved workflow state, the current stage,
            // previous click count and restart count all start at 0.
            CardPageInfo pageInfo = new CardPageInfo(_PageIndex, 
                                                     state.TagName, 
                                                     state.Type, 
                                                     card,
                                                     currentParentHierarchyItem,
                                                     null, AddType.AddedExisting, 
                                                     state.OpenedByDefaultDrillDown, 
                                                     false, null,
                                                     (state.FavoriteId.HasValue == false ? ListAndCardControllerBase.FavoriteMenu.Add : ListAndCardControllerBase.FavoriteMenu.Remove),
                                                     (state.FavoriteId.HasValue == false ? null : new FavoriteId(state.FavoriteId.Value)),
                                                     state.NavigationPossible,
                                                     state.SelectedCacheableImageIndex,
                                                     wizardActionFieldOrgState,
                                                     state.WorkFlowState == null ? 0u : state.WorkFlowState.CurrentStage,
                                                     state.WorkFlowState == null ? 0 : state.WorkFlowState.PreviousClickedCount,
                                                     state.WorkFlowState == null ? 0 : state.WorkFlowState.StageRestarted);
        
            // Each inherited list criterion is cast to FilterCriteria for the card page info.
            pageInfo.PredefinedFilters = parentCriteria.Cast<FilterCriteria>().ToList();
            pageInfo.FailedChangeLogItem = failedChangeLogItem;

            PageInfosManager.Add(pageInfo);

            // The page is already registered when cancellation is reported, and throwing here
            // means no later pages are restored.
            if (cardCreationCanceled == true)
            {
                throw new CreationCanceledException();
            }

            ProcessNext(currentParentHierarchyItem);
        }

        /// <summary>
        /// Loads the change-log items that need uploading, either only pending ones or all of them
        /// depending on the saved flag, and registers them as a synchronization page.
        /// </summary>
        private void AddSynchPage(bool isPendingOnlySet)
        {
            _ProgressView.ProgressMessage = Strings.PLEASE_WAIT;

            PageInfosManager.Add(new SyncPageInfo(
                _PageIndex,
                PageModificationType.Added,
                new ChangeLogItemLoader().LoadChangeLogItems(isPendingOnlySet ? UploadNeededType.UploadedNeededPendingOnly : UploadNeededType.UploadedNeeded), isPendingOnlySet));

            // Continues with no parent hierarchy item, so the page after the synchronization page
            // starts a new hierarchy.
            ProcessNext(null);
        }

        /// <summary>
        /// Turns a saved hierarchy entry into a live item and links it to the previous page's item;
        /// a null saved entry yields null.
        /// </summary>
        private static ChangeLogHierarchyItem CreateParentHierarchyItem(ParentHierarchyItemState currentHierarchyState, ChangeLogHierarchyItem parentHierarchyItem)
        {
            if (currentHierarchyState == null)
            {
                return null;
            }

            ChangeLogHierarchyItem currentHierarchyItem = new ChangeLogHierarchyItem();
            currentHierarchyItem.Id = currentHierarchyState.Id;
            if (string.IsNullOrEmpty(currentHierarchyState.PageName) == false)
            {
                // A card id is attached only when the entry names a page and has either an offline
                // card id or a key; the offline flag is read from the configured page of that
                // name.
                if ((currentHierarchyState.CardId.HasValue == true) || (currentHierarchyState.Key != null))
                {
                    currentHierarchyItem.UnifiedCardId = new UnifiedCardId(
                        currentHierarchyState.PageName,
                        currentHierarchyState.CardId.HasValue ? new OfflineCardId(currentHierarchyState.CardId.Value) : null,
                        currentHierarchyState.Key,
                        SessionManager.Instance.Configuration.GetPageByName(currentHierarchyState.PageName).IsOffline);
                }
            }
            currentHierarchyItem.PageName = currentHierarchyState.PageName;
            currentHierarchyItem.ListPageName = currentHierarchyState.ListPageName;
            currentHierarchyItem.FieldName = currentHierarchyState.FieldName;
            currentHierarchyItem.RelationNo = currentHierarchyState.RelationNo;

            // Without a parent item, ParentHierarchy and ParentHierarchyId keep their defaults,
            // making this item a hierarchy root.
            if (parentHierarchyItem != null)
            {
                currentHierarchyItem.ParentHierarchyId = parentHierarchyItem.Id;
                currentHierarchyItem.ParentHierarchy = parentHierarchyItem;
            }
            return currentHierarchyItem;
        }

        /// <summary>
        /// Builds configured criteria the same way DownloadListItems does, with SetReal given true,
        /// but adds no own criteria. A null ConfiguredFilters makes the foreach throw, so callers
        /// must pass a state that has them.
        /// </summary>
        public static List<ListFilterCriteria> CreateConfiguredFilters(Page page, ListState state)
        {
            List<ListFilterCriteria> configurableCriterias = new List<ListFilterCriteria>();
            foreach (StateFilter filterState in state.ConfiguredFilters)
            {
                Field field = page.GetFieldByName(filterState.Filter);
                IFieldValue fieldValue = FieldValueFactory.Create(field);
                fieldValue.SetReal(filterState.Criteria, true);
                configurableCriterias.Add(new ListFilterCriteria(field, fieldValue, filterState.SearchType, filterState.Type, filterState.IsOwn, filterState.IsPagePredefined));
            }
            return configurableCriterias;
        }
    }
}
