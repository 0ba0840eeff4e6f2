/*
 * Closes opened pages from the top of the open-page stack down to a requested index, running each
 * card page's on-close logic before that page is closed. IsOnCloseFunctionCallNeeded decides which
 * calls a page needs, and ExecuteOnCloseFunction runs them. CloseOrExecuteOnClose and
 * CloseCurrentAndNext call each other once per page, moving downward and passing the
 * ModificationResult along by reference. CloseFast skips all on-close logic and succeeds only when
 * no page at or above the index needs it.
 */
using AldeLin.Database;
using AldeLin.Offline;
using AldeLin.Resources.Strings;
using AldeLin.Utils;
using AldeLin.ViewModelController;
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Card;

namespace AldeLin.ListAndCard.ActionProcessing
{
    internal class PageActionClose : PageActionBase
    {
        private class CloseParams
        {
            public int Index { get; private set; }
            public bool ByDelete { get; private set; }

            public CloseParams(int index, bool byDelete)
            {
                Index = index;
                ByDelete = byDelete;
            }
        }

        private enum CloseCallType
        {
            CallOnline = 0,
            CreateOnlineCallChangeLog = 1,
            CallJavaScript = 2
        }

        public PageActionClose(PageActionParams actionParams)
            : base(actionParams)
        {
        }

        public PageActionClose(IList<PageControllerBase> controllers, IProgressView progressView)
            : base(controllers, progressView)
        {
        }

        public bool CloseFast(int index)
        {
            bool canCloseFast = true;
            // The scan uses byDelete false for every page. A page whose only needed calls would be
            // suppressed by deletion still blocks the fast path.
            for (int i = index; i < PageInfosManager.GetOpenedCount(); i++)
            {
                if (IsOnCloseFunctionCallNeeded(PageInfosManager.GetOpened(i), false).Count > 0)
                {
                    canCloseFast = false;
                    break;
                }
            }

            if (canCloseFast)
            {
                Trace.LogInfo("PageActionClose::CloseFast: close pages");
                // This one call closes every page from index upward.
                PageInfosManager.Close(index);
                return true;
            }

            return false;
        }

        public bool Close(int index, bool byDelete)
        {
            ModificationResult modRes;
            return Close(index, byDelete, out modRes);
        }

        public bool Close(int index, bool byDelete, out ModificationResult modRes)
        {
            modRes = null;
            // An index past the last opened page, such as index 4 with 4 pages open, means there
            // is nothing to close, and this counts as success.
            if (!((PageInfosManager.GetOpenedCount() - 1) >= index))
            {
                return true;
            }

            var parameters = new CloseParams(index, byDelete);
            // The walk starts at the topmost page. With 4 pages open and index 1, pages 3, 2 and 1
            // are closed in that order.
            return CloseOrExecuteOnClose(PageInfosManager.GetOpenedCount() - 1, ref modRes, parameters);
        }

        /// <summary>
        /// Returns false only when an on-close failure is not accepted. Pages above currentIndex
        /// are already closed by then, and the rest stay open.
        /// </summary>
        private bool CloseOrExecuteOnClose(int currentIndex, ref ModificationResult modRes, CloseParams parameters)
        {
            Trace.LogInfo("PageActionClose::CloseOrExecuteOnClose: called "
                          + parameters.Index);

            var pageInfo = PageInfosManager.GetOpened(currentIndex);

            // The deletion flag applies only to the page the caller asked to close, not to the
            // pages stacked above it.
            if (IsOnCloseFunctionCallNeeded(pageInfo, parameters.ByDelete && currentIndex == parameters.Index).Count == 0)
            {
                return CloseCurrentAndNext(currentIndex, ref modRes, parameters);
            }

            // The cast holds because IsOnCloseFunctionCallNeeded returns an empty list for any
            // page that is not a CardPageInfo.
            var cardPageInfo = (CardPageInfo)pageInfo;

            try
            {
                modRes = ExecuteOnCloseFunction(currentIndex, modRes, parameters);
                // The flag makes IsOnCloseFunctionCallNeeded return nothing for this page later,
                // so a retried close does not run its logic twice.
                cardPageInfo.IsOnCloseFunctionCalled = true;
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
                bool close = false;
                // On the portal the error is not asked about. It is collected into one message box
                // for all on-close errors, and the page is closed anyway.
                if (MNPlatform.Inst.PlatformType == MNPlatformType.Portal)
                {
                    var mb = Result.MessagesBoxes.FirstOrDefault(mb_ => { return mb_.FromOnClose; });
                    if (mb == null)
                    {
                        Result.Items.Add(new MessageBoxResultItem(cardPageInfo, Strings.ERROR_TITLE, ex.Message, true));
                    }
                    else
                    {
                        mb.appendText(cardPageInfo, ex.Message);
                    }

                    close = true;
                }
                else if (_ProgressView.ShowQuestionWithCheckbox(Strings.ERROR_TITLE,
                        String.Format(Strings.ERROR_ON_CLOSE_FUNCTION,
                        cardPageInfo.Title == null ? cardPageInfo.Card.GetTitle() : cardPageInfo.Title, ex.Message),
                        null, null))
                {
                    close = true;
                }

                // If ExecuteOnCloseFunction threw, modRes still holds the value from before this
                // page.
                if (close)
                {
                    cardPageInfo.IsOnCloseFunctionCalled = true;
                    return CloseCurrentAndNext(currentIndex, ref modRes, parameters);
                }
                else
                {
                    // The user declined, so this page and everything below it remain open.
                    return false;
                }
            }

            return CloseCurrentAndNext(currentIndex, ref modRes, parameters);
        }

        private bool CloseCurrentAndNext(int currentIndex, ref ModificationResult modRes, CloseParams parameters)
        {
            PageInfosManager.Close(currentIndex);

            // The recursion depth equals the number of pages closed, one frame pair per page.
            if (parameters.Index < currentIndex)
            {
                return CloseOrExecuteOnClose(currentIndex - 1, ref modRes, parameters);
            }
            else
            {
                // Reached once, after the requested page itself is closed.
                GC.Collect();
                return true;
            }
        }

        /// <summary>
        /// The result is returned rather than assigned through ref, so the caller must store it.
        /// Calls run in list order, so any online or change-log call runs before the script.
        /// </summary>
        private ModificationResult ExecuteOnCloseFunction(int currentIndex, ModificationResult modRes, CloseParams parameters)
        {
            var cardPageInfo = PageInfosManager.GetOpenedCard(currentIndex);
            _ProgressView.ProgressMessage = Strings.PLEASE_WAIT;
            var callTypes = IsOnCloseFunctionCallNeeded(cardPageInfo, parameters.ByDelete && currentIndex == parameters.Index);
            foreach (var ct in callTypes)
            {
                if (ct == CloseCallType.CallJavaScript)
                {
                    var modRes2 = new OfflineLogicExecutor(_ProgressView).HandleOnClose(cardPageInfo.Card, GetParentCards(cardPageInfo.Index, cardPageInfo.HierarchyItem), cardPageInfo.HierarchyItem);
                    // The merge happens only when both an earlier result and a new script result
                    // exist.
                    if (modRes != null && modRes2 != null)
                    {
                        List<ModificationResultEntry> modEntries = new List<ModificationResultEntry>();
                        if (modRes2.Current != null)
                        {
                            modEntries.Add(modRes2.Current);
                        }
                        modEntries.AddRange(modRes2.Others);
                        foreach (var newModEntry in modEntries)
                        {
                            // Entries match when they have the same page name and their offline
                            // card ids are equal, either both null or both holding the same value.
                            var entry = modRes.Others.FirstOrDefault(entry_ => entry_.Card.Page.Name == newModEntry.Card.Page.Name &&
                                ((entry_.Card.OfflineCardId == null && newModEntry.Card.OfflineCardId == null) ||
                                (entry_.Card.OfflineCardId != null && newModEntry.Card.OfflineCardId != null && entry_.Card.OfflineCardId.Value == newModEntry.Card.OfflineCardId.Value)));

                            // Unmatched entries are appended, including the new Current, which
                            // becomes one of the Others.
                            if (entry == null)
                            {
                                modRes.Others.Add(newModEntry);
                            }
                            else
                            {
                                // On a match the newer card replaces the older one, and the new
                                // types are added to the existing entry's Types.
                                entry.Card = newModEntry.Card;
                                foreach (var t in newModEntry.Types)
                                {
                                    entry.Types.Add(t);
                                }
                            }
                        }


                        // After a merge the accumulated result is kept. Otherwise whichever result
                        // is non-null wins, and a null script result keeps an earlier one.
                        modRes2 = modRes;
                    }
                    modRes = modRes2 ?? modRes;
                }
                else if (ct == CloseCallType.CreateOnlineCallChangeLog)
                {
                    // Used for offline pages that are not in connected mode. The online function
                    // is handed to the offline executor instead of being called directly.
                    new OfflineLogicExecutor(_ProgressView).CallOnCloseFunction(cardPageInfo.Card, GetParentCards(cardPageInfo.Index, cardPageInfo.HierarchyItem), cardPageInfo.HierarchyItem);
                }
                else if (ct == CloseCallType.CallOnline)
                {
                    // CheckOnlineCall runs before the server function, keyed by a settings id
                    // built for closing a card on this page.
                    CheckOnlineCall(DontAskOrRememberHelper.MakeSettingsId(DontAskOrRememberHelper.Id.OnlineCallCloseCard, cardPageInfo.Page));

                    new FunctionExecuter().Execute(cardPageInfo.Page.Name,
                        cardPageInfo.Page.OnCloseFunctionName, cardPageInfo.Card.Key);
                }
            }
            return modRes;
        }

        /// <summary>
        /// The list's order sets the execution order: an online call or change log comes first, and
        /// the script comes last.
        /// </summary>
        private IList<CloseCallType> IsOnCloseFunctionCallNeeded(PageInfo pageInfo, bool byDelete)
        {
            var retVal = new List<CloseCallType>();

            var cardPageInfo = pageInfo as CardPageInfo;

            if (cardPageInfo == null)
            {
                return retVal;
            }

            // Pages that were just added, or that are sync-failed, never get on-close calls.
            if (cardPageInfo.ModificationType == PageModificationType.Added || cardPageInfo.Type == CardControllerType.SyncFailed || cardPageInfo.Type == CardControllerType.SyncFailedParent)
            {
                return retVal;
            }

            // Deletion, an earlier successful or accepted call, or a card still in delayed
            // creation all skip every call.
            if (byDelete || cardPageInfo.IsOnCloseFunctionCalled || cardPageInfo.Card.IsInDelayedCreationPhase())
            {
                return retVal;
            }

            bool canCallOnline = cardPageInfo.Page.OnCloseFunctionName != null;
            bool canCallJs = cardPageInfo.Page.JSOnCloseDefined && MNPlatform.Inst.PlatformBehavior.IsJSSupported;

            if (canCallOnline)
            {
                // Example: an offline page with both functions defined, outside connected offline
                // mode, gets CreateOnlineCallChangeLog followed by CallJavaScript.
                if(!cardPageInfo.Page.IsOffline || IsStartedInConnectedOfflineMode)
                {
                    retVal.Add(CloseCallType.CallOnline);
                }
                else if (cardPageInfo.Page.IsOffline)
                {
                    retVal.Add(CloseCallType.CreateOnlineCallChangeLog);
                }
            }

            if (canCallJs)
            {
                // An online page outside connected offline mode gets no script call, even when a
                // script is defined.
                if(cardPageInfo.Page.IsOffline || IsStartedInConnectedOfflineMode)
                {
                    retVal.Add(CloseCallType.CallJavaScript);
                }
            }

            return retVal;
        }
    }
}
