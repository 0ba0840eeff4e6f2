/*
 * Reopens the pages that lead to a change-log item whose synchronization failed. Reopen closes
 * pages from index 2 and hands a ChangeLogOpenInfo cursor to ReopenCard and ReopenList. These call
 * each other: each adds one page at the end of the stack and advances the cursor until the
 * change-log item itself is reached. Any load failure closes pages from index 2 again and is
 * rethrown as a SynchronizationReopeningException carrying the change-log item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Card;
using AldeLin.List;
using AldeLin.List.Filter;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Offline;
using AldeLin.Resources.Strings;
using AldeLin.Synchronization;
using AldeLin.Utils;
using AldeLin.ViewModelController;
using AldeLin.WebService.Exceptions;

namespace AldeLin.ListAndCard.ActionProcessing
{
    internal class PageActionReopen : PageActionBase
    {

        public PageActionReopen(IList<PageControllerBase> controllers, IProgressView progressView)
            : base(controllers, progressView)
        {
        }

        /// <summary>
        /// Stops if the close returns false. On platforms that do not reopen failed parents, the
        /// cursor is advanced straight to the change-log item, so only its card opens.
        /// </summary>
        public void Reopen(VisibleChangeLogItem item)
        {
            _ProgressView.ProgressMessage = Strings.PLEASE_WAIT;

            var closingResult = new PageActionClose(InitParams).Close(2, false);
            if (!closingResult)
                return;

            var openInfo = new ChangeLogOpenInfo(item);

            if (!MNPlatform.Inst.PlatformBehavior.ReopenFailedParents)
            {
                while (!openInfo.IsCurrentItemChangeLog)
                {
                    openInfo.MoveToNext();
                }
            }
            // A hierarchy item without a page name opens nothing here.
            if (openInfo.IsCurrentItemChangeLog || openInfo.CurrentHierarchyItem.PageName != null)
            {
                ReopenCard(openInfo, null);
            }
        }


        /// <summary>
        /// Loads the card at the cursor and adds it as a SyncFailed page for the change-log item or
        /// a SyncFailedParent page for a parent. predefinedFilters is stored on the new page; it
        /// comes from ReopenList when the card sits under a list.
        /// </summary>
        private void ReopenCard(ChangeLogOpenInfo openInfo, IList<FilterCriteria> predefinedFilters)
        {
            Card.Card card;
            try
            {
                var cardDownloader = new CardDownloader();
                var page = SessionManager.Instance.Configuration.GetPageByName(openInfo.CurrentPageName);
                // An offline id means a local copy can be loaded; otherwise the card is downloaded
                // by its hierarchy key.
                if (openInfo.CurrentUnifiedCardId.IsOffline)
                {
                    var loadedCard = cardDownloader.Load(new CardLoadParam(page, openInfo.CurrentUnifiedCardId.CardId)).Current.Card;
                    // For a failed creation the locally loaded card is used directly.
                    if (openInfo.IsCurrentItemChangeLog && openInfo.CurrentChangLogItem.Type == CLType.Creation)
                    {
                        card = loadedCard;
                    }
                    else if (openInfo.IsCurrentItemChangeLog)
                    {
                        // For a failed modification the filters come from the backup database
                        // copy, falling back to the local card's filters; if both fail, the
                        // original not-found error is rethrown. The card is then read online with
                        // the change-log's modified values passed along.
                        IList<FilterCriteria> filters;
                        try
                        {
                            var baseCard = cardDownloader.Load(new CardLoadParam(page, openInfo.CurrentUnifiedCardId.CardId) { DbManager = SessionManager.Instance.BackupDatabaseManager })
                                                         .Current.Card;
                            filters = baseCard.GetFilters();
                        }
                        catch (CardNotFoundException e)
                        {
                            Trace.LogError(e);
                            try
                            {
                                filters = loadedCard.GetFilters();
                            }
                            catch (Exception ex)
                            {
                                Trace.LogError(ex);
                                throw e;
                            }
                        }
                        card = cardDownloader.LoadOrDownload(new CardDownloadParam(page)
                                                                                                 {
                                                                                                     ProgressView = _ProgressView,
                                                                                                     ListPage = page,
                                                                                                     Filters = filters,
                                                                                                     ModifiedValues = openInfo.CurrentChangLogItem.ModifiedValues,
                                                                                                     ForceOnline = true,
                                                                                                     DownloadCacheableImages = true
                                                                                                 }).Current.Card;
                    }
                    else
                    {
                        // A parent card is reread using its local filters and the list page named
                        // in its hierarchy item.
                        var listPage =
                            SessionManager.Instance.Configuration.GetPageByName(openInfo.CurrentHierarchyItem.ListPageName);
                        card = cardDownloader.LoadOrDownload(new CardDownloadParam(page)
                            {
                                ProgressView = _ProgressView,
                                ListPage = listPage,
                                Filters = loadedCard.GetFilters(),
                                DownloadCacheableImages = true
                            }).Current.Card;
                    }
                }
                else
                {
                    card =
                        cardDownloader.Download(page,
                                                openInfo.CurrentHierarchyItem.UnifiedCardId.Key);

                }
            }
            catch (Exception e)
            {
                // Pages from index 2 are closed so the partly rebuilt stack does not stay open.
                PageInfosManager.Close(2);
                throw new SynchronizationReopeningException(e, openInfo.ChangeLogItem);
            }

            // Added at index GetOpenedCount(), after every open page, with the favorites menu off
            // and navigation disabled.
            var cardPage = AddCardPage(PageInfosManager.GetOpenedCount(), TagNameHelper.GetCardTagNameByCard(card),
                                       openInfo.IsCurrentItemChangeLog ? CardControllerType.SyncFailed : CardControllerType.SyncFailedParent, card,
                                       (openInfo.IsCurrentItemChangeLog) ? openInfo.CurrentChangLogItem.ParentHierarchy : openInfo.CurrentHierarchyItem.ParentHierarchy,
                                       CardTitleHelper.GetTitle(card), AddType.AddedExisting, false, false, null, ListAndCardControllerBase.FavoriteMenu.No, null, false);

            cardPage.PredefinedFilters = predefinedFilters;

            // A change-log card ends the chain and records the failed item. A parent card advances
            // the cursor and continues with the next card, or with a list when the next hierarchy
            // item has no page name.
            if (openInfo.IsCurrentItemChangeLog)
            {
                cardPage.FailedChangeLogItem = openInfo.ChangeLogItem;
            }
            else
            {
                openInfo.MoveToNext();
                if (openInfo.IsCurrentItemChangeLog || openInfo.CurrentHierarchyItem.PageName != null)
                {
                    ReopenCard(openInfo, null);
                }
                else
                {
                    ReopenList(openInfo, card);
                }
            }
        }

        /// <summary>
        /// Rebuilds the list that sat between the previous card and the next one. The previous
        /// hierarchy item's field and relation give the card-derived filters, with none if the
        /// relation is null, and page predefined filters are appended. The list is then
        /// force-downloaded, added read-only and followed by the next card, which gets the same
        /// filters.
        /// </summary>
        private void ReopenList(ChangeLogOpenInfo openInfo, Card.Card card)
        {
            var previousHierarchyItem = openInfo.PreviousHierarchyItem;
            var page = SessionManager.Instance.Configuration.GetPageByName(previousHierarchyItem.PageName);
            var field = page.GetFieldByName(previousHierarchyItem.FieldName);
            var relation = field.Relations[previousHierarchyItem.RelationNo];

            var listPage = SessionManager.Instance.Configuration.GetPageByName(openInfo.CurrentHierarchyItem.ListPageName);
            var predefinedFilters = new List<FilterCriteria>();
            var sourceTableFilters = relation == null ? new List<FilterCriteria>() : FilterHelper.GetCardPredefinedFilters(card, relation);
            predefinedFilters.AddRange(sourceTableFilters);
            FilterHelper.AddPagePredefinedFilters(listPage, predefinedFilters);

            IList<AldeLin.List.ListItem> list;
            try
            {
                list = new ListDownloader().LoadOrDownload(new List.ListDownloadParam(listPage)
                    {
                        ProgressView = _ProgressView,
                        PredefinedFilters = predefinedFilters,
                        ParentCardHierarchyItem = openInfo.PreviousHierarchyItem,
                        ForceDownload = true,
                        IsConnectedOffline = IsStartedInConnectedOfflineMode
                    });
            }
            catch (Exception e)
            {
                PageInfosManager.Close(2);
                throw new SynchronizationReopeningException(e, openInfo.ChangeLogItem);
            }

            // The combined filters are shown as predefined list filters, and the caption comes
            // from the relation field.
            var listPageInfo = new ListPageInfo(PageInfosManager.GetOpenedCount(), TagNameHelper.GetListTagNameByPage(listPage), listPage,
                                 list,
                                 new ListFilter(predefinedFilters.Select(pf => new ListFilterCriteria(pf, ListFilterType.Predefined, false)).ToList(), null), null,
                                 null, openInfo.CurrentHierarchyItem.ParentHierarchy, true, false, false, null, ListAndCardControllerBase.FavoriteMenu.No, null, CardPageInfo.GetItemCaption(null, field));
            listPageInfo.ReadOnly = true;
            PageInfosManager.Add(listPageInfo);

            openInfo.MoveToNext();
            ReopenCard(openInfo, predefinedFilters);
        }
    }
}
