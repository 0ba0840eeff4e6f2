/*
 * Moves an opened card page to a new record, or to another item of the list page just below it in
 * the page stack. Both actions follow the same sequence. They check the online-call setting and
 * close the current card page through PageActionClose. They pass the close's ModificationResult to
 * the page below and confirm that page survived the close. Then they build the next card and add
 * it back at the same index with AddCardPage. When initial is true, PageActionFieldControl runs
 * last.
 */
using System;
using System.Collections.Generic;
using AldeLin.Card;
using AldeLin.List.Filter;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Offline;
using AldeLin.Resources.Strings;
using AldeLin.Utils;
using AldeLin.ViewModelController;

namespace AldeLin.ListAndCard.ActionProcessing
{
    /// <summary>
    /// Holds only auto-properties with no validation or defaults beyond the type defaults, so
    /// whoever builds one must fill in what it needs.
    /// </summary>
    public class LookupListResult
    {
        public Page Page { get; set; }
        public CardItem CardItem { get; set; }
        public IList<List.ListItem> ListItems { get; set; }
        public ListFilter Filter { get; set; }
        public ChangeLogHierarchyItem FilterHierarchyItem { get; set; }
        public bool OnRelatedPage { get; set; }
        public bool ForceDownload { get; set; }
    }

    internal class PageActionNavigation : PageActionBase
    {
        public PageActionNavigation(PageActionParams actionParams)
            : base(actionParams)
        {
        }

        public PageActionNavigation(IList<PageControllerBase> controllers, IProgressView progressView)
            : base(controllers, progressView)
        {
        }

        /// <summary>
        /// Replaces the card at cardPageIndex with a newly created record of the same page. It
        /// reuses the old page's hierarchy item and type, and the creation filters of the list
        /// below when that page is a list.
        /// </summary>
        public void Create(int cardPageIndex, bool replaceCurrentPossible, bool initial)
        {
            var cardPageInfo = PageInfosManager.GetOpenedCard(cardPageIndex);
            // Read before the close because the check after it asks whether this same page object
            // is still open.
            var pageBeforeClose = PageInfosManager.GetOpened(cardPageIndex - 1);

            // Silently does nothing when the card page forbids inserts, when inserting from a list
            // is forbidden and the card sits above index 1, or while the card is still in its
            // delayed creation phase.
            if (!cardPageInfo.Card.InsertAllowed || (!cardPageInfo.Card.InsertWithListAllowed && cardPageIndex > 1) || cardPageInfo.Card.IsInDelayedCreationPhase())
                return;

            _ProgressView.ProgressMessage = Strings.PLEASE_WAIT;

            CheckOnlineCall(cardPageInfo.Card.Page, DontAskOrRememberHelper.MakeSettingsId(DontAskOrRememberHelper.Id.OnlineCallNavigationCreate, cardPageInfo.Card.Page));

            ModificationResult modRes;
            // A false result from the close stops the whole creation, leaving the stack as the
            // close left it.
            if (!new PageActionClose(InitParams).Close(cardPageIndex, false, out modRes))
                return;

            // Modifications produced while closing are applied to the page just below, at
            // cardPageIndex - 1.
            SpreadModificationResult(modRes, cardPageIndex - 1);

            if (!PageInfosManager.IsOpened(pageBeforeClose))
                return;

            var listPageInfo = pageBeforeClose as ListPageInfo;
            var parentCards = GetParentCards(cardPageIndex, cardPageInfo.HierarchyItem);
            bool creationCanceled;
            // Without a list page below, an empty filter list is passed, so the new card gets no
            // creation filters from a list.
            var res = new CardCreator().Create(cardPageInfo.Page,
                                               cardPageInfo.Card.ListPage,
                                               parentCards,
                                               listPageInfo == null ? new List<FilterCriteria>() : listPageInfo.CreationFilters,
                                               cardPageInfo.HierarchyItem,
                                               _ProgressView,
                                               out creationCanceled);
            // The new card page is added before the cancel check, so even a cancelled creation
            // leaves a card page on the stack when the exception is thrown.
            AddCardPage(cardPageIndex, TagNameHelper.GetCardTagNameByCard(res.Current.Card), cardPageInfo.Type, res.Current.Card,
                        cardPageInfo.HierarchyItem, Card.CardTitleHelper.GetTitle(res.Current.Card),
                        AddType.AddedNew, false, true, null, ListAndCardControllerBase.FavoriteMenu.Add, null, cardPageInfo.IsNavigationPossible);
            if (creationCanceled)
                throw new CreationCanceledException();

            // Only a list page below is told about the new card; a card page below receives just
            // the modification result.
            if (listPageInfo != null)
                SpreadCardCreation(res.Current.Card, listPageInfo);

            SpreadModificationResult(res, cardPageIndex);

            if (initial)
            {
                new PageActionFieldControl(InitParams).Execute();
            }
        }
        
        /// <summary>
        /// Closes the current card and opens the card of another item from the list page below it;
        /// returns true only when that card was added. Returns false when the page below is not a
        /// list, no target item exists, the target is already open, the close fails, or the list
        /// page is gone after the close.
        /// </summary>
        public bool Move(int cardPageIndex, NavigationType type, bool initial)
        {
            var cardPageInfo = PageInfosManager.GetOpenedCard(cardPageIndex);
            CheckOnlineCall(cardPageInfo.Card.Page, DontAskOrRememberHelper.MakeSettingsId(DontAskOrRememberHelper.Id.OnlineCallNavigationMove, cardPageInfo.Card.Page));

            var parentPage = PageInfosManager.GetOpened(cardPageIndex - 1) as ListPageInfo;
            if (parentPage == null)
                return false;

            var listPageInfo = PageInfosManager.GetOpenedList(cardPageIndex - 1);
            List.ListItem desiredItem = null;

            var listItemsManager = new ListItemsManager(listPageInfo, false);

            // Prev and Next locate the current position by the card's tag name; First and Last do
            // not depend on the current card.
            switch (type)
            {
                case NavigationType.First:
                    desiredItem = listItemsManager.GetFirstListItem();
                    break;
                case NavigationType.Prev:
                    var currentTagName = TagNameHelper.GetCardTagNameByCard(cardPageInfo.Card, true);
                    desiredItem = listItemsManager.GetPreviousListItem(currentTagName);
                    break;
                case NavigationType.Next:
                    var currentTagNameNext = TagNameHelper.GetCardTagNameByCard(cardPageInfo.Card, true);
                    desiredItem = listItemsManager.GetNextListItem(currentTagNameNext);
                    break;
                case NavigationType.Last:
                    desiredItem = listItemsManager.GetLastListItem();
                    break;
            }

            // A missing target falls back to the first list item for Prev, Next and Last; only
            // First, or an empty list, ends with false. For example, if GetNextListItem finds
            // nothing, the first item becomes the target.
            if (desiredItem == null)
            {
                if (type == NavigationType.First)
                {
                    return false;
                }
                else
                {
                    desiredItem = listItemsManager.GetFirstListItem();
                    if (desiredItem == null)
                    {
                        return false;
                    }
                }
            }

            // If the target's card is already open at any index above 0, the move stops with a
            // toast: "beginning" for First and Prev, "end" for Next and Last.
            var itemTagName = TagNameHelper.GetCardTagNameByListItem(cardPageInfo.Card.Page, desiredItem);
            if (PageInfosManager.GetOpenedIndex(itemTagName) > 0)
            {
                if (type == NavigationType.First || type == NavigationType.Prev)
                {
                    Result.Items.Add(new ToastResultItem(cardPageInfo, Strings.NAVIGATION_REACHED_THE_BEGINNING_OF_THE_LIST));
                }
                else
                {
                    Result.Items.Add(new ToastResultItem(cardPageInfo, Strings.NAVIGATION_REACHED_THE_END_OF_LIST));
                }
                return false;
            }

            var parentPageBeforeClose = PageInfosManager.GetOpened(cardPageIndex - 1);
            ModificationResult modRes;
            if (!new PageActionClose(InitParams).Close(cardPageIndex, false, out modRes))
                return false;

            SpreadModificationResult(modRes, cardPageIndex - 1);

            if (!PageInfosManager.IsOpened(parentPageBeforeClose))
                return false;

            // The target card is read by the list item's offline id and filters, with parent cards
            // gathered from the list page's own index and hierarchy; deleted records are excluded.
            var res = new CardDownloader().LoadOrDownload(new CardDownloadParam(cardPageInfo.Page)
                {
                    ProgressView = _ProgressView,
                    ListPage = cardPageInfo.Card.ListPage,
                    CardId = desiredItem.OfflineCardId,
                    Filters = desiredItem.GetFilters(),
                    DownloadCacheableImages = true,
                    CallOnOpenFunction = true,
                    NotDeletedOnly = true,
                    ParentCards = GetParentCards(listPageInfo.Index, listPageInfo.HierarchyItem),
                    ParentHierarchy = cardPageInfo.HierarchyItem,
                    IsConnectedOffline = IsStartedInConnectedOfflineMode
                });

            // Added as an existing record with navigation always enabled, unlike Create, which
            // copies IsNavigationPossible from the old page.
            AddCardPage(cardPageIndex, TagNameHelper.GetCardTagNameByCard(res.Current.Card), cardPageInfo.Type, res.Current.Card,
                        cardPageInfo.HierarchyItem, Card.CardTitleHelper.GetTitle(res.Current.Card),
                        AddType.AddedExisting, false, true, null, ListAndCardControllerBase.FavoriteMenu.Add, null, true);

            SpreadModificationResult(res, cardPageIndex);

            if (initial)
            {
                new PageActionFieldControl(InitParams).Execute();
            }

            return true;
        }
    }
}
