/*
 * Refuses a new page action while another is marked as running. The marker is _CurrentPageAction,
 * and CheckOtherActionRunning tests it. Each public entry point builds the matching PageActionBase
 * subclass and hands it to ExecutePageAction, which runs the work on a background worker or a
 * plain thread and then reports to the result listener. When the action starts in
 * connected-offline mode, the work runs inside a database transaction. Pending change log items
 * are then synchronized at once, and open pages and drill-downs are refreshed from the outcome.
 * Before each action run this way, open offline cards are reloaded from the database and dependent
 * lists are checked against their predefined filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using AldeLin.Model.Configuration;
using AldeLin.Utils;
using AldeLin.Card;
using AldeLin.State;
using AldeLin.Resources.Strings;
using AldeLin.Database;
using AldeLin.List;
using AldeLin.ViewModelController;
using AldeLin.Favorite;
using AldeLin.Model;
using AldeLin.List.Filter;
using AldeLin.WebService.Caller;
using AldeLin.WebService.Exceptions;
using AldeLin.Synchronization;

namespace AldeLin.ListAndCard.ActionProcessing
{
    /// <summary>
    /// One instance serves one controller list, result listener and progress view, and holds at
    /// most one current action.
    /// </summary>
    public class PageActionStarter
    {
        /// <summary>
        /// Receives each finished action's exception, page infos and result; Destroy sets it to
        /// null.
        /// </summary>
        private IPageActionResultListener _ResultListener;
        private IProgressView _ProgressView;
        /// <summary>
        /// Passed unchanged to each page action constructor; this class does not read it otherwise.
        /// </summary>
        private IList<PageControllerBase> _Controllers;

        /// <summary>
        /// Busy marker. It is set when an action is handed to ExecutePageAction, or set directly in
        /// CloseFast and DownloadBlob. CallResultListener clears it, and so does a setup failure.
        /// While it is non-null, public entry points show a warning and do nothing.
        /// </summary>
        PageActionBase _CurrentPageAction;

        public PageActionStarter(IList<PageControllerBase> controllers, IPageActionResultListener resultListener, IProgressView progressView)
        {
            _ResultListener = resultListener;
            _ProgressView = progressView;
            _Controllers = controllers;
        }

        /// <summary>
        /// Opens the card behind a list item. Like most entry points below, it returns silently
        /// after the warning from CheckOtherActionRunning when another action is still running.
        /// </summary>
        public void OpenListItem(int listPageIndex, ListItem listItem, Page cardPage, Page listPage, ChangeLogHierarchyItem listHierarchyItem, ChangeLogHierarchyItem cardHierarchyItem)
        {
            if (CheckOtherActionRunning())
            {
                return;
            }

            var pageAction = new PageActionOpen(_Controllers, _ProgressView);
            ExecutePageAction(pageAction, () =>
                {
                    pageAction.OpenCardByListItem(
                        listPageIndex,
                        listItem,
                        cardPage,
                        listPage,
                        listHierarchyItem,
                        cardHierarchyItem
                        , true);
                });

        }

        public void OpenList(Page page, bool isListRefreshNeeded)
        {
            if (CheckOtherActionRunning())
            {
                return;
            }

            var pageAction = new PageActionOpen(_Controllers, _ProgressView);
            ExecutePageAction(pageAction, () => { pageAction.OpenList(page, isListRefreshNeeded); });
        }

        public void HandleDisplayInMenuToolbarClicked(int cardPageIndex, CardItem cardItem)
        {
            if (CheckOtherActionRunning())
            {
                return;
            }

            // Flow fields and flow-field reports open through PageActionFlowFieldOpen.Open. Any
            // other card item runs its field's OnPressed script or operation, with isFunctionCall
            // false.
            if (cardItem.IsFlowFieldReport || cardItem.IsFlowField)
            {
                var pageActionFFOpen = new PageActionFlowFieldOpen(_Controllers, _ProgressView);
                ExecutePageAction(pageActionFFOpen, () => { pageActionFFOpen.Open(cardPageIndex, cardItem); });
            }
            else
            {
                var pageActionFFFunction = new PageActionFunctionExecution(_Controllers, _ProgressView);
                ExecutePageAction(pageActionFFFunction, () => { pageActionFFFunction.ExecuteOnPressedScriptOrOperation(cardPageIndex, cardItem.Field, false, true); });
            }
        }

        public void ExecuteFunction(int cardPageIndex, CardItem cardItem)
        {
            if (CheckOtherActionRunning())
            {
                return;
            }

            var pageAction = new PageActionFunctionExecution(_Controllers, _ProgressView);
            ExecutePageAction(pageAction, () => { pageAction.Execute(cardPageIndex, cardItem); });
        }

        public void ExecuteOnPressedScriptOrOperation(int cardPageIndex, Field field, bool isFunctionCall)
        {
            if (CheckOtherActionRunning())
            {
                return;
            }

            var pageAction = new PageActionFunctionExecution(_Controllers, _ProgressView);
            ExecutePageAction(pageAction, () => { pageAction.ExecuteOnPressedScriptOrOperation(cardPageIndex, field, isFunctionCall); });
        }

        public void OpenFlowFieldList(int cardPageIndex, CardItem cardItem, FlowFieldListOpenType openType, bool executeOnPressedScriptOrOperation)
        {
            if (CheckOtherActionRunning())
            {
                return;
            }

            var pageAction = new PageActionFlowFieldOpen(_Controllers, _ProgressView);
            ExecutePageAction(pageAction, () => { pageAction.OpenFlowFieldList(cardPageIndex, cardItem, openType, executeOnPressedScriptOrOperation); });
        }

        public void OpenFlowFieldCard(int cardPageIndex, CardItem cardItem, FlowFieldListOpenType openType)
        {
            if (CheckOtherActionRunning())
            {
                return;
            }

            var pageAction = new PageActionFlowFieldOpen(_Controllers, _ProgressView);
            ExecutePageAction(pageAction, () => { pageAction.OpenFlowFieldCard(cardPageIndex, cardItem, openType); });
        }

        public void OpenFlowFieldReport(int cardPageIndex, CardItem cardItem, FlowFieldListOpenType openType)
        {
            if (CheckOtherActionRunning())
            {
                return;
            }

            var pageAction = new PageActionFlowFieldOpen(_Controllers, _ProgressView);
            ExecutePageAction(pageAction, () => { pageAction.OpenFlowFieldReport(cardPageIndex, cardItem, openType); });
        }

        public void CreateReport(int cardPageIndex, CardItem cardItem)
        {
            if (CheckOtherActionRunning())
            {
                return;
            }

            var pageAction = new PageActionReport(_Controllers, _ProgressView);
            ExecutePageAction(pageAction, () => { pageAction.Create(cardPageIndex, cardItem, true); });
        }

        public void OpenReportList(Page page)
        {
            if (CheckOtherActionRunning())
            {
                return;
            }

            var pageAction = new PageActionReport(_Controllers, _ProgressView);
            ExecutePageAction(pageAction, () => { pageAction.OpenList(page); });
        }

        public void OpenReportCard(Page page)
        {
            if (CheckOtherActionRunning())
            {
                return;
            }

            var pageAction = new PageActionReport(_Controllers, _ProgressView);
            ExecutePageAction(pageAction, () => { pageAction.OpenCard(page); });
        }

        public void OpenFavorite(FavoriteId favoriteId)
        {
            if (CheckOtherActionRunning())
            {
                return;
            }

            var pageAction = new PageActionOpen(_Controllers, _ProgressView);
            ExecutePageAction(pageAction, () => { pageAction.OpenFavorite(favoriteId); });
        }

        public void PrintHtml(int cardPageIndex, Field field)
        {
            if (CheckOtherActionRunning())
            {
                return;
            }

            var pageAction = new PageActionHtmlPrinting(_Controllers, _ProgressView);
            ExecutePageAction(pageAction, () => { pageAction.Print(cardPageIndex, field, true); });
        }

        public void PrintZpl(int cardPageIndex, Field field, string printerName)
        {
            if (CheckOtherActionRunning())
            {
                return;
            }

            var pageAction = new PageActionZplPrinting(_Controllers, _ProgressView);
            ExecutePageAction(pageAction, () => { pageAction.Print(cardPageIndex, field, true, printerName); });
        }

        /// <summary>
        /// Returns false only when another action is running. True means the update was started,
        /// not that it succeeded.
        /// </summary>
        public bool Update(int cardPageIndex, bool editedByBarcodeScan)
        {
            if (CheckOtherActionRunning())
            {
                return false;
            }

            var pageAction = new PageActionUpdate(_Controllers, _ProgressView);
            // showProgress is false here, so the update runs on a plain thread instead of the
            // progress-showing background worker.
            ExecutePageAction(pageAction, () => { pageAction.Update(cardPageIndex, editedByBarcodeScan, true); }, false);

            return true;
        }

        public void Create(int? listPageIndex, Page page)
        {
            if (CheckOtherActionRunning())
            {
                return;
            }

            var pageAction = new PageActionCreation(_Controllers, _ProgressView);
            ExecutePageAction(pageAction, () => { pageAction.Create(listPageIndex, page, true); });
        }

        public void OpenCard(Page page)
        {
            if (CheckOtherActionRunning())
            {
                return;
            }

            var pageAction = new PageActionOpen(_Controllers, _ProgressView);
            ExecutePageAction(pageAction, () => { pageAction.OpenCard(page); });
        }

        public void NavigationMove(int cardPageIndex, NavigationType navType)
        {
            if (CheckOtherActionRunning())
            {
                return;
            }

            var pageAction = new PageActionNavigation(_Controllers, _ProgressView);
            ExecutePageAction(pageAction, () => { pageAction.Move(cardPageIndex, navType, true); });
        }

        public void NavigationCreate(int cardPageIndex)
        {
            if (CheckOtherActionRunning())
            {
                return;
            }

            var pageAction = new PageActionNavigation(_Controllers, _ProgressView);
            ExecutePageAction(pageAction, () => { pageAction.Create(cardPageIndex, false, true); });
        }

        public void OpenLookupCard(int cardPageIndex, CardItem item)
        {
            if (CheckOtherActionRunning())
            {
                return;
            }

            var pageAction = new PageActionOpen(_Controllers, _ProgressView);
            ExecutePageAction(pageAction, () => { pageAction.OpenLookupCard(cardPageIndex, item, true); });
        }

        public void RefreshCard(int cardPageIndex, Action<IProgressView> actionBeforeRefresh)
        {
            if (CheckOtherActionRunning())
            {
                return;
            }

            var pageAction = new PageActionRefresh(_Controllers, _ProgressView);
            ExecutePageAction(pageAction, () => { pageAction.RefreshCard(cardPageIndex, actionBeforeRefresh, true); });
        }

        public void DeleteCard(int cardPageIndex)
        {
            if (CheckOtherActionRunning())
            {
                return;
            }

            var pageAction = new PageActionDeletion(_Controllers, _ProgressView);
            ExecutePageAction(pageAction, () => { pageAction.DeleteCard(cardPageIndex, true); });
        }

        public void OpenLookupList(int cardPageIndex, CardItem item, LookupListDialogState modalState)
        {
            if (CheckOtherActionRunning())
            {
                return;
            }

            var pageAction = new PageActionOpen(_Controllers, _ProgressView);
            ExecutePageAction(pageAction, () => { pageAction.OpenLookupList(cardPageIndex, item, modalState, true); });
        }

        /// <summary>
        /// Tries a close on the calling thread first. The marker is set by hand so that
        /// CallResultListener has an action to report.
        /// </summary>
        public void CloseFast(int pageIndex, Action<bool> actionAfterClose)
        {
            if (CheckOtherActionRunning())
            {
                return;
            }

            var pageAction = new PageActionClose(_Controllers, _ProgressView);
            _CurrentPageAction = pageAction;
            _ProgressView.ProgressMessage = Strings.PLEASE_WAIT;
            try
            {

                if (pageAction.CloseFast(pageIndex))
                {
                    // The fast close succeeded: the listener is told first, then actionAfterClose
                    // receives true.
                    CallResultListener(null, () =>
                        {
                            ActionHelper.Call(actionAfterClose, true);
                        });
                    return;
                }
            }
            catch (Exception ex)
            {
                // A failure in the fast close is logged and reported, and actionAfterClose
                // receives false.
                Trace.LogError(ex);
                CallResultListener(ex, () =>
                    {
                        ActionHelper.Call(actionAfterClose, false);
                    });
                return;
            }

            // CloseFast returned false, so the full close runs with calledFromFastClose true. The
            // marker still holds the fast-close action, and the normal busy check would refuse the
            // call.
            Close(pageIndex, false, actionAfterClose, true);
        }

        public void Close(int pageIndex, bool byDelete, Action<bool> actionAfterClose = null)
        {
            Close(pageIndex, byDelete, actionAfterClose, false);
        }

        /// <summary>
        /// The bool close result is wrapped in ValueTypeWrapper because the generic
        /// ExecutePageAction needs a reference type. actionAfterClose receives the unwrapped value
        /// after the listener has run. With calledFromFastClose, the busy check is skipped and the
        /// marker is replaced by the new PageActionClose.
        /// </summary>
        private void Close(int pageIndex, bool byDelete, Action<bool> actionAfterClose, bool calledFromFastClose)
        {
            if (!calledFromFastClose && CheckOtherActionRunning())
            {
                return;
            }

            var pageAction = new PageActionClose(_Controllers, _ProgressView);
            ExecutePageAction(pageAction, () =>
                {
                    return new ValueTypeWrapper<bool>(pageAction.Close(pageIndex, byDelete));
                }, true, (res) =>
                    {
                        ActionHelper.Call(actionAfterClose, res.Value);
                    });
        }

        /// <summary>
        /// DeletionInit decides from yesAnswered whether the deletion goes ahead.
        /// ExecutePageAction, and with it the busy marker, is reached only from the callback given
        /// to DeletionInit.
        /// </summary>
        public void DeleteBlob(int cardPageIndex, CardItem cardItem, string itemCaption, bool? yesAnswered)
        {
            if (CheckOtherActionRunning())
            {
                return;
            }

            var pageAction = new PageActionBlob(_Controllers, _ProgressView);

            pageAction.DeletionInit(
                cardPageIndex,
                cardItem,
                yesAnswered,
                () =>
                {
                    ExecutePageAction(pageAction, () => { pageAction.Delete(cardPageIndex, cardItem, itemCaption); });
                });
        }

        public void DownloadBlob(int cardPageIndex, CardItem cardItem, BlobActionOption option, string currentCacheableImagePath)
        {
            if (CheckOtherActionRunning())
            {
                return;
            }

            var pageAction = new PageActionBlob(_Controllers, _ProgressView);

            // Set before DownloadInit so that CallResultListener can report this action if
            // DownloadInit handles the request itself.
            _CurrentPageAction = pageAction;

            try
            {
                // True means no background download is needed. False falls through to the real
                // download below. An exception clears the marker and is rethrown to the caller.
                if (pageAction.DownloadInit(cardPageIndex, cardItem, option, currentCacheableImagePath))
                {
                    CallResultListener(null);
                    return;
                }
            }
            catch (Exception)
            {
                _CurrentPageAction = null;
                throw;
            }

            ExecutePageAction(pageAction, () => { pageAction.Download(cardPageIndex, cardItem, option); });
        }

        /// <summary>
        /// With an existing path, the upload starts at once and the method returns false. Otherwise
        /// the result comes from UploadInit, whose callback starts the upload with the chosen path
        /// and name.
        /// </summary>
        public bool UploadBlob(int cardPageIndex, CardItem cardItem, BlobActionOption option, string caption, string existingPath = null)
        {
            if (CheckOtherActionRunning())
            {
                return false;
            }

            var pageAction = new PageActionBlob(_Controllers, _ProgressView);

            if (!string.IsNullOrEmpty(existingPath))
            {
                ExecutePageAction(pageAction, () => { pageAction.Upload(cardPageIndex, cardItem, option, caption, existingPath, null); });
                return false;
            }

            try
            {
                return pageAction.UploadInit(cardPageIndex,
                             cardItem,
                             option,
                             (path, name) =>
                             {
                                 ExecutePageAction(pageAction, () => { pageAction.Upload(cardPageIndex, cardItem, option, caption, path, name); });
                             });
            }
            catch (Exception)
            {
                // Clears the marker, which the callback's ExecutePageAction may already have set,
                // and rethrows.
                _CurrentPageAction = null;
                throw;
            }
        }

        /// <summary>
        /// Restore actions skip the predefined-filter check that ExecutePageActionReal runs after
        /// other actions.
        /// </summary>
        public void RestorePages(PagesState state, bool loadLists)
        {
            if (CheckOtherActionRunning())
            {
                return;
            }

            var pageAction = new PageActionRestore(_Controllers, _ProgressView);

            ExecutePageAction(pageAction, () => { pageAction.Restore(state, loadLists); });
        }

        public void ReopenFailedSyncPages(VisibleChangeLogItem item)
        {
            if (CheckOtherActionRunning())
            {
                return;
            }

            var pageAction = new PageActionReopen(_Controllers, _ProgressView);

            ExecutePageAction(pageAction, () => { pageAction.Reopen(item); });
        }

        private void ExecutePageAction(PageActionBase pageAction, Action startAction)
        {
            // The default path shows progress.
            ExecutePageAction(pageAction, startAction, true);
        }

        /// <summary>
        /// Wraps a void action into a function that returns a wrapped true, so every action shares
        /// the generic path; no finishedAction is used.
        /// </summary>
        private void ExecutePageAction(PageActionBase pageAction, Action startAction, bool showProgress)
        {
            ExecutePageAction(pageAction, () =>
                {
                    startAction();
                    return new ValueTypeWrapper<bool>(true);
                }, showProgress, null);
        }

        /// <summary>
        /// Records the action as current and stamps it with whether the app is connected-offline at
        /// the start. ExcutePageAction branches on that stamp, not on the live state.
        /// </summary>
        private void ExecutePageAction<T>(PageActionBase pageAction, Func<T> startFunction, bool showProgress, Action<T> finishedAction) where T : class
        {
            _CurrentPageAction = pageAction;
            try
            {
                _ProgressView.ProgressMessage = Strings.PLEASE_WAIT;
                pageAction.IsStartedInConnectedOfflineMode = ConnectionStateManager.Inst.IsConnectedOffline;
                if (showProgress)
                {
                    // Progress path: BackgroundWorkStarter.StartWithRet runs the work with the
                    // progress view. Its completion callback gets the exception, if any, and the
                    // result, and passes them to the listener and then to finishedAction.
                    Utils.BackgroundWorkHelper.BackgroundWorkStarter.StartWithRet(_ProgressView, p => ExcutePageAction(pageAction, startFunction),
                        (ex, res) =>
                        {
                            CallResultListener(ex, (() =>
                            {
                                ActionHelper.Call(finishedAction, res);
                            }));
                        });
                }
                else
                {
                    // No-progress path: a bare thread runs the work and logs any exception. It
                    // posts the listener call back with BeginInvoke, and res stays null when the
                    // work threw.
                    MNPlatform.Inst.StartThread(() =>
                    {
                        T res = null;
                        Exception exception = null;
                        try
                        {
                            res = ExcutePageAction(pageAction, startFunction);
                        }
                        catch (Exception ex)
                        {
                            Trace.LogError(ex);
                            exception = ex;
                        }
                        MNPlatform.Inst.BeginInvoke(() =>
                        {
                            CallResultListener(exception, (() =>
                            {
                                ActionHelper.Call(finishedAction, res);
                            }));
                        });
                    });
                }
            }
            catch (Exception)
            {
                // Only failures raised before the work starts land here. The marker is cleared so
                // later actions are not blocked, and the exception goes no further.
                _CurrentPageAction = null;
            }
        }

        /// <summary>
        /// Online path: runs the action and treats CreationCanceledException as a normal end with a
        /// default result. The connected-offline path runs the action and the synchronization of
        /// pending change log items in one transaction, then refreshes pages.
        /// </summary>
        private U ExcutePageAction<U>(PageActionBase pageAction, Func<U> startFunction)
        {
            U res = default(U);
            if (!pageAction.IsStartedInConnectedOfflineMode)
            {
                try
                {
                    res = ExecutePageActionReal(pageAction, startFunction);
                }
                catch (CreationCanceledException)
                {
                }
                // Signalled after every online action, canceled creations included.
                ConnectionStateManager.Inst.OnChangeLogItemsChanged();
            }
            else
            {
                // Collects the synchronizer's failures; they are inspected after
                // SynchChangeLogItems returns.
                var synchResultListener = new SynchResultListener(pageAction);

                // Set when a pending item other than the first one failed. That failure is
                // reported after the refresh instead of aborting the action.
                bool notInitialChangeLogError = false;
                // Set when synchronization failed because the service could not be reached. The
                // refresh below is then skipped.
                Exception noConnectionException = null;
                List<VisibleChangeLogItem> changeLogItems = null;

                try
                {
                    SessionManager.Instance.DatabaseManager.RunInTransaction(() =>
                    {
                        bool cardCreationCanceled = false;
                        try
                        {
                            res = ExecutePageActionReal(pageAction, startFunction);
                        }
                        catch (CreationCanceledException)
                        {
                            cardCreationCanceled = true;
                        }

                        // Loads the change log items that still need uploading, after the action
                        // has run.
                        changeLogItems = new ChangeLogItemLoader().LoadChangeLogItems(UploadNeededType.UploadedNeededPendingOnly).ToList();

                        // With nothing pending, no synchronization happens and RefreshPages below
                        // adds no entries from change log items.
                        if (changeLogItems.Count() == 0)
                        {
                            return;
                        }

                        // A canceled creation deletes its own pending entries, which can leave the
                        // list empty.
                        if (cardCreationCanceled)
                        {
                            HandleCanceledCardCreation(pageAction, changeLogItems);
                        }

                        if (changeLogItems.Count() == 0)
                        {
                            return;
                        }

                        // Results of the synchronization come back through synchResultListener,
                        // not as exceptions.
                        var synch = new OfflineChangeSynchronizer(synchResultListener, _ProgressView, new OfflineChangeUploader(null, _ProgressView, true), true);
                        synch.SetChangeLogItems(changeLogItems);
                        synch.SynchChangeLogItems(false);
                        // An unknown error that is not a lost connection resets the page infos, is
                        // reported to ConnectionStateManager and is rethrown, leaving the
                        // transaction callback.
                        if (synchResultListener.UnknownException != null)
                        {
                            if (AldeLinServiceCaller.IsDisconnectedException(synchResultListener.UnknownException))
                            {
                                noConnectionException = synchResultListener.UnknownException;
                            }
                            else
                            {
                                pageAction.PageInfosManager.Reset();
                                ConnectionStateManager.Inst.OnSyncErrorOccured(synchResultListener.UnknownException, synchResultListener.FailedChanglogItem);
                                throw synchResultListener.UnknownException;
                            }
                        }
                        if (synchResultListener.ExceptionOfChangeLogItem != null)
                        {
                            if (AldeLinServiceCaller.IsDisconnectedException(synchResultListener.ExceptionOfChangeLogItem))
                            {
                                noConnectionException = synchResultListener.ExceptionOfChangeLogItem;
                            }
                            else
                            {
                                // Only a failure of the first pending item aborts the action. A
                                // missing card closes its page and leaves the parent list, other
                                // errors reset the page infos, and then the error is rethrown. For
                                // example, with items [A, B], a failure of B only sets
                                // notInitialChangeLogError.
                                if (synchResultListener.FailedChanglogItem == changeLogItems.First())
                                {
                                    var cardNotFoundEx = synchResultListener.ExceptionOfChangeLogItem as CardNotFoundException;
                                    if (cardNotFoundEx != null)
                                    {
                                        ClosePagesIfCardDeleted(pageAction.PageInfosManager, cardNotFoundEx);
                                    }
                                    else
                                    {
                                        pageAction.PageInfosManager.Reset();
                                    }

                                    throw synchResultListener.ExceptionOfChangeLogItem;
                                }
                                else
                                {
                                    notInitialChangeLogError = true;
                                }
                            }
                        }
                        ConnectionStateManager.Inst.OnChangeLogItemsChanged();
                    });
                }
                catch (CardModifiedException ex)
                {
                    // A card changed by another user is refreshed from the failed item and
                    // rethrown with a message saying it will be refreshed. If that refresh itself
                    // throws, the original exception is rethrown instead.
                    CardModifiedException toThrow = null;
                    try
                    {
                        RefreshPageIfOtherUserHasModified(pageAction, synchResultListener.FailedChanglogItem);
                        toThrow = new CardModifiedException(Strings.ERROR_CARD_HAS_MODIFIED_BY_OTHER_USER + "\n" + Strings.CARD_WILL_BE_REFRESHED, ex.InnerException);
                    }
                    catch (Exception exc)
                    {
                        Trace.LogError(exc);
                    }

                    if (toThrow != null)
                    {
                        throw toThrow;
                    }
                    else
                    {
                        throw;
                    }
                }

                // Runs only when the connection held. Errors here are logged and not rethrown, and
                // a key constraint clash also shows a message.
                if (noConnectionException == null)
                {
                    try
                    {
                        _ProgressView.ProgressMessage = Strings.PLEASE_WAIT;

                        // A CardModifiedException from a later item did not abort the action, so
                        // its card is refreshed here before the general refresh.
                        if (notInitialChangeLogError && synchResultListener.ExceptionOfChangeLogItem is CardModifiedException)
                        {
                            RefreshPageIfOtherUserHasModified(pageAction, synchResultListener.FailedChanglogItem);
                        }
                        RefreshPages(pageAction, changeLogItems);
                        RefreshDrillDowns(pageAction);
                    }
                    catch (CardKeyConstraintException ex)
                    {
                        Trace.LogError(ex);
                        _ProgressView.Show(Strings.ERROR_TITLE, Strings.ERROR_ITEM_ALREADY_EXISTS_IN_CLIENT_DB);
                    }
                    catch (Exception ex)
                    {
                        Trace.LogError(ex);
                    }
                }
                // Reports the later item's failure to ConnectionStateManager without an exception
                // and shows the item's ErrorText.
                if (notInitialChangeLogError)
                {
                    ConnectionStateManager.Inst.OnSyncErrorOccured(null, synchResultListener.FailedChanglogItem);

                    _ProgressView.Show(Strings.ERROR_TITLE, string.Format(Strings.PROMPT_UPDATE_SYNC_ERROR, synchResultListener.FailedChanglogItem.ErrorText));
                }
            }
            return res;
        }

        /// <summary>
        /// Undoes a card creation the user canceled. The first loop, from index 1, finds the first
        /// card page without an OfflineCardId and marks every page opened after it as closed. The
        /// second loop walks pending items from the newest back, deleting each, and stops after the
        /// newest Creation item, whose card is also marked for deletion. For example, [Update A,
        /// Creation B, Update B] loses Update B and Creation B, and Update A stays pending.
        /// </summary>
        private static void HandleCanceledCardCreation(PageActionBase pageAction, List<VisibleChangeLogItem> changeLogItems)
        {
            bool creationPageMarked = false;
            for (int i = 1; i < pageAction.PageInfosManager.GetOpenedCount(); i++)
            {
                var pageInfo = pageAction.PageInfosManager.GetOpened(i);
                if (!creationPageMarked)
                {
                    var cardPageInfo = pageInfo as CardPageInfo;
                    if (cardPageInfo != null && cardPageInfo.Card.OfflineCardId == null)
                    {
                        creationPageMarked = true;
                    }
                }
                else
                {
                    // The direct cast expects every page after the creation card to be a list or
                    // card page; any other type throws here.
                    var listOrCardPageInfo = (ListAndCardPageInfo)pageInfo;
                    listOrCardPageInfo.SetModificationTypeToClosed();
                }
            }

            for (int i = changeLogItems.Count - 1; i >= 0; i--)
            {
                var changeLogItem = changeLogItems[i];
                SessionManager.Instance.DatabaseManager.DeleteChangeLogItem(changeLogItem);
                changeLogItems.RemoveAt(i);

                if (changeLogItem.Type == Offline.CLType.Creation)
                {
                    SessionManager.Instance.DatabaseManager.MarkCardForDelete(SessionManager.Instance.Configuration.GetPageByName(changeLogItem.PageName), changeLogItem.CardId);
                    break;
                }
            }
        }

        /// <summary>
        /// For each open list or card page, scans the items in order for the first with the same
        /// page name and queues a RefreshedInfo unless one is already queued. The scan stops at the
        /// first item not yet synchronized, so pages matched only by later items are not queued.
        /// Cards are then refreshed before lists.
        /// </summary>
        private static void RefreshPages(PageActionBase pageAction, IList<VisibleChangeLogItem> changeLogItems)
        {
            for (int i = 0; i < pageAction.PageInfosManager.GetOpenedCount(); i++)
            {
                var pageInfo = pageAction.PageInfosManager.GetOpened(i);
                var listPageInfo = pageInfo as ListPageInfo;
                var cardPageInfo = pageInfo as CardPageInfo;
                if (listPageInfo == null && cardPageInfo == null)
                {
                    continue;
                }
                foreach (var item in changeLogItems)
                {
                    if (!item.IsStatusSynchronized)
                    {
                        break;
                    }
                    if (listPageInfo != null)
                    {
                        if (listPageInfo.Page.Name != item.PageName)
                        {
                            continue;
                        }
                        if (PageActionFieldControl.ContainsRefreshedPage(listPageInfo, pageAction.RefreshedInfos))
                        {
                            break;
                        }
                        pageAction.RefreshedInfos.Add(new RefreshedInfo(listPageInfo));
                        break;
                    }
                    else
                    {
                        // Cards are matched by page name only, not by card id.
                        if (cardPageInfo.Card.Page.Name != item.PageName)
                        {
                            continue;
                        }
                        if (!PageActionFieldControl.ContainsRefreshedPage(cardPageInfo, pageAction.RefreshedInfos))
                        {
                            pageAction.RefreshedInfos.Add(new RefreshedInfo(cardPageInfo));
                        }
                        // A card matched by a Creation item gets its favorite menu set to Add.
                        if (item.Type == Offline.CLType.Creation)
                        {
                            cardPageInfo.HasFavoriteMenu = ListAndCardControllerBase.FavoriteMenu.Add;
                        }
                        break;
                    }
                }
            }

            RefreshCardsWithFieldControl(pageAction, 0);

            // Lists are refreshed only after all cards, skipping entries whose page has been
            // closed meanwhile.
            foreach (var info in pageAction.RefreshedInfos)
            {
                if (info.PageInfo != null && info.PageInfo.ModificationType != PageModificationType.Closed)
                {
                    var listPageInfo = info.PageInfo as ListPageInfo;
                    if (listPageInfo != null)
                    {
                        new PageActionRefresh(pageAction.InitParams).RefreshListSimple(listPageInfo, false);
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes queued card pages from startIndex on. Count is captured first; if the
        /// refreshes appended entries, a recursive call handles the new tail. For example, two
        /// entries whose refresh adds a third lead to a second call with startIndex 2.
        /// </summary>
        private static void RefreshCardsWithFieldControl(PageActionBase pageAction, int startIndex)
        {
            var count = pageAction.RefreshedInfos.Count;
            for (int i = startIndex; i < count; i++)
            {
                var info = pageAction.RefreshedInfos[i];
                if (info.PageInfo != null && info.PageInfo.ModificationType != PageModificationType.Closed)
                {
                    var cardPageInfo = info.PageInfo as CardPageInfo;
                    if (cardPageInfo != null)
                    {
                        new PageActionRefresh(pageAction.InitParams).RefreshCard(cardPageInfo.Index, null);
                    }
                }
            }

            if (pageAction.RefreshedInfos.Count > count)
            {
                RefreshCardsWithFieldControl(pageAction, count);
            }
        }

        /// <summary>
        /// Entries without a PageInfo carry a card, field and relation instead; each distinct one
        /// is reloaded from the database and its drill-down downloaded again. Two entries count as
        /// the same when page name, OfflineCardId, field name and relation number all match. Two
        /// null fields also count as a match.
        /// </summary>
        private static void RefreshDrillDowns(PageActionBase pageAction)
        {
            var processed = new List<RefreshedInfo>();
            foreach (var info in pageAction.RefreshedInfos)
            {
                if (info.PageInfo == null)
                {
                    bool isProcessed = false;
                    foreach (var other in processed)
                    {
                        if (other.Card.Page.Name != info.Card.Page.Name)
                        {
                            continue;
                        }
                        if (other.Card.OfflineCardId != info.Card.OfflineCardId)
                        {
                            continue;
                        }
                        if (other.Field != null && info.Field == null)
                        {
                            continue;
                        }
                        if (other.Field == null && info.Field != null)
                        {
                            continue;
                        }
                        if (other.Field != null && other.Field.Name != info.Field.Name)
                        {
                            continue;
                        }
                        if (other.Relation.No != info.Relation.No)
                        {
                            continue;
                        }
                        isProcessed = true;
                        break;
                    }

                    if (!isProcessed)
                    {
                        // A target that is not a drill-down card gets its list downloaded for
                        // info.Field; a drill-down card is downloaded by relation alone.
                        if (!info.IsDrillDownCard)
                        {
                            var card = new CardDownloader().Load(new CardLoadParam(info.Card.Page, info.Card.OfflineCardId)).Current.Card;
                            PageActionFieldControl.DownloadDrillDownList(card, info.Field, info.Relation, null, true, null, pageAction.InitParams.ProgressView);
                        }
                        else
                        {
                            var card = new CardDownloader().Load(new CardLoadParam(info.Card.Page, info.Card.OfflineCardId)).Current.Card;
                            PageActionFieldControl.DownloadDrillDownCard(card, info.Relation, true, null, pageAction.InitParams.ProgressView);
                        }
                        processed.Add(info);
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes only the first open card page whose page name and OfflineCardId match the
        /// item.
        /// </summary>
        private static void RefreshPageIfOtherUserHasModified(PageActionBase pageAction, VisibleChangeLogItem changeLogItem)
        {
            for (int i = 0; i < pageAction.PageInfosManager.GetOpenedCount(); i++)
            {
                var pageInfo = pageAction.PageInfosManager.GetOpened(i);
                var cardPageInfo = pageInfo as CardPageInfo;
                if (cardPageInfo != null)
                {
                    if (cardPageInfo.Card.Page.Name == changeLogItem.PageName && cardPageInfo.Card.OfflineCardId == changeLogItem.CardId)
                    {
                        new PageActionRefresh(pageAction.InitParams).RefreshCardSimple(cardPageInfo, false);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Closes the first open card page that the exception belongs to. After the close, the page
        /// at i - 1 is the one opened before it; if that is a list, the card is removed from its
        /// items.
        /// </summary>
        private static void ClosePagesIfCardDeleted(PageInfosManager pageInfosManager, CardNotFoundException ex)
        {
            for (int i = 0; i < pageInfosManager.GetOpenedCount(); i++)
            {
                var pageInfo = pageInfosManager.GetOpened(i);
                var cardPageInfo = pageInfo as CardPageInfo;
                if (cardPageInfo != null && ex.DoesBelongToCard(cardPageInfo.Card))
                {
                    pageInfosManager.Close(i);
                    PageInfo parentPageInfo = pageInfosManager.GetOpened(i - 1);
                    ListPageInfo parentListPageInfo = parentPageInfo as ListPageInfo;
                    if (parentListPageInfo != null)
                    {
                        //remove deleted card from parent list
                        new ListItemsManager(parentListPageInfo, false).RemoveItem(cardPageInfo.Card);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Open offline cards are reloaded from the database first. If that closed a list whose
        /// drill-down no longer fits, the action does not run and the default result is returned. A
        /// canceled online call is logged and also yields the default.
        /// </summary>
        private K ExecutePageActionReal<K>(PageActionBase pageAction, Func<K> startFunction)
        {
            K res = default(K);
            if (!ReloadCardsFromDb(pageAction))
            {
                return res;
            }

            try
            {
                res = startFunction();
            }
            catch (OnlineCallCanceledException ex)
            {
                Trace.LogError(ex);
            }

            // Every action except a restore then checks whether edited filter fields invalidate
            // the page opened next.
            if (!(pageAction is PageActionRestore))
            {
                CheckPredefinedFilterChange(pageAction);
            }
            return res;
        }

        private void CallResultListener(Exception ex)
        {
            CallResultListener(ex, null);
        }

        /// <summary>
        /// Clears the busy flag before calling the listener, so the listener and actionAfter may
        /// start the next action. Requires a current action, because currentAction is used without a null
        /// check.
        /// </summary>
        private void CallResultListener(Exception ex, Action actionAfter)
        {
            var currentAction = _CurrentPageAction;
            _CurrentPageAction = null;
            // Page infos and Result are read from the finished action, so the listener sees the
            // page stack as the action left it.
            _ResultListener.OnPageActionProcessed(ex, currentAction.PageInfosManager.AllPageInfos, currentAction.Result);
            if (actionAfter != null)
            {
                actionAfter();
            }
        }

        /// <summary>
        /// Returns true and shows a warning when an action is marked running; callers then drop
        /// their request.
        /// </summary>
        private bool CheckOtherActionRunning()
        {
            if (_CurrentPageAction == null)
            {
                return false;
            }
            MNPlatform.Inst.MessageBoxHelper.ShowWarning(Strings.WARNING_UPDATE_IN_PROGRESS, null);
            return true;
        }

        /// <summary>
        /// For each card page from index 1, looks at the page opened right after it, found by the
        /// card page's Index. A changed card item that feeds a filter of the linking relation is
        /// compared with the child list's predefined filter value or the child card's field value.
        /// The first difference shows a warning, except on Portal, and closes the child page,
        /// ending the check.
        /// </summary>
        protected void CheckPredefinedFilterChange(PageActionBase pageAction)
        {
            for (int i = 1; i < pageAction.PageInfosManager.GetOpenedCount(); i++)
            {
                var cardPageInfo = pageAction.PageInfosManager.GetOpened(i) as CardPageInfo;
                if (cardPageInfo == null)
                {
                    continue;
                }
                // A card page at the top of the stack has no child, so the check ends.
                if (cardPageInfo.Index + 1 > pageAction.PageInfosManager.GetOpenedCount() - 1)
                {
                    return;
                }
                var listOrCardPageInfo = (ListAndCardPageInfo)pageAction.PageInfosManager.GetOpened(cardPageInfo.Index + 1);
                if (listOrCardPageInfo.HierarchyItem == null)
                {
                    continue;
                }

                // A hierarchy item from another page, or with no field name, ends the whole check,
                // not just this page.
                if (listOrCardPageInfo.HierarchyItem.PageName != cardPageInfo.Page.Name || listOrCardPageInfo.HierarchyItem.FieldName == null)
                {
                    return;
                }

                // The relation is the one the child was opened through, picked by the hierarchy
                // item's RelationNo.
                var relation = cardPageInfo.Page.GetFieldByName(listOrCardPageInfo.HierarchyItem.FieldName).Relations[listOrCardPageInfo.HierarchyItem.RelationNo];
                bool changed = false;
                for (int j = 0; j < cardPageInfo.Card.Items.Count; j++)
                {
                    var oriItem = cardPageInfo.OriginalCard.Items[j];
                    var item = cardPageInfo.Card.Items[j];

                    // Items are paired by position, and the original card's ValueOriginal is
                    // compared with the current ValueModified; equal items cannot have moved a
                    // filter.
                    if (oriItem.ValueOriginal.Equals(item.ValueModified))
                    {
                        continue;
                    }

                    var filter = relation.Filters.FirstOrDefault(f => f.SourceField != null && f.SourceField.Name == oriItem.Field.Name);
                    if (filter == null)
                    {
                        continue;
                    }
                    var listPageInfo = listOrCardPageInfo as ListPageInfo;
                    if (listPageInfo != null)
                    {
                        // A list with no predefined filter on the destination field is left alone.
                        var list_filter = listPageInfo.Filter.Predefined.FirstOrDefault(f => f.Field.Name == filter.DestField.Name);
                        if (list_filter != null)
                        {
                            if (!list_filter.FieldValue.Equals(item.ValueModified))
                            {
                                changed = true;
                                break;
                            }
                        }
                    }
                    else
                    {
                        var cardPageInfoToCheck = (CardPageInfo)listOrCardPageInfo;
                        // A child card whose destination field already holds the new value does
                        // not count as changed.
                        if (cardPageInfoToCheck.Card.GetCardItemByField(filter.DestField).ValueModified.Equals(item.ValueModified))
                        {
                            continue;
                        }
                        changed = true;
                        break;
                    }

                }

                if (changed)
                {
                    if (MNPlatform.Inst.PlatformType != MNPlatformType.Portal)
                    {
                        _ProgressView.Show(Strings.WARNING_TITLE, string.Format(Strings.WARNING_PREDEFINED_FILTER_CHANGED, CardTitleHelper.GetTitle(cardPageInfo.Card)));
                    }
                    new PageActionClose(pageAction.InitParams).Close(listOrCardPageInfo.Index, false);
                    return;
                }
            }
        }

        /// <summary>
        /// Reloads each open offline card that has an OfflineCardId from the database. When the
        /// stored Key differs, the page gets the new content, and the index and the old card are
        /// kept. A list opened right after such a card is then checked. A changed relation closes
        /// the list and returns false, and changed predefined filter values are copied over and the
        /// list refreshed. Cards missing from the database are logged and skipped. Otherwise
        /// returns true.
        /// </summary>
        protected bool ReloadCardsFromDb(PageActionBase pageAction)
        {
            int? closedIndex = null;
            Card.Card closedCard = null;

            CardDownloader cardDownloader = new CardDownloader();

            for (int i = 0; i < pageAction.PageInfosManager.GetOpenedCount(); i++)
            {
                var pageInfo = pageAction.PageInfosManager.GetOpened(i);
                var cardPageInfo = pageInfo as CardPageInfo;
                if (cardPageInfo != null)
                {
                    if (!cardPageInfo.Card.Page.IsOffline || cardPageInfo.Card.OfflineCardId == null)
                    {
                        continue;
                    }

                    Card.Card newCard;
                    try
                    {
                        newCard = cardDownloader.Load(new CardLoadParam(cardPageInfo.Page, cardPageInfo.Card.OfflineCardId)).Current.Card;
                    }
                    catch (CardNotFoundException ex)
                    {
                        Trace.LogError(ex);
                        continue;
                    }

                    if (newCard.Key != cardPageInfo.Card.Key)
                    {
                        closedIndex = i;
                        closedCard = cardPageInfo.Card;
                        // The page receives a clone carrying the new content and a tag name
                        // computed from it; the previous card object is then overwritten as well.
                        var cloned = cardPageInfo.Card.Clone();
                        cloned.Replace(newCard);
                        cardPageInfo.SetCard(cloned, TagNameHelper.GetCardTagNameByCard(cloned));
                        cardPageInfo.Card.Replace(newCard);
                    }
                    continue;
                }
                var listPageInfo = pageInfo as ListPageInfo;
                if (listPageInfo != null)
                {
                    // Only a list opened right after the last card whose Key changed is checked.
                    if (!closedIndex.HasValue || closedIndex.Value != i - 1)
                    {
                        continue;
                    }
                    //check if last close card still has the same drilldown
                    //last card
                    cardPageInfo = pageAction.PageInfosManager.GetOpenedCard(i - 1);

                    // relation1 is the relation the list was opened with, read from the old card
                    // by RelationNo. relation2 is the one the reloaded card's field now selects,
                    // and different numbers mean the list no longer fits its card.
                    var cardItem1 = closedCard.GetCardItemByField(listPageInfo.HierarchyItem.FieldName);
                    var relation1 = cardItem1.Field.Relations[listPageInfo.HierarchyItem.RelationNo];
                    var relation2 = cardPageInfo.Card.GetCardItemByField(listPageInfo.HierarchyItem.FieldName).Relation;
                    if (relation1.No != relation2.No)
                    {
                        if (MNPlatform.Inst.PlatformType != MNPlatformType.Portal)
                        {
                            _ProgressView.Show(Strings.WARNING_TITLE, string.Format(Strings.WARNING_PREDEFINED_FILTER_CHANGED, CardTitleHelper.GetTitle(cardPageInfo.Card)));
                        }
                        new PageActionClose(pageAction.InitParams).Close(listPageInfo.Index, false);
                        // False makes ExecutePageActionReal skip the requested action.
                        return false;
                    }
                    //last filter
                    bool filterChanged = false;
                    var newFilters = FilterHelper.GetCardPredefinedFilters(cardPageInfo.Card, relation2);
                    foreach (var filter in listPageInfo.Filter.Predefined)
                    {
                        foreach (var newFilter in newFilters)
                        {
                            // Values are compared with GetReal. Each differing value is
                            // overwritten with the new one, and one refresh covers all changes.
                            if (filter.Field.Name == newFilter.Field.Name && filter.FieldValue.GetReal() != newFilter.FieldValue.GetReal())
                            {
                                filter.FieldValue.SetReal(newFilter.FieldValue.GetReal());
                                filterChanged = true;
                            }
                        }
                    }
                    if (filterChanged)
                    {
                        new PageActionRefresh(pageAction.InitParams).RefreshListSimple(listPageInfo);
                    }
                    continue;
                }
            }
            return true;
        }

        /// <summary>
        /// Only the listener reference is dropped; the other fields are kept.
        /// </summary>
        public void Destroy()
        {
            _ResultListener = null;
        }

        /// <summary>
        /// Records the synchronizer's reports for ExcutePageAction to inspect after
        /// SynchChangeLogItems returns. A later failure overwrites an earlier one, so only the last
        /// reported item and exception are kept.
        /// </summary>
        private class SynchResultListener : ISynchResultListener
        {
            public Exception ExceptionOfChangeLogItem { get; private set; }
            public VisibleChangeLogItem FailedChanglogItem { get; private set; }
            public Exception UnknownException { get; private set; }

            /// <summary>
            /// Supplies the page infos and init parameters used when a function call result
            /// arrives.
            /// </summary>
            public PageActionBase _PageAction;

            public SynchResultListener(PageActionBase pageAction)
            {
                _PageAction = pageAction;
            }

            /// <summary>
            /// Finish, change and cancel notifications need no handling here.
            /// </summary>
            void ISynchResultListener.OnSynchFinished(bool noItemsToSynch)
            {
            }

            void ISynchResultListener.OnSynchFailed(VisibleChangeLogItem changeLogItem, Exception ex)
            {
                FailedChanglogItem = changeLogItem;
                ExceptionOfChangeLogItem = ex;
            }

            void ISynchResultListener.OnSynchFailedUnknown(Exception ex)
            {
                UnknownException = ex;
            }

            /// <summary>
            /// Applies the return value of a synchronized function call to the matching card page.
            /// The search runs from the top of the page stack down to index 1 and uses only the
            /// first match. Items of other types, unsynchronized items and empty return values are
            /// ignored.
            /// </summary>
            void ISynchResultListener.OnSynchProgress(VisibleChangeLogItem changeLogItem, string functionCallReturnValue, int index, int count)
            {
                if (changeLogItem.Type != Offline.CLType.FunctionCall || !changeLogItem.IsStatusSynchronized || string.IsNullOrEmpty(functionCallReturnValue))
                {
                    return;
                }
                for (int i = _PageAction.PageInfosManager.GetOpenedCount() - 1; i > 0; i--)
                {
                    var cardPageInfo = _PageAction.PageInfosManager.GetOpened(i) as CardPageInfo;
                    if (cardPageInfo != null && cardPageInfo.Page.Name == changeLogItem.PageName && cardPageInfo.Card.OfflineCardId == changeLogItem.CardId)
                    {
                        new PageActionFieldControl(_PageAction.InitParams).Execute(i, functionCallReturnValue);
                        return;
                    }
                }
            }

            void ISynchResultListener.OnChangeLogItemsChanged(bool refresh, bool force)
            {
            }

            void ISynchResultListener.OnSynchCancelled()
            {
            }
        }
    }
}
