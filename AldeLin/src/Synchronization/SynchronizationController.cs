/*
 * Runs the offline synchronization page. It keeps two lists of change-log items: the full list and
 * the pending subset, meaning items whose IsForRevert is true. It shows one of them depending on
 * the pending-only toggle. Toolbar clicks, item clicks and keyboard shortcuts are routed to an
 * OfflineChangeSynchronizer (sync, revert, restart) and an OfflineChangeUploader (admin upload,
 * status refresh), both built in the constructor with this controller as their listener. Their
 * callbacks come back through the listener interfaces below to redraw the list, scroll to the
 * affected item and offer a configuration and data refresh, which RefreshAfterSync performs on a
 * background worker. While a background synchronizer runs, the page shows only a stop button until
 * IBackgroundSynchListener.OnFinished delivers the items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Card;
using AldeLin.Common;
using AldeLin.Database;
using AldeLin.Login;
using AldeLin.Model.Configuration;
using AldeLin.Offline;
using AldeLin.State;
using AldeLin.Utils;
using AldeLin.ViewModelController;
using AldeLin.Resources.Strings;
using AldeLin.Utils.BackgroundWorkHelper;
using AldeLin.Help;
using AldeLin.Shortcut;

namespace AldeLin.Synchronization
{
    /// <summary>
    /// The page controller is also the listener for sync results, upload results, repair actions
    /// and background sync, and the constructor registers it for all of these.
    /// </summary>
    public class SynchronizationController : PageControllerBase, ISynchResultListener, IUploadResultListener, ISyncRepairActionListener, IBackgroundSynchListener
    {
        /// <summary>
        /// Toolbar item ids: OnToolBarClicked matches the id the view passes back against these
        /// strings, so each value must stay distinct.
        /// </summary>
        private const string TOOLBAR_BUTTON_ID_PENDING_ONLY = "BUTTON_ID_PENDING_ONLY";
        private const string TOOLBAR_BUTTON_ID_SYNC = "BUTTON_ID_SYNC";
        private const string TOOLBAR_BUTTON_ID_DISMISS_ALL = "BUTTON_ID_DISMISS_ALL";
        private const string TOOLBAR_BUTTON_ID_STATUS_SYNC = "BUTTON_ID_SYNC_STATUS";
        private const string TOOLBAR_BUTTON_ID_UPLOAD_FOR_ADMIN = "BUTTON_ID_UPLOAD_FOR_ADMIN";
        private const string TOOLBAR_BUTTON_ID_CANCEL_BACKGROUND_SYNC = "BUTTON_ID_CANCEL";

        private ISynchronizationView _View;
        private IProgressView _ProgressView;
        private bool _Loaded;
        private bool _IsPendingOnly;
        private OfflineChangeSynchronizer _Synchronizer;
        private OfflineChangeUploader _Uploader;
        /// <summary>
        /// Items whose IsForRevert is true. SetChangeLogItems rebuilds this list, RemoveNotPendings
        /// prunes it, and it is the list sent to admin upload and searched by
        /// CheckRevertableModificationsOnCard.
        /// </summary>
        private List<VisibleChangeLogItem> _PendingOnlyChangeLogItems;
        /// <summary>
        /// The full list. Null means it is not loaded, which makes DisplaySyncItems fetch it in the
        /// background when the full view is requested.
        /// </summary>
        private List<VisibleChangeLogItem> _AllChangeLogItems;
        /// <summary>
        /// Set by SetGoOnlineInProgress; when true, Destroy does not restart background
        /// synchronization.
        /// </summary>
        private bool _IsGoOnlineInProgress;
        private ISynchActionListener _ActionListener;

        /// <summary>
        /// This is the list currently shown, so indices found in it match the view rows used by
        /// ScrollToChangeLog.
        /// </summary>
        private List<VisibleChangeLogItem> VisibleChangeLogItems
        {
            get { return _IsPendingOnly ? _PendingOnlyChangeLogItems : _AllChangeLogItems; }
        }

        /// <summary>
        /// pendingOnlyVisibleChangeLogItems says whether the passed list is already the pending
        /// subset, while isPendingOnlySet is the initial state of the toggle. The steps run in a
        /// fixed order: attach, toolbar, helpers, then items.
        /// </summary>
        public SynchronizationController(ISynchronizationView view, IProgressView progressView, IList<VisibleChangeLogItem> visibleChangeLogItems, bool pendingOnlyVisibleChangeLogItems, ISynchActionListener actionListener, bool isPendingOnlySet)
            : base(view)
        {
            _View = view;
            _ProgressView = progressView;
            _ActionListener = actionListener;
            _IsPendingOnly = isPendingOnlySet;
            _View.SetToolBarClicked(OnToolBarClicked);
            _View.SetItemClicked(OnItemClicked);
            // AttachUI registers this controller in three listener roles. Its result says whether
            // a background sync is running, and that decides both the toolbar and whether the
            // passed items are used.
            bool isBackgroundSyncInProgress = BackgroundSynchronizer.Instance.AttachUI(this, this, this);
            _View.SetToolBarItems(CollectToolbarItems(isPendingOnlySet, isBackgroundSyncInProgress));
            _View.SetOnLoadedDelegate(OnLoaded);
            _Uploader = new OfflineChangeUploader(this, progressView);
            // The synchronizer takes the uploader, so the uploader is built first. Both must exist
            // before SetChangeLogItems below, because that method forwards the list to the
            // synchronizer.
            _Synchronizer = new OfflineChangeSynchronizer(this, progressView, _Uploader);
            if (isBackgroundSyncInProgress)
            {
                // Empty lists rather than null keep DisplaySyncItems from starting a download
                // while the background sync runs; OnFinished replaces them later.
                _AllChangeLogItems = new List<VisibleChangeLogItem>();
                _PendingOnlyChangeLogItems = new List<VisibleChangeLogItem>();
                _View.SetBackgroundSyncInProgress(true);
            }
            else
            {
                SetChangeLogItems(visibleChangeLogItems, pendingOnlyVisibleChangeLogItems);
            }

            _HelpType = HelpType.Sync;
        }

        /// <summary>
        /// The view may raise its loaded event more than once, and the flag limits the startup
        /// prompts to the first time.
        /// </summary>
        private void OnLoaded()
        {
            if (_Loaded)
            {
                return;
            }

            // AskEnablingBackgroundSync runs directly when no background error is stored, or after
            // the error box is closed, so the two dialogs never overlap. After a
            // login-mode-changed error it is not asked at all.
            ShowLastError(AskEnablingBackgroundSync);

            _Loaded = true;
        }

        /// <summary>
        /// While a background sync runs, the toolbar holds only the stop button. Otherwise it holds
        /// the pending-only toggle, synchronize, the two admin buttons when OfflineAdminEnabled is
        /// set, and dismiss all, which makes 5 items with admin enabled and 3 without.
        /// </summary>
        private IList<MNMenuItem> CollectToolbarItems(bool isPendingOnlySet, bool isBackgroundSyncInProgress)
        {
            var items = new List<MNMenuItem>();
            
            if (isBackgroundSyncInProgress)
            {
                items.Add(new MNMenuItem(TOOLBAR_BUTTON_ID_CANCEL_BACKGROUND_SYNC, Strings.STOP_BUTTON_TEXT, ResourceHelper.CreateImageId("syn_cancel")));
                return items;
            }

            items.Add(new MNMenuItem(TOOLBAR_BUTTON_ID_PENDING_ONLY, Strings.SYNCH_LIST_TOOLBAR_ONLY_WAIT, GetPendingOnlyImage(isPendingOnlySet)));
            items.Add(new MNMenuItem(TOOLBAR_BUTTON_ID_SYNC, Strings.SYNCH_LIST_TOOLBAR_SYNCHRONIZE, ResourceHelper.CreateImageId("start_sync")));
            if (SessionManager.Instance.GeneralSetting.OfflineAdminEnabled)
            {
                items.Add(new MNMenuItem(TOOLBAR_BUTTON_ID_STATUS_SYNC, Strings.MENU_OFFLINE_ADMIN_STATE_SYNC, ResourceHelper.CreateImageId("status_sync")));
                items.Add(new MNMenuItem(TOOLBAR_BUTTON_ID_UPLOAD_FOR_ADMIN, Strings.MENU_OFFLINE_UPLOAD_FOR_ADMIN, ResourceHelper.CreateImageId("start_sync_svr")));
            }
            items.Add(new MNMenuItem(TOOLBAR_BUTTON_ID_DISMISS_ALL, Strings.SYNCH_LIST_TOOLBAR_DISMISS_ALL, ResourceHelper.CreateImageId("revert_all")));
            return items;
        }

        /// <summary>
        /// Chooses the on or off icon so that the toggle button reflects the current state.
        /// </summary>
        private static string GetPendingOnlyImage(bool pendingOnly)
        {
            return pendingOnly ? ResourceHelper.CreateImageId("pending_only_on") : ResourceHelper.CreateImageId("pending_only_off");
        }

        public override string GetTitle()
        {
            return Strings.OFFLINE_SYNC_TITLE;
        }

        /// <summary>
        /// The pending view always shows its list as it is, and the full view shows its list once
        /// loaded. Otherwise the full list is fetched on a worker, and OnChangeLogItemsLoaded
        /// stores it through SetChangeLogItems, which calls back here with a non-null list.
        /// </summary>
        public void DisplaySyncItems()
        {
            if (_IsPendingOnly)
            {
                _View.SetChangeLogItems(_PendingOnlyChangeLogItems);
                return;
            }

            if (_AllChangeLogItems != null)
            {
                _View.SetChangeLogItems(_AllChangeLogItems);
                return;
            }

            BackgroundWorkStarter.StartWithRet(_ProgressView, DownloadAllChangeLogItems,
                    (ex, res) => OnChangeLogItemsLoaded(ex, res));
        }

        /// <summary>
        /// Runs inside the background worker and writes its wait text to the progress view it is
        /// given, not to the field.
        /// </summary>
        private IList<VisibleChangeLogItem> DownloadAllChangeLogItems(IProgressView progressView)
        {
            progressView.ProgressMessage = Strings.PLEASE_WAIT;
            IList<VisibleChangeLogItem> changeLogItems = new ChangeLogItemLoader().LoadChangeLogItems(UploadNeededType.UploadedNeeded);
            return changeLogItems;
        }
        
        /// <summary>
        /// On error the current lists stay untouched. Otherwise false marks the result as the full
        /// list, so the pending subset is derived from it.
        /// </summary>
        private void OnChangeLogItemsLoaded(Exception ex, IList<VisibleChangeLogItem> changeLogItems)
        {
            if (ex != null)
            {
                ErrorHelper.ShowError(ex);
                return;
            }
            SetChangeLogItems(changeLogItems, false);
        }

        /// <summary>
        /// The button image is updated before the redraw, so the icon and the shown list switch
        /// together.
        /// </summary>
        private void OnPendingOnlyClicked()
        {
            _IsPendingOnly = !_IsPendingOnly;
            _View.SetToolbarItemImage(TOOLBAR_BUTTON_ID_PENDING_ONLY, GetPendingOnlyImage(_IsPendingOnly));
            DisplaySyncItems();
        }

        /// <summary>
        /// Ids not listed here are ignored.
        /// </summary>
        public void OnToolBarClicked(string id, MNRect rect, bool? yesAnswered)
        {
            if (id == TOOLBAR_BUTTON_ID_PENDING_ONLY)
            {
                OnPendingOnlyClicked();
            }
            else if (id == TOOLBAR_BUTTON_ID_SYNC)
            {
                OnSynchronizeClicked();
            }
            else if (id == TOOLBAR_BUTTON_ID_DISMISS_ALL)
            {
                OnDismissAllClicked();
            }
            else if (id == TOOLBAR_BUTTON_ID_STATUS_SYNC)
            {
                OnStatusRefresh();
            }
            else if (id == TOOLBAR_BUTTON_ID_UPLOAD_FOR_ADMIN)
            {
                UploadForAdmin(false);
            }
            else if (id == TOOLBAR_BUTTON_ID_CANCEL_BACKGROUND_SYNC)
            {
                OnCancelClicked();
            }
        }

        /// <summary>
        /// Walks backwards so that RemoveAt never shifts an index still to be visited. For example,
        /// [A for revert, B not, C for revert] becomes [A, C]. The return value is true when the
        /// pending view was redrawn here, so callers redraw themselves only on false.
        /// </summary>
        private bool RemoveNotPendings()
        {
            for (int i = _PendingOnlyChangeLogItems.Count - 1; i >= 0; i--)
            {
                if (!_PendingOnlyChangeLogItems[i].IsForRevert)
                {
                    _PendingOnlyChangeLogItems.RemoveAt(i);
                }
            }

            if (_IsPendingOnly)
            {
                DisplaySyncItems();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Progress and the outcome arrive later through the ISynchResultListener methods of this
        /// class.
        /// </summary>
        private void OnSynchronizeClicked()
        {
            _Synchronizer.SynchChangeLogItems(true);
        }

        /// <summary>
        /// The question is asked only when at least one item in the synchronizer's list is neither
        /// synchronized nor dismissed; otherwise the click does nothing.
        /// </summary>
        private void OnDismissAllClicked()
        {
            if (_Synchronizer.ChangeLogItems.Where(cli => !cli.IsStatusSynchronized && !cli.IsStatusDismissed).Count() == 0)
            {
                return;
            }
            MNPlatform.Inst.MessageBoxHelper.ShowYesNoQuestion(Strings.WARNING_TITLE, Strings.SYNC_REVERT_ALL_QUESTION,
                yes =>
                {
                    if (yes)
                    {
                        RevertAll(false);
                    }
                });
        }

        /// <summary>
        /// The flag is forwarded to the synchronizer. The same-named parameter of
        /// OnChangeLogItemsChanged decides whether RefreshAfterSync then runs without asking.
        /// Afterwards the list is redrawn and the action listener gets OnSyncCloseReopened.
        /// </summary>
        private void RevertAll(bool callRefreshAfterFinished)
        {
            _Synchronizer.RevertChangeLogItems(null, false, callRefreshAfterFinished);
            DisplaySyncItems();
            _ActionListener.OnSyncCloseReopened();
        }

        /// <summary>
        /// These items can be dismissed, which reverts this single item after confirmation: items
        /// not yet synchronized, errors of type Deleted, and errors or warnings on function calls,
        /// blob uploads or deletions, or open and close events. For example, a FunctionCall warning
        /// is dismissable, while an Update warning falls through to reopening the failed pages.
        /// Synchronized items do nothing.
        /// </summary>
        private void OnItemClicked(VisibleChangeLogItem item)
        {
            if ((item.IsStatusNotSynchronized) ||
                (item.IsStatusError && item.ErrorType == CLErrorType.Deleted) ||
                ((item.IsStatusError || item.IsStatusWarning) &&
                   (item.Type == CLType.FunctionCall
                    || item.Type == CLType.BlobUpload
                    || item.Type == CLType.BlobDeletion
                    || item.Type == CLType.OnOpen
                    || item.Type == CLType.OnClose
                    )))
            {
                MNPlatform.Inst.MessageBoxHelper.ShowYesNoQuestion(
                Strings.WARNING_TITLE,
                Strings.SYNCH_LIST_DISMISS_ITEM_WARNING,
                yes =>
                {
                    if (yes)
                    {
                        _Synchronizer.RevertChangeLogItems(item, false, false);
                    }
                });
            }
            else if (item.IsStatusError || item.IsStatusWarning)
            {
                _ActionListener.CreatePageActionStarter().ReopenFailedSyncPages(item);
            }
        }

        /// <summary>
        /// The normal toolbar returns at once; stopping the synchronizer and reloading the items
        /// happen on a worker so the UI is not blocked.
        /// </summary>
        private void OnCancelClicked()
        {
            _View.SetBackgroundSyncInProgress(false);
            _View.SetToolBarItems(CollectToolbarItems(_IsPendingOnly, false));

            BackgroundWorkStarter.StartWithRet(_ProgressView, Cancelling,
                (ex, ret) => OnCancellingFinished(ex, ret));
        }

        /// <summary>
        /// Stops and detaches the background synchronizer before loading, so the reloaded full list
        /// replaces the empty lists set up in the constructor.
        /// </summary>
        private IList<VisibleChangeLogItem> Cancelling(IProgressView progressView)
        {
            progressView.ProgressMessage = Strings.PLEASE_WAIT;

            BackgroundSynchronizer.Instance.Stop(true, false);
            BackgroundSynchronizer.Instance.DetachUI();

            IList<VisibleChangeLogItem> allChangeLogItems = new ChangeLogItemLoader().LoadChangeLogItems(UploadNeededType.UploadedNeeded);
            return allChangeLogItems;
        }

        /// <summary>
        /// Like OnChangeLogItemsLoaded: an error leaves the lists alone, and success stores the
        /// result as the full list.
        /// </summary>
        private void OnCancellingFinished(Exception ex, IList<VisibleChangeLogItem> changeLogItems)
        {
            if (ex != null)
            {
                ErrorHelper.ShowError(ex);
                return;
            }
            SetChangeLogItems(changeLogItems, false);
        }

        /// <summary>
        /// The synchronizer receives the list passed in, while the controller keeps its own copies.
        /// With pendingOnly true the list becomes the pending subset and the full list is set to
        /// null, so switching to the full view reloads it. Otherwise, for example, [A for revert, B
        /// not] gives full [A, B] and pending [A]. It always ends by redrawing.
        /// </summary>
        private void SetChangeLogItems(IList<VisibleChangeLogItem> changeLogItems, bool pendingOnly)
        {
            _Synchronizer.SetChangeLogItems(changeLogItems);

            //Displayed changelogitems and pendingonly changelogitems
            if (pendingOnly)
            {
                _PendingOnlyChangeLogItems = new List<VisibleChangeLogItem>(changeLogItems);
                _AllChangeLogItems = null;
            }
            else
            {
                _AllChangeLogItems = new List<VisibleChangeLogItem>(changeLogItems);
                _PendingOnlyChangeLogItems = changeLogItems.Where(cli => cli.IsForRevert).ToList();
            }

            DisplaySyncItems();
        }

        #region ISynchResultListener implementation

        /// <summary>
        /// The pending list is pruned only when something was synchronized. With no changes, only
        /// the plain "no changes" message leads into the refresh question.
        /// </summary>
        void ISynchResultListener.OnSynchFinished(bool noItemsToSynch)
        {
            ConnectionStateManager.Inst.OnSyncFinishedSuccessfully();
            string title = Strings.OFFLINE_SYNC_TITLE;
            string message;
            if (noItemsToSynch)
            {
                message = Strings.OFFLINE_SYNC_FINISHED_NO_CHANGES;
            }
            else
            {
                message = Strings.OFFLINE_SYNC_FINISHED_OK;
                RemoveNotPendings();
            }

            // Queued with BeginInvoke instead of being shown within this callback; isSync true
            // shows the message before any refresh.
            MNPlatform.Inst.BeginInvoke.Invoke(() =>
            {
                CallRefreshAfterSync(title, message, true, !noItemsToSynch);
            });
        }

        /// <summary>
        /// The list is redrawn once: RemoveNotPendings redraws the pending view itself, and
        /// otherwise DisplaySyncItems does it here.
        /// </summary>
        void ISynchResultListener.OnSynchFailed(VisibleChangeLogItem changeLogItem, Exception ex)
        {
            ConnectionStateManager.Inst.OnSyncErrorOccured(ex, changeLogItem);

            if (!RemoveNotPendings())
            {
                DisplaySyncItems();
            }

            //Show Error in messageBox
            string exMessage;
            int LIMIT = 150;
            // On Win8 an error text longer than 150 characters is cut by StringHelper.Truncate at
            // the limit and gets "..." appended; other platforms show it whole.
            if (MNPlatform.Inst.PlatformType == MNPlatformType.Win8 && changeLogItem.ErrorText.Length > LIMIT)
            {
                exMessage = StringHelper.Truncate(changeLogItem.ErrorText, LIMIT) + "...";
            }
            else
            {
                exMessage = changeLogItem.ErrorText;
            }

            ScrollToChangeLog(changeLogItem);

            // With offline admin, if the failing item was not uploaded or any pending item is
            // still NotSynchronized, the user is offered an admin upload with refreshPossible
            // true. Declining leads to the refresh question without the error text.
            if (SessionManager.Instance.GeneralSetting.OfflineAdminEnabled)
            {
                if (!changeLogItem.IsUploaded || _PendingOnlyChangeLogItems.Any(cli => cli.Status == CLStatus.NotSynchronized))
                {
                    MNPlatform.Inst.MessageBoxHelper.ShowYesNoQuestion(Strings.OFFLINE_SYNC_TITLE,
                        Strings.OFFLINE_SYNC_FINISHED_ERROR + "\r\n" + exMessage + "\r\n" + Strings.OFFLINE_ADMIN_ASK_UPLOAD_MODIFICATION,
                        yes =>
                        {
                            if (yes)
                            {
                                UploadForAdmin(true);
                            }
                            else
                            {
                                CallRefreshAfterSyncError(null);
                            }
                        });
                    return;
                }
            }

            CallRefreshAfterSyncError(Strings.OFFLINE_SYNC_FINISHED_ERROR + "\r\n" + exMessage);
        }

        /// <summary>
        /// Scrolls to the first visible item still for revert. A config-changed exception gets its
        /// own question, and a CancelledException shows nothing.
        /// </summary>
        void ISynchResultListener.OnSynchFailedUnknown(Exception ex)
        {
            RemoveNotPendings();
            ScrollToChangeLog(VisibleChangeLogItems.FirstOrDefault(cli => cli.IsForRevert));

            if (!HandleConfigChangedException(ex) && !(ex is CancelledException))
            {
                ErrorHelper.ShowError(ex);
            }
        }

        /// <summary>
        /// Sync progress redraws every 10th item and the last one. For example, with count 25 it
        /// redraws at index 0, 10, 20 and 24.
        /// </summary>
        void ISynchResultListener.OnSynchProgress(VisibleChangeLogItem changeLogItem, string functionCallReturnValue, int index, int count)
        {
            OnSynchProgress(changeLogItem, index, count, 10);
        }

        /// <summary>
        /// A null skipCount, as used for upload progress, redraws on every item. On the last item
        /// the scroll is skipped in the pending view.
        /// </summary>
        private void OnSynchProgress(VisibleChangeLogItem changeLogItem, int index, int count, int? skipCount)
        {
            bool finished = index == count - 1;
            if (skipCount.HasValue && !finished && index % skipCount.Value != 0)
            {
                return;
            }

            DisplaySyncItems();
            if (!finished || !_IsPendingOnly)
            {
                ScrollToChangeLog(changeLogItem);
            }
        }

        /// <summary>
        /// With refresh and callRefreshAfterFinished set, the refresh starts without asking.
        /// Otherwise the question comes only once no pending item remains unsynchronized and
        /// undismissed, and isSync false means no message box precedes it.
        /// </summary>
        void ISynchResultListener.OnChangeLogItemsChanged(bool refresh, bool callRefreshAfterFinished)
        {
            if (!RemoveNotPendings())
            {
                DisplaySyncItems();
            }

            ConnectionStateManager.Inst.OnChangeLogItemsChanged();

            if (!refresh)
            {
                return;
            }

            if (callRefreshAfterFinished)
            {
                RefreshAfterSync();
            }
            else
            {
                if (_PendingOnlyChangeLogItems.Any(vci => !vci.IsStatusSynchronized && !vci.IsStatusDismissed))
                {
                    return;
                }

                CallRefreshAfterSync(Strings.OFFLINE_DOWNLOAD_DATA_MESSAGE_TITLE, null, false, false);
            }
        }

        void ISynchResultListener.OnSynchCancelled()
        {
        }

        /// <summary>
        /// A stored YES or NO answer replaces the question. After a sync the message is still
        /// shown, then a refresh follows only for YES; outside a sync YES refreshes silently and NO
        /// does nothing. With nothing stored, a question with a remember checkbox is shown, and a
        /// ticked box saves the answer for next time.
        /// </summary>
        private void CallRefreshAfterSync(string title, string message, bool isSync, bool synched)
        {
            var dontAskRefresh = DontAskOrRememberHelper.LoadSetting(DontAskOrRememberHelper.Id.DownloadAfterUpload);
            if (dontAskRefresh == AnswerStored.YES || dontAskRefresh == AnswerStored.NO)
            {
                if (isSync)
                {
                    MNPlatform.Inst.MessageBoxHelper.Show(title, message, () =>
                    {
                        if (dontAskRefresh == AnswerStored.YES)
                        {
                            RefreshAfterSync();
                        }
                    });
                }
                else if (dontAskRefresh == AnswerStored.YES)
                {
                    RefreshAfterSync();
                }
            }
            else
            {
                MNPlatform.Inst.MessageBoxHelper.ShowQuestionWithCheckbox(title,
                     isSync ? string.Format("{0}\n{1}", message, Strings.OFFLINE_DOWNLOAD_DATA_REFRESH) : Strings.OFFLINE_DOWNLOAD_DATA_REFRESH, Strings.QUESTION_DIALOG_REMEMBER, false,
                      (ok, isChecked) =>
                      {
                          if (isChecked)
                          {
                              DontAskOrRememberHelper.SaveSetting(DontAskOrRememberHelper.Id.DownloadAfterUpload, ok);
                          }
                          if (ok)
                          {
                              RefreshAfterSync();
                          }
                      });
            }
        }

        /// <summary>
        /// Always asks and ignores any stored answer. A null or empty prefix shows the refresh
        /// question alone; otherwise the prefix comes first on its own line.
        /// </summary>
        private void CallRefreshAfterSyncError(string messagePrefix)
        {
            string question;
            if (string.IsNullOrEmpty(messagePrefix))
            {
                question = Strings.OFFLINE_DOWNLOAD_DATA_REFRESH;
            }
            else
            {
                question = messagePrefix + "\r\n" + Strings.OFFLINE_DOWNLOAD_DATA_REFRESH;
            }

            MNPlatform.Inst.MessageBoxHelper.ShowYesNoQuestion(Strings.OFFLINE_SYNC_TITLE, question,
                yes =>
                {
                    if (yes)
                    {
                        RefreshAfterSync();
                    }
                });
        }

        /// <summary>
        /// Scrolls to the first row whose item compares equal with ==. A null or missing item
        /// leaves the view where it is.
        /// </summary>
        private void ScrollToChangeLog(VisibleChangeLogItem changeLogItem)
        {
            for (int i = 0; i < VisibleChangeLogItems.Count; i++)
            {
                if (VisibleChangeLogItems[i] == changeLogItem)
                {
                    _View.ScrollTo(i);
                    return;
                }
            }
        }

        #endregion

        #region ISyncRepairActionListener implementation

        /// <summary>
        /// Passes the repaired values and online key straight to the synchronizer.
        /// </summary>
        void ISyncRepairActionListener.OnRestart(ChangeLogItem changeLogItem, IList<ChangeLogModifiedValue> modifiedValues, string onlineKey)
        {
            _Synchronizer.Restart(changeLogItem, modifiedValues, onlineKey);
        }

        void ISyncRepairActionListener.OnUpload()
        {
            UploadForAdmin(false);
        }

        /// <summary>
        /// An item that created the card reverts all of that card's changes without asking. When
        /// other pending changes exist on the card, the user chooses, and the answer becomes the
        /// all flag; answering no still reverts this item alone. Otherwise only this item is
        /// reverted.
        /// </summary>
        void ISyncRepairActionListener.OnRevert(ChangeLogItem changeLogItem)
        {
            RevertableModifications revertableModifications = CheckRevertableModificationsOnCard(changeLogItem);

            if (revertableModifications == RevertableModifications.Creation)
            {
                //offline created the card, revert changes
                HandleRevert(changeLogItem, true);
            }
            else if (revertableModifications == RevertableModifications.OtherExist)
            {
                MNPlatform.Inst.MessageBoxHelper.ShowYesNoQuestion(Strings.WARNING_TITLE, Strings.REVERT_EVERY_CARD_CHANGES_QUESTION,
                    yes =>
                    {
                        HandleRevert(changeLogItem, yes);
                    }
                );
            }
            else
            {
                HandleRevert(changeLogItem, false);
            }
        }

        #endregion

        /// <summary>
        /// The user first confirms reverting at all, and then the same three-way choice as in
        /// OnRevert applies to the item carried by the exception.
        /// </summary>
        public void HandleReopeningRevert(SynchronizationReopeningException ex)
        {
            MNPlatform.Inst.MessageBoxHelper.ShowYesNoQuestion(Strings.ERROR_TITLE, string.Format("{0}\n\n{1}", ex.Message, Strings.SYNC_REVERT_DURING_REOPENING_QUESTION),
                delegate(bool yes)
                {
                    if (!yes)
                    {
                        return;
                    }

                    RevertableModifications revertableModifications = CheckRevertableModificationsOnCard(ex.ChangeLogItem);
                    if (revertableModifications == RevertableModifications.Creation)
                    {
                        //offline created the card, revert all changes
                        HandleRevert(ex.ChangeLogItem, true);
                    }
                    else if (revertableModifications == RevertableModifications.OtherExist)
                    {
                        MNPlatform.Inst.MessageBoxHelper.ShowYesNoQuestion(Strings.OFFLINE_SYNC_TITLE, Strings.REVERT_EVERY_CARD_CHANGES_QUESTION,
                            yes2 =>
                            {
                                HandleRevert(ex.ChangeLogItem, yes2);
                            }
                        );
                    }
                    else
                    {
                        HandleRevert(ex.ChangeLogItem, false);
                    }
                });
        }

        /// <summary>
        /// The third argument is false, the position where RevertAll passes its
        /// callRefreshAfterFinished.
        /// </summary>
        private void HandleRevert(ChangeLogItem changeLogItem, bool all)
        {
            _Synchronizer.RevertChangeLogItems(changeLogItem, all, false);
        }

        /// <summary>
        /// Creation wins first. OtherExist means another pending item with a different Id, the same
        /// PageName and the same CardId is in error, warning or not-synchronized state and has one
        /// of the listed types. For example, Update item 7 on card 42 of page X plus a failed
        /// FunctionCall item 9 on X/42 gives OtherExist.
        /// </summary>
        private RevertableModifications CheckRevertableModificationsOnCard(ChangeLogItem changeLogItem)
        {
            if (changeLogItem.Type == CLType.Creation)
            {
                return RevertableModifications.Creation;
            }
            if (_PendingOnlyChangeLogItems.Any(vcli =>
                    (vcli.IsStatusError || vcli.IsStatusWarning || vcli.IsStatusNotSynchronized) &&
                    (vcli.Type == CLType.Update
                    || vcli.Type == CLType.Deletion
                    || vcli.Type == CLType.BlobDeletion
                    || vcli.Type == CLType.BlobUpload
                    || vcli.Type == CLType.FunctionCall
                    || vcli.Type == CLType.OnOpen
                    || vcli.Type == CLType.OnClose) &&
                    vcli.Id != changeLogItem.Id &&
                    vcli.PageName == changeLogItem.PageName &&
                    vcli.CardId.Value == changeLogItem.CardId.Value))
            {
                return RevertableModifications.OtherExist;
            }

            return RevertableModifications.NoOther;
        }

        /// <summary>
        /// Same flow as the public overload, but it first calls OnSyncCloseReopened and takes the
        /// item as a separate argument.
        /// </summary>
        private void HandleReopeningRevert(Exception ex, VisibleChangeLogItem changeLogItem)
        {
            _ActionListener.OnSyncCloseReopened();

            MNPlatform.Inst.MessageBoxHelper.ShowYesNoQuestion(Strings.ERROR_TITLE, string.Format("{0}\n\n{1}", ex.Message, Strings.SYNC_REVERT_DURING_REOPENING_QUESTION),
                delegate(bool yes)
                {
                    if (!yes)
                    {
                        return;
                    }

                    RevertableModifications revertableModifications = CheckRevertableModificationsOnCard(changeLogItem);
                    if (revertableModifications == RevertableModifications.Creation)
                    {
                        //offline created the card, revert all changes
                        HandleRevert(changeLogItem, true);
                    }
                    else if (revertableModifications == RevertableModifications.OtherExist)
                    {
                        MNPlatform.Inst.MessageBoxHelper.ShowYesNoQuestion(Strings.OFFLINE_SYNC_TITLE, Strings.REVERT_EVERY_CARD_CHANGES_QUESTION,
                            yes2 =>
                            {
                                HandleRevert(changeLogItem, yes2);
                            }
                        );
                    }
                    else
                    {
                        HandleRevert(changeLogItem, false);
                    }
                });
        }

        private enum RevertableModifications
        {
            NoOther,
            OtherExist,
            Creation
        }

        /// <summary>
        /// Platforms with a full page menu get the common items. Others get help and, with
        /// shortcuts enabled, shortcuts, and OnMainMenuItemClicked handles both ids.
        /// </summary>
        public override List<MNMenuItem> GetMainMenuItems()
        {
            var menuItems = new List<MNMenuItem>();

            if (MNPlatform.Inst.PlatformBehavior.FullMenuOnPage)
            {
                menuItems.AddRange(GetCommonMenuItems());
            }
            else
            {
                menuItems.Add(new MNMenuItem("MENU_HELP", Strings.MENU_HELP));
                if (IsShortcutEnabled)
                {
                    menuItems.Add(new MNMenuItem("MENU_SHORTCUT", Strings.MENU_SHORTCUT));
                }
            }

            return menuItems;
        }

        public override void OnMainMenuItemClicked(string id)
        {
            if (id == "MENU_HELP")
            {
                ShowHelp(_HelpType);
            }
            else if (id == "MENU_SHORTCUT")
            {
                ShowShortcut(ShortcutPageType.SynchronizationList, null);
            }
            else
            {
                // Ids other than help and shortcut are handed to the action listener.
                _ActionListener.OnMainMenuItemClicked(id);
            }
        }

        public override string GetPageImagePath()
        {
            return ResourceHelper.CreateImageId("syn_icon");
        }

        /// <summary>
        /// Only the pending-only toggle is saved as page state.
        /// </summary>
        internal SynchronizationState GetState()
        {
            return new SynchronizationState
            {
                IsPendingOnlySet = _IsPendingOnly
            };
        }

        private void RefreshAfterSync()
        {
            // The refresh runs on a worker, and OnRefreshFinished applies its result on
            // completion.
            BackgroundWorkStarter.StartWithRet(_ProgressView, p => Refresh(p), (ex, ret) => OnRefreshFinished(ex, ret));
        }


        /// <summary>
        /// Carries the worker's results to the completion callback in one object.
        /// </summary>
        private class RefreshResult
        {
            public IList<Page> Pages { get; set; }
            public IList<VisibleChangeLogItem> ChangeLogItems { get; set; }
            public DatabaseType ActiveLiveDbType { get; set; }
        }

        /// <summary>
        /// Logs in again with a refresh goal matching the current offline or online state, then
        /// reads the active live database type and reloads the full change list.
        /// </summary>
        private RefreshResult Refresh(IProgressView progressView)
        {
            progressView.ProgressMessage = Strings.LOGIN_AUTHENTICATION;
            ConfigurationDownloader confDownloader = new ConfigurationDownloader(progressView, SessionManager.Instance.LoginConfiguration, SessionManager.Instance.O365AuthResult);
            IList<Page> pages = confDownloader.Login(new LoginInfo(ConnectionStateManager.Inst.IsOffline ? LoginGoal.RefreshOffline : LoginGoal.RefreshOnline,
                ConnectionStateManager.Inst.CurrentConnectionMode, true, SessionManager.Instance.GeneralSetting.ConnectionMode));

            DatabaseType activeLiveDbType = DatabaseManagerCommon.GetActiveLiveDbType();

            IList<VisibleChangeLogItem> allChangeLogItems = new ChangeLogItemLoader().LoadChangeLogItems(UploadNeededType.UploadedNeeded);
            return new RefreshResult
            {
                Pages = pages,
                ChangeLogItems = allChangeLogItems,
                ActiveLiveDbType = activeLiveDbType
            };
        }

        /// <summary>
        /// A changed login mode offers a logout. A ConfigLoadedException shows its inner
        /// exception's message as a warning, and any other error goes to ErrorHelper.
        /// </summary>
        private void OnRefreshFinished(Exception ex, RefreshResult res)
        {
            if (ex != null)
            {
                if (ex is ConfigurationDownloader.LoginModeChangedException)
                {                        
                    MNPlatform.Inst.MessageBoxHelper.ShowYesNoQuestion(Strings.WARNING_TITLE, Strings.ERROR_LOGIN_MODE_CHANGED, x => { if (x) { _ActionListener.OnSyncLogout(); } });
                }
                else if (ex is ConfigLoadedException)
                {
                    MNPlatform.Inst.MessageBoxHelper.ShowWarning(ex.InnerException.Message);
                }
                else
                {
                    ErrorHelper.ShowError(ex);
                }
            }
            else
            {
                // Stores the reloaded items as the full list; the session is rebuilt below only
                // when the login returned a page list other than the current one.
                SetChangeLogItems(res.ChangeLogItems, false);
                DisplaySyncItems();

                // The != compares list references, so a new list object counts as a change even
                // with equal contents.
                if (res.Pages != null && res.Pages != SessionManager.Instance.Configuration.Pages)
                {
                    // Read into a local before Recreate, whose other arguments also come from the
                    // current session.
                    O365AuthResult o365AuthResult = SessionManager.Instance.O365AuthResult;
                    SessionManager.Recreate(new Configuration(res.Pages), SessionManager.Instance.SettingsByLogin.GetUserInfo(), SessionManager.Instance.SettingsByLogin.LoadGeneralSetting(), res.ActiveLiveDbType, o365AuthResult, true);

                    if (MNPlatform.Inst.PlatformBehavior.IsGPSSupported)
                    {
                        SessionManager.Instance.GPSTrackingManager.Start(true);
                    }

                    // The JavaScript engine is re-initialized with the new pages only while
                    // offline and where the platform supports it.
                    if (ConnectionStateManager.Inst.IsOffline && MNPlatform.Inst.PlatformBehavior.IsJSSupported)
                    {
                        SessionManager.Instance.JavaScriptExecutor.InitEngine(res.Pages, ConnectionStateManager.Inst.CurrentConnectionMode, false);
                    }
                    _ActionListener.OnSyncRefreshFinished();
                    ConnectionStateManager.Inst.OnChangeLogItemsChanged();
                }
            }
        }

        protected override void OnCloseClicked()
        {
            _ActionListener.OnSyncClosed();
        }

        /// <summary>
        /// When neither shortcuts nor close on Enter/Esc are enabled, the key is not handled. The
        /// global Cancel shortcut closes the page even if only close on Enter/Esc is enabled. Page
        /// shortcuts need shortcuts enabled.
        /// </summary>
        public override bool OnKeyUp(int key)
        {
            if (!IsShortcutEnabled && !IsCloseWindowOnEnterEscEnabled)
            {
                return false;
            }

            var globalShotcut = SessionManager.Instance.ShortcutSettingsManager.GetGlobal(key);
            if (globalShotcut.HasValue && globalShotcut.Value == GlobalShortcut.Cancel)
            {
                _ActionListener.OnSyncClosed();
                return true;
            }

            if (!IsShortcutEnabled)
            {
                return false;
            }

            var syncShortcut = SessionManager.Instance.ShortcutSettingsManager.GetSynchronization(key);
            if (syncShortcut.HasValue)
            {
                bool isOfflineAdminEnabled = SessionManager.Instance.GeneralSetting.OfflineAdminEnabled;
                switch (syncShortcut.Value)
                {
                    case SynchronizationListShortcut.DismissAll:
                        OnDismissAllClicked();
                        break;
                    case SynchronizationListShortcut.PendingOnly:
                        OnPendingOnlyClicked();
                        break;
                    // Admin-only actions do nothing without offline admin, yet the key still
                    // counts as handled.
                    case SynchronizationListShortcut.StatusRefresh:
                        if (isOfflineAdminEnabled)
                            OnStatusRefresh();
                        break;
                    case SynchronizationListShortcut.Synchronize:
                        OnSynchronizeClicked();
                        break;
                    case SynchronizationListShortcut.UploadForAdmin:
                        if (isOfflineAdminEnabled)
                            UploadForAdmin(false);
                        break;
                    default:
                        return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// With shortcuts enabled, the first row gets focus for keyboard navigation.
        /// </summary>
        public override void SetPageFocus()
        {
            base.SetPageFocus();
            if (IsShortcutEnabled)
            {
                _View.SetRowFocus(0);
            }
        }

        /// <summary>
        /// Mirrors SetPageFocus: the row focus is removed only when shortcuts are enabled.
        /// </summary>
        public override void RemovePageFocus()
        {
            base.RemovePageFocus();
            if (IsShortcutEnabled)
            {
                _View.RemoveRowFocus();
            }
        }

        #region IUploadResultListener implementation

        /// <summary>
        /// When no refresh is possible, a message appears only if something was uploaded. Otherwise
        /// the refresh question is prefixed with the completion text, which is given a final period
        /// if it lacks one.
        /// </summary>
        void IUploadResultListener.OnUploadFinished(bool somethingUploaded, bool refreshPossible)
        {
            ConnectionStateManager.Inst.OnChangeLogItemsChanged();

            if (!refreshPossible)
            {
                if (somethingUploaded)
                {
                    MNPlatform.Inst.MessageBoxHelper.Show(Strings.OFFLINE_SYNC_TITLE, Strings.UPLOAD_COMPLETED);
                }
                return;
            }

            string message = null;
            if (somethingUploaded)
            {
                message = Strings.UPLOAD_COMPLETED;
                if (!message.EndsWith("."))
                {
                    message += ".";
                }
            }

            CallRefreshAfterSyncError(message);
        }

        /// <summary>
        /// The view scrolls to the failing item first. Without refresh the error is shown as is;
        /// with refresh its message becomes the prefix of the refresh question.
        /// </summary>
        void IUploadResultListener.OnUploadFailed(VisibleChangeLogItem changeLogItem, Exception ex, bool refreshPossible)
        {
            ScrollToChangeLog(changeLogItem);

            if (!refreshPossible)
            {
                ErrorHelper.ShowError(ex);
                return;
            }

            CallRefreshAfterSyncError(ex.Message);
        }
        /// <summary>
        /// A config-changed exception gets the revert-all question; anything else is shown as an
        /// error.
        /// </summary>
        void IUploadResultListener.OnUploadFailedUnknown(Exception ex)
        {
            if (!HandleConfigChangedException(ex))
            {
                ErrorHelper.ShowError(ex);
            }
        }

        /// <summary>
        /// Upload progress passes no skip count, so the view is redrawn for every item.
        /// </summary>
        void IUploadResultListener.OnUploadProgress(VisibleChangeLogItem changeLogItem, int index, int count)
        {
            OnSynchProgress(changeLogItem, index, count, null);
        }

        /// <summary>
        /// The pending list is pruned only when refresh is set, and any error is shown after that.
        /// </summary>
        void IUploadResultListener.OnStatusRefreshFinished(Exception ex, bool refresh)
        {
            ConnectionStateManager.Inst.OnChangeLogItemsChanged();

            if (refresh)
            {
                RemoveNotPendings();
            }

            if (ex != null)
            {
                ErrorHelper.ShowError(ex);
            }
        }

        #endregion

        #region IBackgroundSynchListener implementation
        /// <summary>
        /// Passes the background synchronizer's progress text straight to the view.
        /// </summary>
        void IBackgroundSynchListener.OnProgress(string progressText)
        {
            _View.SetBackgroundSyncProgress(progressText);
        }

        /// <summary>
        /// Detaches first, restores the normal toolbar, hides the progress, then stores the
        /// delivered items as the full list whether the run finished, was cancelled or failed. An
        /// error is shown last.
        /// </summary>
        void IBackgroundSynchListener.OnFinished(IList<VisibleChangeLogItem> changeLogItems, bool cancelled, Exception ex)
        {
            BackgroundSynchronizer.Instance.DetachUI();

            _View.SetToolBarItems(CollectToolbarItems(_IsPendingOnly, false));
            _View.SetBackgroundSyncInProgress(false);

            SetChangeLogItems(changeLogItems, false);
            if (ex != null)
            {
                MNPlatform.Inst.MessageBoxHelper.ShowError(String.Format("{0}: {1}", Strings.BACKGROUND_SYNC_ERROR, ex.Message));
            }
        }
        #endregion
        #region Upload for administration
        /// <summary>
        /// Uploads the pending subset. refreshPossible decides whether the upload callbacks offer a
        /// refresh: it is true from the OnSynchFailed admin path and false from the toolbar,
        /// shortcut and repair paths.
        /// </summary>
        private void UploadForAdmin(bool refreshPossible)
        {
            _Uploader.UploadChangeLogItems(_PendingOnlyChangeLogItems, refreshPossible);
        }

        /// <summary>
        /// Refreshes the statuses of the synchronizer's full list, not only the pending subset.
        /// </summary>
        private void OnStatusRefresh()
        {
            _Uploader.RefreshStatuses(_Synchronizer.ChangeLogItems);
        }
        #endregion
        #region Other
        /// <summary>
        /// True when no item in the synchronizer's list is uploaded but not ready.
        /// </summary>
        private bool IsUploadedChangeLogsReady()
        {
            return !_Synchronizer.ChangeLogItems.Any(cli => cli.IsUploadedAndNotReady);
        }

        /// <summary>
        /// Returns true when it took over the exception. Confirming reverts everything through
        /// RevertAll(true), which requests a refresh once the revert finishes.
        /// </summary>
        private bool HandleConfigChangedException(Exception ex)
        {
            if (!(ex is ConfigChangedException))
            {
                return false;
            }

            MNPlatform.Inst.MessageBoxHelper.ShowYesNoQuestion(Strings.OFFLINE_CHANGES_LOSE_ON_DOWNLOADING_SCHEMA_CHECK_CONFIGURATION,
                yes =>
                {
                    if (!yes)
                    {
                        return;
                    }

                    RevertAll(true);
                });
            return true;
        }

        /// <summary>
        /// Asks only when background sync is off, the client type is ByClient, and the user has not
        /// chosen "don't ask". A ticked box stores "don't ask" whatever the answer, and yes opens
        /// the settings.
        /// </summary>
        private void AskEnablingBackgroundSync()
        {
            if (SessionManager.Instance.SettingsByLogin.LoadSettingBool("BGSyncEnabled", false)
                || SessionManager.Instance.GeneralSetting.BackgroundSyncClientType != BackgroundSyncClientType.ByClient)
            {
                return;
            }

            bool dontAsk = SessionManager.Instance.SettingsByLogin.LoadSettingBool(DontAskOrRememberHelper.Id.AskEnablingBGSync.ToString());
            if (dontAsk)
            {
                return;
            }

            MNPlatform.Inst.MessageBoxHelper.ShowQuestionWithCheckbox(Strings.WARNING_TITLE,
                Strings.QUESTION_ENABLING_BACKGROUND_SYNC, Strings.QUESTION_DIALOG_DONT_ASK, false,
                (yes, isChecked) =>
                {
                    if (isChecked)
                    {
                        SessionManager.Instance.SettingsByLogin.SaveSetting(DontAskOrRememberHelper.Id.AskEnablingBGSync.ToString(), true);
                    }

                    if (!yes)
                    {
                        return;
                    }
                    _ActionListener.OnSyncShowSetting();
                });

        }

        /// <summary>
        /// The last background sync error is read from the database settings. If it is empty,
        /// finished runs at once. A login-mode-changed error offers a logout and never calls
        /// finished; any other error is shown, and finished runs when the box closes.
        /// </summary>
        private void ShowLastError(Action finished)
        {
            string eventError = SessionManager.Instance.DatabaseManager.LoadSetting("BGSyncLastError");
            if (string.IsNullOrEmpty(eventError))
            {
                finished();
                return;
            }

            var errorType = (BackgroundSyncErrorType)SessionManager.Instance.DatabaseManager.LoadSettingInt("BGSyncLastErrorType");
            
            if (errorType == BackgroundSyncErrorType.LoginModeChanged)
            {
                MNPlatform.Inst.MessageBoxHelper.ShowYesNoQuestion(Strings.WARNING_TITLE, Strings.ERROR_LOGIN_MODE_CHANGED, x => { if (x) { _ActionListener.OnSyncLogout(); } });
                return;
            }

            MNPlatform.Inst.MessageBoxHelper.ShowError(String.Format("{0}: {1}", Strings.BACKGROUND_SYNC_ERROR, eventError), finished);
        }

        /// <summary>
        /// Detaches now and makes Destroy skip restarting background synchronization.
        /// </summary>
        public void SetGoOnlineInProgress()
        {
            BackgroundSynchronizer.Instance.DetachUI();
            _IsGoOnlineInProgress = true;
        }

        /// <summary>
        /// Clears references and unregisters the helpers so that late callbacks no longer reach
        /// this page; the null checks let Destroy run more than once. Unless going online, it
        /// detaches and starts background synchronization again, logging any failure instead of
        /// throwing.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();
            _View = null;
            _ActionListener = null;
            _ProgressView = null;

            if (_Synchronizer != null)
            {
                _Synchronizer.UnregisterListener();
                _Synchronizer = null;
            }
            if (_Uploader != null)
            {
                _Uploader.UnregisterListener();
                _Uploader = null;
            }

            if (!_IsGoOnlineInProgress)
            {
                try
                {
                    BackgroundSynchronizer.Instance.DetachUI();
                    BackgroundSynchronizerHelper.Start();
                }
                catch (Exception e)
                {
                    Trace.LogError(e);
                }
            }
        }
        #endregion
    }
}
