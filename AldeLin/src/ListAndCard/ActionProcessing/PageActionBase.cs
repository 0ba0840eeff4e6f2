/*
 * Holds the state that a chain of page actions shares and spreads card changes across the opened
 * pages. That state is the opened-pages manager, the progress view, the result items, the
 * refreshed infos and the online-call flags. Other actions such as PageActionClose and
 * PageActionFlowFieldOpen are built from InitParams, so they work on the same PageInfosManager and
 * add to the same Result. A card change is handled in layers: the current card is merged, its new
 * key and list entries are pushed to the opened pages, and changes to other cards close, merge or
 * update offline card and list pages. CheckOnlineCall decides whether an online call may go ahead
 * in auto online/offline mode, and throws OnlineCallCanceledException when it may not.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using AldeLin.Card;
using AldeLin.Database;
using AldeLin.Favorite;
using AldeLin.Model.Configuration;
using AldeLin.Resources.Strings;
using AldeLin.Utils;
using AldeLin.ViewModelController;

namespace AldeLin.ListAndCard.ActionProcessing
{
    internal class ChangeLogInfo
    {
    }

    /// <summary>
    /// Base for page actions; derived or chained actions pass InitParams on so that every step of
    /// one user action works on one page stack and one result.
    /// </summary>
    public class PageActionBase
    {
        /// <summary>
        /// Used for dialogs and warnings; on the Portal platform, message boxes go into Result
        /// instead.
        /// </summary>
        protected readonly IProgressView _ProgressView;
        /// <summary>
        /// Once CheckOnlineCall sets this, later checks through this instance return at once
        /// without asking again; InitParams copies the value, so a check made by a chained action
        /// does not set it here.
        /// </summary>
        private bool _IsOnlineCallChecked;

        public PageInfosManager PageInfosManager { get; private set; }

        public PageActionResult Result { get; private set; }

        /// <summary>
        /// Set only to true by CheckOnlineCall, when a stored or given answer allows the online
        /// call; nothing here resets it.
        /// </summary>
        public bool IsStartedInConnectedOfflineMode { get; set; }

        public List<RefreshedInfo> RefreshedInfos { get; private set; }

        /// <summary>
        /// Builds a new params object on each read, so it takes the current flag values at the
        /// moment a chained action is created.
        /// </summary>
        public PageActionParams InitParams
        {
            get
            {
                return new PageActionParams
                {
                    PageInfosManager = this.PageInfosManager,
                    ProgressView = this._ProgressView,
                    Result = this.Result,
                    IsOnlineCallChecked = this._IsOnlineCallChecked,
                    IsStartedInConnectedOfflineMode = this.IsStartedInConnectedOfflineMode,
                    RefreshedInfos = this.RefreshedInfos
                };
            }
        }

        public PageActionBase(PageActionParams actionParams)
        {
            this.PageInfosManager = actionParams.PageInfosManager;
            this._ProgressView = actionParams.ProgressView;
            this.Result = actionParams.Result;
            this._IsOnlineCallChecked = actionParams.IsOnlineCallChecked;
            this.IsStartedInConnectedOfflineMode = actionParams.IsStartedInConnectedOfflineMode;
            this.RefreshedInfos = actionParams.RefreshedInfos;
        }

        /// <summary>
        /// Starts a fresh action chain with a new page manager, result and refreshed list; both
        /// online flags start false.
        /// </summary>
        public PageActionBase(IList<PageControllerBase> controllers, IProgressView progressView)
            : this(new PageActionParams
            {
                PageInfosManager = new PageInfosManager(controllers),
                ProgressView = progressView,
                Result = new PageActionResult(),
                RefreshedInfos = new List<RefreshedInfo>()
            })
        {
        }

        /// <summary>
        /// Walks the opened pages backwards from index - 1 down to 1 and collects the cards of card
        /// pages, nearest first, stopping once it has as many cards as the hierarchy has parent
        /// ids; only that count is used, not the ids. Example: index 5, two parent ids, page 4 a
        /// list and pages 3 and 2 cards gives [card 3, card 2].
        /// </summary>
        protected IList<Card.Card> GetParentCards(int index, ChangeLogHierarchyItem hierarchyItem)
        {
            var ret = new List<Card.Card>();

            IList<UnifiedCardId> parentCardIds = HierarchyItemHelper.GetParentCards(hierarchyItem);
            if (parentCardIds.Count == 0) return ret;

            for (int i = index - 1; i >= 1; --i)
            {
                var pageInfo = this.PageInfosManager.GetOpened(i);
                CardPageInfo cardPageInfo = pageInfo as CardPageInfo;
                if (cardPageInfo == null || cardPageInfo.Card == null) continue;

                ret.Add(cardPageInfo.Card);
                if (ret.Count >= parentCardIds.Count) break;
            }

            return ret;
        }

        /// <summary>
        /// The result links the card to its list hierarchy through ParentHierarchy and
        /// ListPageName, which is the shape IsModifiedCardBelongsToList matches when spreading
        /// changes to lists.
        /// </summary>
        protected ChangeLogHierarchyItem CreateCardHierarchyItem(Page listPage, ChangeLogHierarchyItem listHierarchyItem)
        {
            if (listHierarchyItem == null) return null;

            return new ChangeLogHierarchyItem
            {
                ParentHierarchy = listHierarchyItem,
                ListPageName = listPage.Name
            };
        }

        protected void MergeModifiedCard(CardPageInfo cardPageInfo, Card.Card newCard, bool editedByBarcodeScan = false)
        {
            string oldTagName;
            string oldKey;
            MergeModifiedCard(cardPageInfo, newCard, editedByBarcodeScan, out oldTagName, out oldKey);
        }

        /// <summary>
        /// The old tag name and key are read before SetCard replaces them, so callers can still
        /// find list entries and keys that refer to the card's previous identity.
        /// </summary>
        protected void MergeModifiedCard(CardPageInfo cardPageInfo, Card.Card newCard, bool editedByBarcodeScan, out string oldTagName, out string oldKey)
        {
            oldTagName = cardPageInfo.TagName;
            oldKey = cardPageInfo.Card.Key;

            // The update is applied to a clone, and the clone is then set on the page;
            // FinishUpdate returns the names of fields that other users changed.
            Card.Card clonedCard = cardPageInfo.Card.Clone();
            IList<string> modifiedByOtherUsers = clonedCard.FinishUpdate(newCard);
            cardPageInfo.SetCard(
                clonedCard,
                AldeLin.ListAndCard.TagNameHelper.GetCardTagNameByCard(clonedCard));
            cardPageInfo.SetModificationTypeToModified(editedByBarcodeScan);


            // Builds the prefix followed by the field names, each preceded by a space and
            // separated by commas. For example, Name and City give prefix + " Name, City".
            if (modifiedByOtherUsers.Count == 0) return;
            string text = Strings.ERROR_DETAILS_PREFIX_CARD_MODIFIED_OTHER_USER;
            bool isBeginning = true;
            foreach (string fieldName in modifiedByOtherUsers)
            {
                if (!isBeginning) text += ",";
                isBeginning = false;
                text += " " + fieldName;
            }

            ShowMessageBox(cardPageInfo, Strings.ERROR_CARD_HAS_MODIFIED_BY_OTHER_USER, text);
        }

        /// <summary>
        /// SpreadCurrentCardUpdate must run before MergeModifiedCard, because it is passed the
        /// page's current tag name and key, which the merge replaces. Changes to other cards are
        /// spread only to pages before this one (Index - 1).
        /// </summary>
        protected void HandleRefreshedCurrentCard(CardPageInfo cardPageInfo, Offline.ModificationResult currentCardModification)
        {
            if (currentCardModification == null) return;
            
            if (currentCardModification.IsCurrentUpdated)
            {
                SpreadCurrentCardUpdate(cardPageInfo, currentCardModification, cardPageInfo.TagName, false, cardPageInfo.Card.Key);
                MergeModifiedCard(cardPageInfo, currentCardModification.Current.Card, false);
            }

            SpreadModificationResult(currentCardModification, cardPageInfo.Index - 1);
        }

        protected void HandleRefreshedCurrentCard(CardPageInfo cardPageInfo, Card.Card card)
        {
            // Wraps a single refreshed card as an Update result under the page's own hierarchy
            // item.
            HandleRefreshedCurrentCard(cardPageInfo, new AldeLin.Offline.ModificationResult(card, cardPageInfo.HierarchyItem, CardModificationType.Update));
        }
        
        #region other cards

        public void SpreadModificationResult(Offline.ModificationResult modRes, int? lastIndex = null)
        {
            if (modRes == null) return;
            if (modRes.Others.Count == 0) return;

            // A null lastIndex means every opened page from 1 to the last. The bound is re-read on
            // each pass and never passes the last opened page, since closing a page changes the count.
            for (int i = 1; i <= (lastIndex.HasValue ? Math.Min(lastIndex.Value, PageInfosManager.GetOpenedCount() - 1) : PageInfosManager.GetOpenedCount() - 1); i++)
            {
                // Card pages are handled only when offline and are matched by page name and by a
                // non-null OfflineCardId on both sides; online card pages are left alone.
                var otherCardPageInfo = PageInfosManager.GetOpened(i);

                if (otherCardPageInfo is CardPageInfo)
                {
                    var cardPageInfo = PageInfosManager.GetOpenedCard(i);

                    if (cardPageInfo.Card.Page.IsOffline)
                    {
                        var otherMod = modRes.Others.FirstOrDefault(
                        otherMod => otherMod.Card.Page.Name == cardPageInfo.Page.Name 
                            && otherMod.Card.OfflineCardId != null
                            && cardPageInfo.Card.OfflineCardId != null
                            && otherMod.Card.OfflineCardId.Value == cardPageInfo.Card.OfflineCardId.Value);

                        if (otherMod != null)
                        {
                            // Deletion takes precedence: the page is closed and a toast is queued.
                            // A merge happens only when every type is Update, so a mix without
                            // Deletion changes nothing.
                            if (otherMod.Types.Any(t => t == CardModificationType.Deletion))
                            {
                                Offline.ModificationResult modRes2;
                                new PageActionClose(this.InitParams).Close(i, true, out modRes2);

                                Result.Items.Add(new ToastResultItem(cardPageInfo, Strings.DELETE_COMPLETED));
                            }
                            else if (otherMod.Types.All(t => t == CardModificationType.Update))
                            {
                                MergeModifiedCard(cardPageInfo, otherMod.Card, false);
                                Result.Items.Add(new ToastResultItem(cardPageInfo, Strings.UPDATE_COMPLETED));
                            }
                        }
                    } 
                }
                else
                {
                    // Any opened page that is not a card page is read as a list page.
                    ListPageInfo listPageInfo = PageInfosManager.GetOpenedList(i);
                    if (listPageInfo.Page.IsOffline)
                    {
                        // Each matching change is applied with precedence Deletion, then Creation,
                        // then Update, and the list is marked modified only when the item manager
                        // reports a change.
                        ListItemsManager listItems = new ListItemsManager(listPageInfo);

                        foreach (var otherMod in modRes.Others.Where(otherMod => IsModifiedCardBelongsToList(otherMod, listPageInfo)))
                        {
                            if (otherMod.Types.Any(t => t == CardModificationType.Deletion))
                            {
                                if (listItems.RemoveItem(otherMod.Card))
                                {
                                    listPageInfo.SetModificationTypeToModified();
                                }
                            }
                            else if (otherMod.Types.Any(t => t == CardModificationType.Creation))
                            {
                                if (listItems.AddItem(otherMod.Card) == ListItemAddResult.Added)
                                {
                                    listPageInfo.SetModificationTypeToModified();
                                }
                            }
                            else if (otherMod.Types.Any(t => t == CardModificationType.Update))
                            {
                                if (listItems.ModifyItem(otherMod.Card))
                                {
                                    listPageInfo.SetModificationTypeToModified();
                                }
                            }
                        }
                    } 
                }
            }
        }

        /// <summary>
        /// A change belongs to a list only if the page names match and both hierarchies are null,
        /// or if the card's hierarchy names this list page and its parent matches the list's
        /// hierarchy on PageName, FieldName and RelationNo. A hierarchy present on only one side
        /// never matches.
        /// </summary>
        private static bool IsModifiedCardBelongsToList(Offline.ModificationResultEntry cardModification, ListPageInfo pageInfo)
        {
            if (cardModification.Card.Page.Name != pageInfo.Page.Name)
            {
                return false;
            }

            if (pageInfo.HierarchyItem == null && cardModification.HierarchyItem == null)
            {
                return true;
            }

            if ((pageInfo.HierarchyItem == null && cardModification.HierarchyItem != null) ||
                (pageInfo.HierarchyItem != null && cardModification.HierarchyItem == null))
            {
                return false;
            }

            return (
                (cardModification.HierarchyItem.ListPageName == pageInfo.Page.Name) &&
                (cardModification.HierarchyItem.ParentHierarchy != null) &&
                (cardModification.HierarchyItem.ParentHierarchy.PageName == pageInfo.HierarchyItem.PageName) &&
                (cardModification.HierarchyItem.ParentHierarchy.FieldName == pageInfo.HierarchyItem.FieldName) &&
                (cardModification.HierarchyItem.ParentHierarchy.RelationNo == pageInfo.HierarchyItem.RelationNo)
            );
        }

        /// <summary>
        /// For an online current card, a key change is applied to every opened online card page of
        /// the same table that still has the old key. A newly created card is added only to a list
        /// directly before the card page. Otherwise every opened list updates the entry it finds
        /// under the old tag name.
        /// </summary>
        public void SpreadCurrentCardUpdate(CardPageInfo currentCardPageInfo, Offline.ModificationResult res, string oldCardPageTagName, bool justCreated, string oldKey)
        {
            if (!currentCardPageInfo.Card.Page.IsOffline)
            {
                foreach (var curPageInfo in PageInfosManager.GetOpenedCards())
                {
                    if (!curPageInfo.Card.Page.IsOffline)
                    {
                        UpdateCardKey(curPageInfo, res.Current.Card.Page.TableNo, oldKey, res.Current.Card.Key);
                    }
                }
            }

            if (justCreated)
            {
                if (PageInfosManager.GetOpened(currentCardPageInfo.Index - 1) is ListPageInfo)
                {
                    var listPageInfo = PageInfosManager.GetOpenedList(currentCardPageInfo.Index - 1);
                    new ListItemsManager(listPageInfo).AddItem(res.Current.Card);
                    listPageInfo.SetModificationTypeToModified();
                }
            }
            else
            {
                foreach (var listPageInfo in PageInfosManager.GetOpenedLists())
                {
                    if (new ListItemsManager(listPageInfo.Page, listPageInfo.ListItems).ModifyItem(res.Current.Card, oldCardPageTagName))
                    {
                        listPageInfo.SetModificationTypeToModified();
                    }
                }
            }
        }

        /// <summary>
        /// The key is replaced only when the table matches, both the page key and oldKey are
        /// non-null, the page still has oldKey, and newKey differs. Example: table 18, old "10000",
        /// new "10010" updates only pages of table 18 that show "10000".
        /// </summary>
        private void UpdateCardKey(CardPageInfo cardPageInfo, int tableNo, string oldKey, string newKey)
        {
            if (cardPageInfo.Card.Page.TableNo != tableNo)
            {
                return;
            }

            if (cardPageInfo.Card.Key == null || oldKey == null)
            {
                return;
            }

            if (cardPageInfo.Card.Key != oldKey)
            {
                return;
            }

            if (cardPageInfo.Card.Key == newKey)
            {
                return;
            }

            cardPageInfo.Card.ReplaceKey(newKey);
            cardPageInfo.SetModificationTypeToModified();
        }

        /// <summary>
        /// Removes the card from every opened list that holds it and marks only those lists as
        /// modified.
        /// </summary>
        public void SpreadCardDeletion(Card.Card card)
        {
            foreach (var listPageInfo in PageInfosManager.GetOpenedLists())
            {
                if (new ListItemsManager(listPageInfo).RemoveItem(card))
                {
                    listPageInfo.SetModificationTypeToModified();
                }
            }
        }

        public void SpreadCardCreation(Card.Card card, ListPageInfo listPageInfo)
        {
            // A card still in its delayed creation phase is not added to the list.
            if (card.IsInDelayedCreationPhase())
            {
                return;
            }

            if (new ListItemsManager(listPageInfo).AddItem(card) == ListItemAddResult.Added)
            {
                listPageInfo.SetModificationTypeToModified();
            }
        }

        /// <summary>
        /// Returns whether the current card page is still opened, since spreading other changes
        /// with no index bound can close card pages.
        /// </summary>
        public bool SpreadCurrentAndOtherCardUpdate(CardPageInfo currentCardPageInfo, Offline.ModificationResult res, 
            string oldCardPageTagName, bool justCreated, string oldKey)
        {
            SpreadCurrentCardUpdate(currentCardPageInfo, res, oldCardPageTagName, justCreated, oldKey);
            SpreadModificationResult(res, null);

            return PageInfosManager.IsOpened(currentCardPageInfo);
        }

        #endregion
        
        #region card page

        /// <summary>
        /// The favorite's name and id are passed only when a favorite item is given. With
        /// isReplaceNeeded the page is added at cardPageIndex; otherwise it is appended. The
        /// default drill-down is then opened through a flow-field action on the same page manager.
        /// </summary>
        protected CardPageInfo AddCardPage(
            int cardPageIndex,
            string tagName,
            CardControllerType type,
            Card.Card card,
            ChangeLogHierarchyItem hierarchyItem, 
            string title,
            AddType addType,
            bool isDefaultDrillDown = false,
            bool isReplaceNeeded = false,
            FlowFieldListOpenType? openType = null,
            ListAndCardControllerBase.FavoriteMenu hasFavoriteMenu = ListAndCardControllerBase.FavoriteMenu.Add,
            FavoriteItem favoritItem = null,
            bool isNavigationPossible = false)
        {
            var cardPageInfo = new CardPageInfo(
                cardPageIndex,  
                tagName,
                type, 
                card, 
                hierarchyItem, 
                favoritItem == null ? null : favoritItem.Name, 
                addType,
                isDefaultDrillDown,
                isReplaceNeeded,
                openType,
                hasFavoriteMenu,
                favoritItem == null ? null : favoritItem.Id,
                isNavigationPossible);
            if (isReplaceNeeded)
            {
                PageInfosManager.Add(cardPageInfo, cardPageIndex);
            }
            else
            {
                PageInfosManager.Add(cardPageInfo);
            }

            new PageActionFlowFieldOpen(this.InitParams).OpenDefaultDrillDown(cardPageInfo, true);
            
            return cardPageInfo;
        }
        
        #endregion

        /// <summary>
        /// On Portal the message goes into Result for the caller to show; on other platforms it is
        /// shown at once.
        /// </summary>
        protected void ShowMessageBox(CardPageInfo cardPageInfo, string title, string text)
        {
            if (MNPlatform.Inst.PlatformType == MNPlatformType.Portal)
            {
                Result.Items.Add(new MessageBoxResultItem(cardPageInfo, title, text));
            }
            else
            {
                _ProgressView.Show(title, text);
            }
        }

        /// <summary>
        /// The lookup is by the card's tag name; index 0 and negative results never count as
        /// opened, and lastPageIndex is an inclusive bound. Example: found at 3 with lastPageIndex
        /// 2 gives false.
        /// </summary>
        protected bool IsCardOpened(Card.Card card, int? lastPageIndex)
        {
            int index = PageInfosManager.GetOpenedIndex(AldeLin.ListAndCard.TagNameHelper.GetCardTagNameByCard(card));

            return index > 0 && (!lastPageIndex.HasValue || index <= lastPageIndex.Value);
        }

        #region online call

        /// <summary>
        /// With no page, the check that skips offline pages never applies.
        /// </summary>
        public void CheckOnlineCall(string rememberId)
        {
            CheckOnlineCall(null, rememberId);
        }

        /// <summary>
        /// Passes the instance flag by ref so that a completed check is remembered for this action,
        /// and raises IsStartedInConnectedOfflineMode only when the check allows the call.
        /// </summary>
        public void CheckOnlineCall(Page page, string rememberId)
        {
            bool isStartedInConnectedOfflineModeLocal;
            CheckOnlineCall(page, rememberId, _ProgressView, ref _IsOnlineCallChecked, out isStartedInConnectedOfflineModeLocal, null);
            if (isStartedInConnectedOfflineModeLocal)
            {
                IsStartedInConnectedOfflineMode = true;
            }
        }

        /// <summary>
        /// Passes a fresh false flag as the checked flag, so every call runs the full check;
        /// returns whether the online call was allowed.
        /// </summary>
        public static bool CheckOnlineCall(Page page, string rememberId, IProgressView progressView, object owner)
        {
            bool isStartedInConnectedOfflineModeLocal = false;
            return CheckOnlineCall(page, rememberId, progressView, ref isStartedInConnectedOfflineModeLocal, owner);
        }

        public static bool CheckOnlineCall(Page page, string rememberId, IProgressView progressView, ref bool isOnlineCallChecked, object owner)
        {
            bool isStartedInConnectedOfflineModeLocal;
            CheckOnlineCall(page, rememberId, progressView, ref isOnlineCallChecked, out isStartedInConnectedOfflineModeLocal, owner);
            return isStartedInConnectedOfflineModeLocal;
        }

        /// <summary>
        /// Returns quietly when already checked, when not in auto online/offline mode, when
        /// synchronized and connected, or when the page is offline. Otherwise it shows a warning
        /// and throws OnlineCallCanceledException if online calls are disabled in strict mode or
        /// there is no connection.
        /// </summary>
        private static void CheckOnlineCall(Page page, string rememberId, IProgressView progressView, ref bool isOnlineCallChecked,
            out bool isStartedInConnectedOfflineMode, object owner)
        {
            isStartedInConnectedOfflineMode = false;

            if (isOnlineCallChecked) return;

            if (!ConnectionStateManager.Inst.IsAutoOnlineOfflineMode) return;

            if (ConnectionStateManager.Inst.OfflineChangeStatus == OfflineChangeLogStatus.Synchronized &&
                ConnectionStateManager.Inst.IsConnected)
            {
                return;
            }

            if (page != null && page.IsOffline) return;

            if (ConnectionStateManager.Inst.IsOnlineCallDisabledInStrictMode)
            {
                progressView.ShowWarning(Strings.CONNECTED_OFFLINE_ONLINE_CALL_CANCELED, owner);
                throw new OnlineCallCanceledException();
            }

            if (!ConnectionStateManager.Inst.IsConnected)
            {
                progressView.ShowWarning(Strings.CONNECTED_OFFLINE_ONLINE_CALL_CANCELED, owner);
                throw new OnlineCallCanceledException();
            }

            // The flag is set before the stored answer is read, so a later call with the same flag
            // returns early even when this call throws below.
            isOnlineCallChecked = true;

            // A remembered answer under rememberId skips the dialog: YES allows the call, NO warns
            // and cancels.
            AnswerStored isOnlineCallStored = DontAskOrRememberHelper.LoadSetting(rememberId);
            if (isOnlineCallStored == AnswerStored.YES)
            {
                isStartedInConnectedOfflineMode = true;
                return;
            }

            if (isOnlineCallStored == AnswerStored.NO)
            {
                progressView.ShowWarning(Strings.CONNECTED_OFFLINE_ONLINE_CALL_CANCELED, owner);
                throw new OnlineCallCanceledException();
            }

            bool isStartedInConnectedOfflineModeLocal = false;
            // The callback records a yes and saves the answer only when the remember box is
            // checked; a false return from the dialog cancels without the warning shown in the
            // other cases.
            if (!progressView.ShowQuestionWithCheckbox(Strings.WARNING_TITLE, Strings.CONNECTED_OFFLINE_ASK_ONLINE_CALL, Strings.QUESTION_DIALOG_REMEMBER,
                (yes, isChecked) =>
                {
                    if (yes)
                    {
                        isStartedInConnectedOfflineModeLocal = true;
                    }
                    if (isChecked)
                    {
                        DontAskOrRememberHelper.SaveSetting(rememberId, yes);
                    }
                }, owner))
            {
                throw new OnlineCallCanceledException();
            }

            // The captured local holds the dialog's answer and is copied to the out parameter only
            // after the dialog call has returned without cancelling.
            isStartedInConnectedOfflineMode = isStartedInConnectedOfflineModeLocal;
        }
        
        #endregion
    }
}
