/*
 * Deletes the card shown on an opened page and updates the page stack. DeleteCard confirms the
 * online call, closes the pages above the card and runs CardDeleter. On success it closes the card
 * page, shows a toast, and HandleDeletedCard closes the page info and spreads the deletion and the
 * result to the previous page. A card modified elsewhere is refreshed with a message. A not-found
 * error for this card is treated as an existing deletion.
 */
using System.Collections.Generic;
using AldeLin.ViewModelController;
using AldeLin.Card;
using AldeLin.Database;
using AldeLin.Offline;
using AldeLin.Resources.Strings;
using System;
using AldeLin.Utils;
using AldeLin.WebService.Exceptions;

namespace AldeLin.ListAndCard.ActionProcessing
{
    internal class PageActionDeletion : PageActionBase
    {
        public PageActionDeletion(PageActionParams actionParams)
            : base(actionParams)
        {
        }

        public PageActionDeletion(IList<PageControllerBase> controllers, IProgressView progressView) : base(controllers, progressView)
        {
        }

        /// <summary>
        /// Returns whether the page just below the deleted card is still open after the result is
        /// spread. Example: deleting the card at index 3 checks page 2.
        /// </summary>
        public bool HandleDeletedCard(CardPageInfo cardPageInfo, ModificationResult modRes)
        {
            PageInfosManager.Close(cardPageInfo.Index);
            SpreadCardDeletion(cardPageInfo.Card);

            // The previous page is taken before spreading, because spreading can close it, and the
            // return value reports whether it survived.
            var prevPageInfoForFieldControlUpdate = PageInfosManager.GetOpened(cardPageInfo.Index - 1);

            SpreadModificationResult(modRes, cardPageInfo.Index - 1);

            return PageInfosManager.IsOpened(prevPageInfoForFieldControlUpdate);
        }

        public void DeleteCard(int cardPageIndex, bool initial)
        {
            var cardPageInfo = PageInfosManager.GetOpenedCard(cardPageIndex);

            CheckOnlineCall(cardPageInfo.Card.Page, DontAskOrRememberHelper.MakeSettingsId(DontAskOrRememberHelper.Id.OnlineCallDeleteCard, cardPageInfo.Card.Page));

            // Pages above the card must close first; if they refuse, nothing is deleted.
            if (!new PageActionClose(InitParams).Close(cardPageIndex + 1, false))
            {
                return;
            }

            ModificationResult modRes = null;
            try
            {
                modRes = new CardDeleter().Delete(cardPageInfo.Card,
                                                  GetParentCards(cardPageIndex, cardPageInfo.HierarchyItem),
                                                  cardPageInfo.HierarchyItem,
                                                  _ProgressView);
            }
            catch (CardModifiedException ex)
            {
                Trace.LogError(ex);

                ShowMessageBox(cardPageInfo, Strings.ERROR_TITLE, ex.Message + " " + Strings.CARD_WILL_BE_REFRESHED);
                new PageActionRefresh(InitParams).RefreshCard(cardPageIndex, true);
                return;
            }
            catch (CardNotFoundException ex)
            {
                Trace.LogError(ex);

                // A not-found error for another record is rethrown unchanged.
                if (ex.DoesBelongToCard(cardPageInfo.Card))
                {
                    ShowMessageBox(cardPageInfo, Strings.ERROR_TITLE, ex.Message + " " + Strings.CARD_WILL_BE_REFRESHED);
                    HandleDeletedCard(cardPageInfo, modRes);
                    return;
                }

                throw;
            }

            // The card page is closed only after CardDeleter succeeds.
            new PageActionClose(InitParams).Close(cardPageIndex, true);
            Result.Items.Add(new ToastResultItem(cardPageInfo, Strings.DELETE_COMPLETED));

            HandleDeletedCard(cardPageInfo, modRes);

            if (initial)
            {
                new PageActionFieldControl(InitParams).Execute();
            }
        }
    }
}
