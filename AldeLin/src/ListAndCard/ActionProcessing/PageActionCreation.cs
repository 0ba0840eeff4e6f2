/*
 * Creates a new card and opens it in the page stack, either from an opened list or directly after
 * logon. Pages from the target index on are closed first, then the parent context is collected:
 * the list's related card page, the parent cards, the hierarchy item and the creation filters, or
 * an own-field filter after logon. CardCreator builds the card, the card page is added, and a
 * creation from a list is spread to that list. CreationCanceledException reports a canceled
 * creation after the page has already been added.
 */
using System.Collections.Generic;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.ViewModelController;
using AldeLin.Card;
using AldeLin.Card.FieldValues;
using AldeLin.Favorite;
using AldeLin.Offline;
using AldeLin.Resources.Strings;
using System;
using AldeLin.Database;
using AldeLin.Utils;
using AldeLin.WebService.Exceptions;

namespace AldeLin.ListAndCard.ActionProcessing
{
    internal class PageActionCreation : PageActionBase
    {
        public PageActionCreation(PageActionParams actionParams)
            : base(actionParams)
        {
        }

        public PageActionCreation(IList<PageControllerBase> controllers, IProgressView progressView) : base(controllers, progressView)
        {
        }

        /// <summary>
        /// The card opens one index past the list, or at index 1 without a list. Example: a list at
        /// index 2 puts the card at index 3. If pages from that index on cannot be closed, the
        /// method returns without creating anything.
        /// </summary>
        public void Create(int? listPageIndex, Page page, bool initial)
        {
            _ProgressView.ProgressMessage = Strings.PLEASE_WAIT;

            CheckOnlineCall(page, DontAskOrRememberHelper.MakeSettingsId(DontAskOrRememberHelper.Id.OnlineCallCreateCard, page));

            var newPageIndex = listPageIndex.HasValue ? listPageIndex.Value + 1 : 1;
            if (!new PageActionClose(InitParams).Close(newPageIndex, false))
            {
                return;
            }

            ModificationResult modRes;

            Page cardPage = null;
            Page listPage = null;
            IList<Card.Card> parentCards = null;
            ChangeLogHierarchyItem changeLogHierarchyItem = null;
            ListPageInfo parentListPageInfo = null;
            IList<FilterCriteria> filters;
            if (listPageIndex.HasValue)
            {
                // from list
                parentListPageInfo = PageInfosManager.GetOpenedList(listPageIndex.Value);
                cardPage = parentListPageInfo.Page.RelatedPage;
                listPage = parentListPageInfo.Page;
                parentCards = GetParentCards(parentListPageInfo.Index, parentListPageInfo.HierarchyItem);
                changeLogHierarchyItem = CreateCardHierarchyItem(parentListPageInfo.Page, parentListPageInfo.HierarchyItem);
                filters = parentListPageInfo.CreationFilters;
            }
            else
            {
                // after logon
                cardPage = page;
                // After logon there is at most one filter, added only when both the own field and
                // its value are found.
                filters = new List<FilterCriteria>();
                Field ownField;
                IFieldValue ownValue;
                OwnFilterHelper.GetOwnFieldAndValue(page, out ownField, out ownValue);
                if (ownField != null && ownValue != null)
                {
                    filters.Add(new FilterCriteria(ownField, ownValue));
                }
            }

            bool isCanceled;
            try
            {
                // A key conflict becomes a localized "already exists" message.
                // CardNotFoundException is rethrown as a plain exception with the same message.
                modRes = new CardCreator().Create(cardPage, listPage, parentCards, filters, changeLogHierarchyItem, _ProgressView, out isCanceled);
            }
            catch (CardKeyConstraintException ex)
            {
                Trace.LogError(ex);
                throw new Exception(Strings.ERROR_ITEM_ALREADY_EXISTS_IN_CLIENT_DB);
            }
            catch (CardNotFoundException ex)
            {
                Trace.LogError(ex);
                throw new Exception(ex.Message);
            }

            // The page is added before the cancel check, so a canceled creation still leaves the
            // card opened at newPageIndex when the exception is thrown. The last argument is true
            // only when creating from a list.
            var cardPageInfo = AddCardPage(newPageIndex,
                                           TagNameHelper.GetCardTagNameByCard(modRes.Current.Card),
                                           CardControllerType.Normal,
                                           modRes.Current.Card,
                                           changeLogHierarchyItem,
                                           null,
                                           AddType.AddedNew,
                                           false,
                                           false,
                                           null,
                                           ListAndCardControllerBase.FavoriteMenu.Add,
                                           null,
                                           listPageIndex != null);

            if (isCanceled)
            {
                throw new CreationCanceledException();
            }

            if (listPageIndex.HasValue)
            {
                // The creation and its modification result are spread only when a list is the
                // parent; the result is spread starting from the list's index.
                SpreadCardCreation(modRes.Current.Card, parentListPageInfo);
                SpreadModificationResult(modRes, listPageIndex.Value);

                if (initial)
                {
                    new PageActionFieldControl(InitParams).Execute();
                }
            }

            new PageActionFlowFieldOpen(InitParams).OpenDefaultDrillDown(cardPageInfo, false);

            // Runs after the default drill-down opens, for list and logon creations alike.
            if (initial)
            {
                new PageActionFieldControl(InitParams).Execute();
            }
        }        
    }

    /// <summary>
    /// Carries no message; Create throws it when CardCreator reports that creation was canceled.
    /// </summary>
    public class CreationCanceledException : Exception
    {
        public CreationCanceledException()
            : base()
        {
        }
    }
}
