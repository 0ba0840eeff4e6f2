/*
 * Reloads opened card and list pages in place through CardDownloader and ListDownloader. The
 * Simple variants only replace the page's data and mark it modified. RefreshCard also checks the
 * online-call setting and can first run a caller action with the progress view. It closes the page
 * when that page's own card no longer exists, merges the reloaded card through
 * HandleRefreshedCurrentCard, and optionally runs field control. forceOffline turns off
 * connected-offline mode for one call.
 */
using System;
using System.Collections.Generic;
using AldeLin.Card;
using AldeLin.List;
using AldeLin.List.Filter;
using AldeLin.Resources.Strings;
using AldeLin.Utils;
using AldeLin.ViewModelController;
using AldeLin.WebService.Exceptions;


namespace AldeLin.ListAndCard.ActionProcessing
{
    /// <summary>
    /// Adds no members of its own; it only forwards both constructor forms to PageActionBase.
    /// </summary>
    internal abstract class PageActionUpdateBase : PageActionBase
    {
        public PageActionUpdateBase(PageActionParams actionParams)
            : base(actionParams)
        {
        }

        public PageActionUpdateBase(IList<PageControllerBase> controllers, IProgressView progressView)
            : base(controllers, progressView)
        {
        }
    }

    internal class PageActionRefresh : PageActionUpdateBase
    {
        public PageActionRefresh(PageActionParams actionParams)
            : base(actionParams)
        {
        }

        public PageActionRefresh(IList<PageControllerBase> controllers, IProgressView progressView)
            : base(controllers, progressView)
        {
        }

        public void RefreshCardSimple(int cardPageIndex)
        {
            var pageInfo = PageInfosManager.GetOpenedCard(cardPageIndex);
            RefreshCardSimple(pageInfo);
        }

        public void RefreshCardSimple(CardPageInfo cardPageInfo)
        {
            RefreshCardSimple(cardPageInfo, false);
        }

        /// <summary>
        /// Replaces the page's card and tag name with the reloaded one without any online check or
        /// error handling, so download failures reach the caller.
        /// </summary>
        public void RefreshCardSimple(CardPageInfo cardPageInfo, bool forceOffline)
        {
            var card = GetRefreshedCard(cardPageInfo, forceOffline);
            cardPageInfo.SetCard(card, TagNameHelper.GetCardTagNameByCard(card));
            cardPageInfo.SetModificationTypeToModified();
        }

        public void RefreshCard(int cardPageIndex, bool initial)
        {
            RefreshCard(cardPageIndex, null, initial);
        }

        /// <summary>
        /// Does nothing for a card still in its delayed creation phase.
        /// </summary>
        public void RefreshCard(int cardPageIndex, Action<IProgressView> actionBeforeRefresh, bool initial = true)
        {
            var cardPageInfo = PageInfosManager.GetOpenedCard(cardPageIndex);
            if (cardPageInfo.Card.IsInDelayedCreationPhase())
                return;

            CheckOnlineCall(cardPageInfo.Card.Page, DontAskOrRememberHelper.MakeSettingsId(DontAskOrRememberHelper.Id.OnlineCallRefreshCard, cardPageInfo.Card.Page));

            // Runs after the online check and before the reload, receiving the same progress view.
            if (actionBeforeRefresh != null)
            {
                actionBeforeRefresh(_ProgressView);
            }

            Card.Card refreshedCard;
            try
            {
                refreshedCard = GetRefreshedCard(cardPageInfo);
            }
            catch (CardNotFoundException e)
            {
                // Only a not-found error about this page's card closes the page at cardPageIndex
                // and becomes a generic error message; a not-found error about another card is
                // rethrown unchanged.
                if (e.DoesBelongToCard(cardPageInfo.Card))
                {
                    new PageActionClose(InitParams).Close(cardPageIndex, true);
                    throw new Exception(Strings.ERROR_NO_CARD_IN_GETCARD);
                }
                throw;
            }

            HandleRefreshedCurrentCard(cardPageInfo, refreshedCard);

            if (initial)
            {
                new PageActionFieldControl(InitParams).Execute();
            }
        }

        public Card.Card GetRefreshedCard(CardPageInfo cardPageInfo)
        {
            return GetRefreshedCard(cardPageInfo, false);
        }

        /// <summary>
        /// Reads the card again by its offline id and its own filters, skipping deleted records;
        /// connected-offline mode applies only when the session started in it and forceOffline is
        /// false.
        /// </summary>
        public Card.Card GetRefreshedCard(CardPageInfo cardPageInfo, bool forceOffline)
        {
            return new CardDownloader().LoadOrDownload(new CardDownloadParam(cardPageInfo.Card.Page)
                {
                    ProgressView = _ProgressView,
                    CardId = cardPageInfo.Card.OfflineCardId,
                    ListPage = cardPageInfo.Card.ListPage,
                    Filters = cardPageInfo.Card.GetFilters(),
                    DownloadCacheableImages = true,
                    IsConnectedOffline = IsStartedInConnectedOfflineMode && !forceOffline,
                    NotDeletedOnly = true
                }).Current.Card;
        }

        public void RefreshListSimple(int listPageIndex)
        {
            var pageInfo = PageInfosManager.GetOpenedList(listPageIndex);
            RefreshListSimple(pageInfo);
        }

        public void RefreshListSimple(ListPageInfo listPageInfo)
        {
            RefreshListSimple(listPageInfo, false);
        }

        /// <summary>
        /// Reloads the list with copies of the page's current predefined and configured filters and
        /// its parent hierarchy.
        /// </summary>
        public void RefreshListSimple(ListPageInfo listPageInfo, bool forceOffline)
        {
            try
            {
                var list = new ListDownloader().LoadOrDownload(new List.ListDownloadParam(listPageInfo.Page)
                    {
                        ProgressView = _ProgressView,
                        PredefinedFilters = listPageInfo.Filter.RealPredefinedCopies,
                        ConfiguredFilters = listPageInfo.Filter.RealConfiguredCopies,
                        ParentCardHierarchyItem = listPageInfo.HierarchyItem,
                        IsConnectedOffline = IsStartedInConnectedOfflineMode && !forceOffline
                    });
                
                listPageInfo.ListItems = list;
            }
            catch (Exception)
            {
                listPageInfo.ListItems = new List<List.ListItem>();
                throw;
            }
            finally
            {
                listPageInfo.SetModificationTypeToModified();
            }
        }
    }
}
