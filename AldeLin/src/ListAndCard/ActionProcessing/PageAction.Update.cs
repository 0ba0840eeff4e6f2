/*
 * Runs a card update and turns its outcome into result items for the caller. Update checks whether
 * the online call may proceed, runs CardUpdater with the card's parent cards and hierarchy item,
 * and passes the ModificationResult to ProcessUpdate. ProcessUpdate handles deletion, merging,
 * spreading to other pages and confirmation. Any exception from either step lands in Update's
 * catch block, which clears in-progress flags, adds a failure sound and swaps known exceptions for
 * localized messages before rethrowing. ProcessUpdate calls Update again when the card still has
 * to be updated after merging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Card;
using AldeLin.Database;
using AldeLin.Model.Configuration;
using AldeLin.Offline;
using AldeLin.ViewModelController;
using AldeLin.WebService.Exceptions;
using AldeLin.Card.FieldValues;
using AldeLin.Utils;
using AldeLin.Resources.Strings;

namespace AldeLin.ListAndCard.ActionProcessing
{
    /// <summary>
  /// Contains methods to start update of cards.
  /// </summary>
    internal class PageActionUpdate : PageActionUpdateBase
    {
        /// <summary>
    /// Initializates a new instance of the <see cref="PageActionUpdate"/> class.
    /// </summary>
    /// <param name="actionParams">The PageActionParams object containing the parameters used for updating the specified card.</param>
        public PageActionUpdate(PageActionParams actionParams)
            : base(actionParams)
        { }

        /// <summary>
    /// Initializates a new instance of the <see cref="PageActionUpdate"/> class.
    /// </summary>
    /// <param name="controllers">The list of controllers to scan through.</param>
        public PageActionUpdate(IList<PageControllerBase> controllers, IProgressView progressView)
            : base(controllers, progressView)
        { }
        /// <summary>
        /// Updates the card.
        /// </summary>
        /// <param name="cardPageIndex">The index of the card to update.</param>
        /// <param name="editedByBarcodeScan">Determines whether the managed card was edited by barcode scan or not.</param>
        /// <param name="initial">
        ///   <c>true</c> if invoked from an original action,
        ///   otherwise <c>false</c> (i.e., if invoked from finishing an update).
        /// </param>
        public bool Update(int cardPageIndex, bool editedByBarcodeScan, bool initial)
        {
            // The page at cardPageIndex must be a CardPageInfo, since GetOpenedCard casts it.
            var cardPageInfo = PageInfosManager.GetOpenedCard(cardPageIndex);

            try
            {
                CheckOnlineCall(cardPageInfo.Card.Page, DontAskOrRememberHelper.MakeSettingsId(DontAskOrRememberHelper.Id.OnlineCallUpdateCard, cardPageInfo.Card.Page));
            }
            catch (OnlineCallCanceledException)
            {
                // A cancelled online call would leave items flagged as updating, so the flags are
                // cleared before the cancellation propagates with its original stack.
                ResetIsUpdateInProgress(cardPageInfo);
                throw;
            }
            ModificationResult result;

            try
            {
                result = new CardUpdater().Update(cardPageInfo.Card,
                    GetParentCards(cardPageIndex, cardPageInfo.HierarchyItem), 
                    cardPageInfo.HierarchyItem,
                    _ProgressView);
                // Returning from inside the try means exceptions from ProcessUpdate, including
                // those from a nested Update call, also pass through the catch below.
                return ProcessUpdate(cardPageInfo, result, editedByBarcodeScan, initial);

            }
            catch (Exception ex)
            {
                Trace.LogError(ex);

                Exception exception = ex;

                // The card is reloaded with its own key filters. If that succeeds, the original
                // exception's inner exception, or the original itself, is carried on. If the
                // reload fails, its error replaces the original.
                if (ex is CardNotFoundException)
                {
                    try
                    {
                        new CardDownloader().LoadOrDownload(
                            new CardDownloadParam(cardPageInfo.Card.Page)
                            {
                                ProgressView = _ProgressView,
                                ListPage = cardPageInfo.Card.ListPage,
                                Filters = cardPageInfo.Card.GetFilters(),
                                DownloadCacheableImages = false,
                                IsConnectedOffline = IsStartedInConnectedOfflineMode
                            });

                        exception = ex.InnerException ?? ex;
                    }
                    catch (Exception e)
                    {
                        exception = e;
                        Trace.LogError(e);
                    }
                }

                // Tests the caught exception, not the possibly replaced one, and swaps a
                // FormatException for a localized format message.
                if (ex is FormatException)
                {
                    exception = new Exception(Strings.FORMAT_ERROR);
                }

                ResetIsUpdateInProgress(cardPageInfo);

                this.Result.Items.Add(
                    new SoundNotificationResultItem(cardPageInfo, false));

                // If the card to update has been deleted by someone else
                if (exception is CardNotFoundException)
                {
                    var cardNotFoundException = (CardNotFoundException)exception;
                    // Only when the missing card is this card is the page closed and the deletion
                    // spread, with no ModificationResult, before the message is replaced.
                    if (cardNotFoundException.DoesBelongToCard(cardPageInfo.Card))
                    {
                        this.HandleDeletion(cardPageInfo, null);
                        exception = new Exception(Strings.ERROR_CARD_HAS_DELETED_BY_OTHER_USER);
                    }
                }

                // If the card to update has been modified by someone else
                if (exception is CardModifiedException)
                {
                    // The user is told, the card is refreshed and the exception is marked Handled.
                    // It is still thrown at the end.
                    ShowMessageBox(cardPageInfo, Strings.ERROR_TITLE, Strings.ERROR_CARD_HAS_MODIFIED_BY_OTHER_USER + "\n" + Strings.CARD_WILL_BE_REFRESHED);
                    new PageActionRefresh(InitParams).RefreshCard(cardPageInfo.Index, false);
                    ((CardModifiedException)exception).Handled = true;
                }

                if (exception is CardKeyConstraintException)
                {
                    exception = new Exception(Strings.ERROR_ITEM_ALREADY_EXISTS_IN_CLIENT_DB);
                }

                // Rethrows the final exception, whose stack trace now starts here.
                throw exception;
            }
        }

        /// <summary>
        /// Clears IsUpdateInProgress on every item that had it set, and marks the page modified for
        /// each such item. When no item was flagged, the page's modification type is left
        /// unchanged.
        /// </summary>
        private static void ResetIsUpdateInProgress(CardPageInfo cardPageInfo)
        {
            foreach (CardItem item in cardPageInfo.Card.Items)
            {
                if (item.IsUpdateInProgress)
                {
                    item.IsUpdateInProgress = false;

                    cardPageInfo.SetModificationTypeToModified();
                }
            }
        }

        protected bool ProcessUpdate(CardPageInfo cardPageInfo, ModificationResult modRes, bool editedByBarcodeScan, bool initial)
        {
            // An empty set of modification types means the updater changed nothing, so the method
            // returns false without touching the page.
            if (modRes.Current.Types.Count() == 0)
            {
                return false;
            }

            if (modRes.IsCurrentDeleted) // Current line was posted at that moment
            {
                // Closes this page and every later page, then queues the deletion toast and a
                // success sound. Field control runs only for an initial call.
                HandleDeletion(cardPageInfo, modRes);
                Result.Items.Add(new ToastResultItem(cardPageInfo, Resources.Strings.Strings.DELETE_COMPLETED));
                Result.Items.Add(new SoundNotificationResultItem(cardPageInfo, true));

                if (initial)
                {
                    new PageActionFieldControl(InitParams).Execute();
                }

                return true;
            }

            // Read before the merge because MergeModifiedCard can end the delayed creation phase.
            // The value passed to SpreadCurrentAndOtherCardUpdate is true only when the card was
            // in that phase before merging and has left it afterwards. Before true and after false
            // gives true; any other pair gives false.
            bool delayedCreation = cardPageInfo.Card.IsInDelayedCreationPhase();

            string conflictingMessage;
            string modificationMessage;

            try
            {
                MergeModifiedCard(cardPageInfo, modRes.Current.Card, editedByBarcodeScan, out conflictingMessage, out modificationMessage);

                if (cardPageInfo.Type == CardControllerType.Normal)
                {
                    // A card whose key is now filled gets the Add favorite option, but only if it
                    // had no favorite menu.
                    if (cardPageInfo.Card.KeyFilled && cardPageInfo.HasFavoriteMenu == ListAndCardControllerBase.FavoriteMenu.No)
                    {
                        cardPageInfo.HasFavoriteMenu = ListAndCardControllerBase.FavoriteMenu.Add;
                    }

                    // When spreading returns false, the update stops here with false after the
                    // optional field control.
                    if (!SpreadCurrentAndOtherCardUpdate(cardPageInfo, modRes, conflictingMessage, cardPageInfo.Card.IsInDelayedCreationPhase() ? false : delayedCreation, modificationMessage))
                    {
                        if (initial)
                        {
                            new PageActionFieldControl(InitParams).Execute();
                        }

                        return false;
                    }
                }

                // False from PrepareCardForUpdating ends the update successfully. True falls
                // through to the recursive Update after the try block.
                if (!cardPageInfo.Card.PrepareCardForUpdating())
                {
                    if (initial)
                    {
                        new PageActionFieldControl(InitParams).Execute();
                    }

                    // The completion toast is added only while the page is still open and no field
                    // control message box or edit field is pending.
                    if (PageInfosManager.IsOpened(cardPageInfo)
                        && Result.FCMessageBoxes.Count() == 0
                        && Result.FCEditFields.Count() == 0)
                    {
                        Result.Items.Add(new ToastResultItem(cardPageInfo, Resources.Strings.Strings.UPDATE_COMPLETED));
                    }

                    Result.Items.Add(new SoundNotificationResultItem(cardPageInfo, true));

                    return true;
                }
            }
            catch (Exception)
            {
                // at the moment cannot update card, because of concurrently changing
                Result.Items.Add(new SoundNotificationResultItem(cardPageInfo, false));
                // When called from Update, the failure sound is queued and the exception is
                // rethrown unchanged into Update's catch block.
                throw;
            }

            // we cannot update card, because there were some filters which were changed and the card did not meet the filter criteria anymore
            return Update(cardPageInfo.Index, editedByBarcodeScan, initial); // update still had to be done
        }

        /// <summary>
        /// Close removes the page at cardPageInfo.Index and every later page. The modification
        /// result, which is null on Update's error path, is then spread starting at the page just
        /// before it.
        /// </summary>
        private void HandleDeletion(CardPageInfo cardPageInfo, ModificationResult modRes)
        {
            PageInfosManager.Close(cardPageInfo.Index);
            SpreadCardDeletion(cardPageInfo.Card);
            SpreadModificationResult(modRes, cardPageInfo.Index - 1);
        }
    }
}
