/*
 * Runs offline-change synchronization on a worker thread, rearmed by a platform timer whose delay
 * is the configured interval minus the time since the last finished run. Each run checks the
 * license, loads pending change-log items and verifies the configuration. It then synchronizes the
 * items, may upload them, and logs in again to refresh data, reporting outcomes to
 * ConnectionStateManager. The class is its own listener and progress view for the uploader,
 * synchronizer and configuration downloader it creates per run, and it gathers their failures into
 * fields that the run rethrows. State, interval, listeners and worker references are shared under
 * _Lock, and Stop cancels the workers and waits on _CancellationReadyEvent, which each run sets
 * when it ends. BackgroundSyncCancellation checks a cancellation flag after each wrapped call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AldeLin.Common;
using AldeLin.Database;
using AldeLin.Login;
using AldeLin.Resources.Strings;
using AldeLin.Utils;
using AldeLin.Utils.Modal;
using AldeLin.WebService;
using AldeLin.WebService.Exceptions;

namespace AldeLin.Synchronization
{
    /// <summary>
    /// Process-wide synchronizer reached through Instance; a UI can attach to a run in progress to
    /// receive progress and completion callbacks, posted to the main thread.
    /// </summary>
    public class BackgroundSynchronizer :
        IProgressView,
        IViewBase,
        IUploadResultListener,
        ISynchResultListener,
        IDisposable
    {
        /// <summary>
        /// Outcome of CheckConfiguration; a changed configuration is told apart because, with no
        /// online call possible, it leads to a logout.
        /// </summary>
        private enum CheckConfigResult
        {
            Success,
            ErrorConfigChanged,
            ErrorOther
        }

        /// <summary>
        /// Stopped means no timer, Running means the timer is armed, and RunningInProgress means a
        /// run is active; read and written only through State under _Lock.
        /// </summary>
        private BSState _State;
        /// <summary>
        /// When false, the timer-driven Start() returns at once; StartNow, StartSync and
        /// StartFromRestore do not check it.
        /// </summary>
        private bool _IsBackgroundRunningSupported;
        private bool _UIAttached;
        private DateTime _LastSynchFinishedTime = DateTime.MinValue;
        /// <summary>
        /// Seconds between runs; 0 makes StartTimer set Running without arming the timer.
        /// </summary>
        private int _SynchIntervalSecs = 5 * 60; // default 5 mins
        private ITimer _Timer;
        private object _Lock = new object();
        private OfflineChangeSynchronizer _Synchronizer;
        private OfflineChangeUploader _Uploader;
        private ConfigurationDownloader _ConfigDownloader;
        /// <summary>
        /// Reset at the start of each run and polled with a zero timeout by Cancelled, so the run
        /// stops at its next HandleCancellation when it is set.
        /// </summary>
        private ManualResetEvent _CancelledEvent = new ManualResetEvent(initialState: false);
        /// <summary>
        /// Stop resets this and may wait on it; it is set by Stop itself when no run is active, or
        /// by the finally block of Synchronizing when a run ends.
        /// </summary>
        private ManualResetEvent _CancellationReadyEvent = new ManualResetEvent(initialState: false);
        /// <summary>
        /// Per-run failure slots filled by the listener callbacks below and cleared at the start of
        /// Synchronizing.
        /// </summary>
        private Exception _ExceptionOfChangeLogItemSynch;
        private VisibleChangeLogItem _FailedSyncChanglogItem;
        private Exception _ExceptionOfChangeLogItemUpload;
        private Exception _Exception;
        private ISynchResultListener _SynchListener;
        private IUploadResultListener _UploadListener;
        private IBackgroundSynchListener _Listener;

        private static BackgroundSynchronizer __Instance;

        /// <summary>
        /// Whether the logout handler must be started when the current run ends; written by Stop
        /// and by Synchronizing, read in its finally block.
        /// </summary>
        private bool _LogoutNeeded;
        public bool LogoutNeeded
        {
            get
            {
                lock (_Lock)
                {
                    return _LogoutNeeded;
                }
            }
            set
            {
                
                lock (_Lock)
                {
                    _LogoutNeeded = value;
                }
            }
        }

        public static BackgroundSynchronizer Instance
        {
            get
            {
                // Created lazily with the platform's background-sync flag.
                if (__Instance == null)
                    __Instance = new BackgroundSynchronizer(
                        MNPlatform.Inst.PlatformBehavior.IsBackgroundSyncEnabled);
                return __Instance;
            }
        }

        /// <summary>
        /// Drops the reference so the next Instance call builds a new object; the old object is
        /// neither stopped nor disposed here.
        /// </summary>
        public static void Destroy()
        {
            __Instance = null;
        }


        public DateTime LastSynchFinishedTime
        {
            get
            {
                lock (_Lock)
                {
                    // last write wins is OK here, this value is not that much important - if it is a bit old, we
                    // will just start synchronizing sooner
                    return _LastSynchFinishedTime;
                }
            }
            set
            {
                lock (_Lock)
                {
                    _LastSynchFinishedTime = value;
                }
            }
        }

        public BSState State
        {
            get
            {
                lock (_Lock)
                {
                    return _State;
                }
            }
            set
            {
                lock (_Lock)
                {
                    // Returning on an unchanged value keeps OnBackgroundSyncStarted from firing
                    // twice for one run.
                    if (_State == value) return;

                    _State = value;
                    // Only the transition into RunningInProgress notifies ConnectionStateManager;
                    // leaving that state sends nothing here.
                    if (_State == BSState.RunningInProgress)
                    {
                        ConnectionStateManager.Inst.OnBackgroundSyncStarted();                        
                    }                    
                }
            }
        }
        private bool UIAttached
        {
            get
            {
                lock (_Lock)
                {
                    return _UIAttached;
                }
            }
            set
            {
                lock (_Lock)
                {
                    _UIAttached = value;
                }
            }
        }

        protected BackgroundSynchronizer(bool isBackgroundRunningSupported)
        {
            _IsBackgroundRunningSupported = isBackgroundRunningSupported;
            _State = BSState.Stopped;
        }

        private void Start()
        {
            lock (_Lock)
            {
                // Does nothing while a UI owns synchronization or a run is active; a later run end
                // rearms the timer with the stored interval.
                if (!_IsBackgroundRunningSupported || UIAttached ||
                    State == BSState.RunningInProgress)
                    return;
            }
            Trace.LogInfo("BackgroundSynchronizer: started");

            // Stamping the current time makes the first timer delay a full interval.
            LastSynchFinishedTime = DateTime.UtcNow;
            StartTimer();
        }

        /// <summary>
        /// Example: interval 300 s and lastSyncDateTime 120 s ago gives a timer of 180 s; 400 s ago
        /// gives 0 and an immediate run.
        /// </summary>
        public void StartFromRestore(DateTime lastSyncDateTime)
        {
            LastSynchFinishedTime = lastSyncDateTime;
            StartTimer();
        }

        /// <summary>
        /// Runs one synchronization on the caller's thread; returns false when a run is already
        /// active, otherwise the result of Synchronizing, which is false only on cancellation.
        /// </summary>
        public bool StartSync()
        {
            lock (_Lock)
            {
                if (State == BSState.RunningInProgress)
                {
                    return false;
                }

                State = BSState.RunningInProgress;
                // Clears any earlier cancellation so it cannot abort this new run.
                _CancelledEvent.Reset();
            }
            try
            {            
                return Synchronizing();
            }
            finally
            {
                // The state returns to Running whatever the outcome, but no timer is armed here.
                State = BSState.Running;
            }
        }

        public void Start(int intervalMins)
        {
            // Minutes to seconds, e.g. 5 becomes 300.
            int intervalSecs = intervalMins*60;
            lock (_Lock)
            {
                _SynchIntervalSecs = intervalSecs;
            }
            Trace.LogInfo("BackgroundSynchronizer: start, interval set to " + intervalSecs);
            Start();    
        }

        /// <summary>
        /// Forces an immediate run in a new thread unless one is active or a UI is attached.
        /// </summary>
        public void StartNow()
        {
            if (State == BSState.RunningInProgress || UIAttached)
                return;
            // Stop leaves the state Stopped, so the thread must be started as a manual start,
            // which skips the Running check.
            Stop(wait: true, logoutNeeded: false);

            StartSynchronizingThread(true);
        }

        /// <summary>
        /// Cancels the active run's workers and stops the timer; the returned event lets a caller
        /// that passed wait false wait later.
        /// </summary>
        public ManualResetEvent Stop(bool wait, bool logoutNeeded)
        {
            Trace.LogInfo("BackgroundSynchronizer:Stop: called, wait = {0}, logoutNeeded = {1}", wait.ToString(), logoutNeeded.ToString());
            // Reset before the state check so that only this call or the run's finally block can
            // set it afterwards.
            _CancellationReadyEvent.Reset();

            OfflineChangeSynchronizer synchronizer = null;
            OfflineChangeUploader uploader = null;
            ConfigurationDownloader configDownloader = null;

            // A run still in progress overwrites this flag as it checks the configuration, and its
            // finally block acts on the final value.
            LogoutNeeded = logoutNeeded;
            
            lock (_Lock)
            {
                if (State != BSState.RunningInProgress)
                {
                    _CancellationReadyEvent.Set();
                }
                else
                {
                    // The workers are only captured under the lock and cancelled outside it, so a
                    // run that needs _Lock to finish is not blocked by this call.
                    synchronizer = _Synchronizer;
                    uploader = _Uploader;
                    configDownloader = _ConfigDownloader;
                }
            }
            if (synchronizer != null)
            {
                Cancel(synchronizer, wait);
            }
            if (uploader != null)
            {
                Cancel(uploader, wait);
            }
            if (configDownloader != null)
            {
                Cancel(configDownloader, wait);
            }
            // Waiting happens outside _Lock because the run's finally block takes _Lock before
            // setting the event; waiting under the lock would never end.
            if (wait)
            {
                _CancellationReadyEvent.WaitOne();
            }

            lock (_Lock)
            {
                // Setting Stopped makes SynchronizingThread skip rearming the timer when the
                // cancelled run returns.
                State = BSState.Stopped;
                StopTimer();
            }

            Trace.LogInfo("BackgroundSynchronizer:Stop: finished");

            return _CancellationReadyEvent;
        }

        public void SetInterval(int intervalMins)
        {
            // Example: 10 minutes becomes 600 seconds, compared with the stored value before
            // anything changes.
            int intervalSecs = intervalMins*60;
            Trace.LogInfo("BackgroundSynchronizer: setting interval");
            lock (_Lock)
            {
                if (_SynchIntervalSecs == intervalSecs)
                {
                    Trace.LogInfo("BackgroundSynchronizer: setting interval, not changed");
                    return;
                }
                if (_SynchIntervalSecs == 0)
                {
                    _LastSynchFinishedTime = DateTime.UtcNow; // we were disabled -> schedule immediate sync
                }                
                _SynchIntervalSecs = intervalSecs;

                // When Stopped or RunningInProgress, only the stored value changes; a run that
                // ends while Running rearms the timer with it through StartTimer.
                if (State != BSState.Running)
                {
                    Trace.LogInfo("BackgroundSynchronizer: setting interval, not running");
                    return;
                }

                // Restarting recomputes the delay from LastSynchFinishedTime with the new
                // interval.
                StopTimer();
                StartTimer();
            }
        }

        /// <summary>
        /// Asks one worker to cancel and notifies ConnectionStateManager; the waiting for the run
        /// to end happens in Stop.
        /// </summary>
        private void Cancel(ICancelable cancelable, bool wait)
        {
            Trace.LogInfo("BackgroundSynchronizer::Cancel: called, wait = " + wait);
            cancelable.Cancel();
            ConnectionStateManager.Inst.OnBackgroundSyncCanceled();
            Trace.LogInfo("BackgroundSynchronizer::Cancel: finished");
        }

        /// <summary>
        /// Returns true and routes the active run's callbacks to the given listeners when a run is
        /// in progress; otherwise stops the synchronizer and returns false. In both cases
        /// UIAttached is set, which keeps Start and StartNow from running until DetachUI.
        /// </summary>
        public bool AttachUI(ISynchResultListener synchListener, IUploadResultListener uploadListener, IBackgroundSynchListener listener)
        {
            Trace.LogInfo("BackgroundSynchronizer: attaching UI");

            lock (_Lock)
            {
                if (State == BSState.RunningInProgress)
                {
                    _SynchListener = synchListener;
                    _UploadListener = uploadListener;
                    AttachProgress(listener);
                    UIAttached = true;
                }
                else
                {
                    // The state is not RunningInProgress here, so Stop sets the ready event itself
                    // and its wait returns at once.
                    Stop(wait: true, logoutNeeded: false);
                    UIAttached = true;
                    return false;
                }
            }

            // Replays the current progress message so a listener attached mid-run shows it
            // straight away.
            string progressMessage = ((IProgressView) this).ProgressMessage;
            if (progressMessage != null)
                OnProgress(progressMessage);

            Trace.LogInfo("BackgroundSynchronizer: UI attached");
            return true;
        }

        /// <summary>
        /// Clears all listeners under _Lock so posted callbacks find null and skip; the timer is
        /// not restarted here.
        /// </summary>
        public void DetachUI()
        {
            lock (_Lock)
            {
                _SynchListener = null;
                _UploadListener = null;
                DetachProgress();
                UIAttached = false;
            }
        }

        public void AttachProgress(IBackgroundSynchListener listener)
        {
            Trace.LogInfo("BackgroundSynchronizer: attaching progress");
            _Listener = listener;
        }
        public void DetachProgress()
        {
            Trace.LogInfo("BackgroundSynchronizer: detaching progress");
            _Listener = null;
        }

        /// <summary>
        /// Zero-timeout wait, so this polls the event without blocking.
        /// </summary>
        private bool Cancelled
        {
            get { return MNPlatform.Inst.WaitOne(_CancelledEvent, 0); }
        }
        
        /// <summary>
        /// The thrown CancelledException is caught in Synchronizing, which then returns false.
        /// </summary>
        private void HandleCancellation()
        {
            if (Cancelled)
            {
                throw new CancelledException();
            }
        }

        /// <summary>
        /// Sets Running and arms the timer for the remaining part of the interval. Example:
        /// interval 300 s, last run 420 s ago gives -120, clamped to 0, so the timer fires at once.
        /// </summary>
        private void StartTimer()
        {
            Trace.LogInfo("BackgroundSynchronizer: starting timer");
            lock (_Lock)
            {
                State = BSState.Running;
                if (_SynchIntervalSecs == 0)
                {
                    Trace.LogInfo("BackgroundSynchronizer: interval = 0");
                    return;
                }
                TimeSpan elapsedLastSync = DateTime.UtcNow - LastSynchFinishedTime;
                Trace.LogInfo("BackgroundSynchronizer: elapsed time last sync = " + elapsedLastSync.TotalSeconds);

                // The cast drops fractional seconds of the elapsed time.
                int intervalOfTimer = _SynchIntervalSecs - (int) elapsedLastSync.TotalSeconds;
                if (_Timer == null)
                {
                    // The timer object is created once and reused by later starts.
                    _Timer = MNPlatform.Inst.CreateTimer();
                }
                int timerInterval = Math.Max(0, intervalOfTimer);
                Trace.LogInfo("BackgroundSynchronizer: timer started " + timerInterval);

                // this op must be invoked on the main thread, for WinRT it doesn't work otherwise
                MNPlatform.Inst.BeginInvoke( () =>
                {
                    // The delay is taken from a local computed under the lock and converted to
                    // milliseconds.
                    _Timer.Start(OnTimerExpired, timerInterval*1000);
                });
            }
        }

        /// <summary>
        /// Does nothing if the timer was never created.
        /// </summary>
        private void StopTimer()
        {
            if (_Timer == null)
                return;

            // this op must be invoked on the main thread, for WinRT it doesn't work otherwise
            MNPlatform.Inst.BeginInvoke( () =>
                {
                    _Timer.Stop();
                });
            Trace.LogInfo("BackgroundSynchronizer: timer stopped");
        }
        /// <summary>
        /// A timer start is not manual, so StartSynchronizingThread skips it unless the state is
        /// still Running, for example after a Stop.
        /// </summary>
        private void OnTimerExpired()
        {
            Trace.LogInfo("BackgroundSynchronizer: timer expired");
            StartSynchronizingThread(false);
        }

        private void StartSynchronizingThread(bool isManualStart)
        {
            Trace.LogInfo("BackgroundSynchronizer: StartSynchronizingThread");
            lock (_Lock)
            {
                if (!isManualStart && State != BSState.Running)
                {
                    Trace.LogInfo("BackgroundSynchronizer: state != running");
                    return;
                }
                _CancelledEvent.Reset();
                // The state is set under the lock before the thread starts, so a concurrent Stop
                // sees RunningInProgress and waits for this run.
                State = BSState.RunningInProgress;
                MNPlatform.Inst.StartThread(() => SynchronizingThread());
            }
        }

        /// <summary>
        /// Thread body: performs one run, records the state and timestamp, notifies an attached UI,
        /// and rearms the timer when appropriate.
        /// </summary>
        private void SynchronizingThread()
        {
            Trace.LogInfo("BackgroundSynchronizer: synchronizing thread started");

            Exception exception = null;
            bool error = false;

            // Goes through the IProgressView property, which forwards the text to any attached
            // listener.
            SetProgressMessage(Strings.PLEASE_WAIT);
            try
            {
                // False means the run was cancelled.
                if (!Synchronizing())
                {
                    error = true;
                }
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            finally
            {
                // With a UI attached the run ends in Stopped, the UI gets OnFinished and the timer
                // stays off.
                bool sendEvents = UIAttached;
                bool fireTimer = false;
                lock (_Lock)
                {
                    LastSynchFinishedTime = DateTime.UtcNow;
                    if (sendEvents)
                        State = BSState.Stopped;

                    // A Stop during the run already set Stopped, so the timer is not rearmed;
                    // otherwise the state returns to Running.
                    if (State != BSState.Stopped)
                    {
                        State = BSState.Running;
                        fireTimer = true;
                    }
                }
                if (sendEvents)
                {
                    // The error flag, meaning cancelled, is passed as the cancelled argument
                    // together with any exception.
                    OnFinished(cancelled: error, ex: exception);
                }
                // start timer if needed
                if (!error)
                {
                    if (fireTimer)
                        StartTimer();
                }
            }
        }

        /// <summary>
        /// One full run. Returns false only on cancellation and true on success or after handled
        /// errors; unclassified errors are reported and rethrown. Every exit sets
        /// _CancellationReadyEvent.
        /// </summary>
        private bool Synchronizing()
        {
            Trace.LogInfo("BackgroundSynchronizer: synchronizing starting");

            _ExceptionOfChangeLogItemSynch = null;
            _FailedSyncChanglogItem = null;
            _ExceptionOfChangeLogItemUpload = null;
            _Exception = null;

            lock (_Lock)
            {
                // Workers are created under the lock so Stop can capture and cancel them; the
                // synchronizer is given the uploader, and both report back to this object.
                _Uploader = new OfflineChangeUploader(
                    (IUploadResultListener)this,
                    (IProgressView)this,
                    true);
                _Synchronizer = new OfflineChangeSynchronizer(
                    this,
                    this,
                    _Uploader,
                    true);
                _ConfigDownloader = new ConfigurationDownloader(
                    this,
                    SessionManager.Instance.LoginConfiguration,
                    SessionManager.Instance.O365AuthResult);
            }

            // Cleared so a value left by Stop or a previous run does not trigger a logout before
            // this run decides.
            LogoutNeeded = false;

            // The handler is taken before the run so the finally block uses the same one.
            var logoutHandler = SessionManager.Instance.LogoutHandler;

            try
            {
                HandleCancellation();

                // License handling runs first; an InvalidLicenseException is reported by its own
                // catch below.
                _ConfigDownloader.LicenseHandling(true);

                HandleCancellation();
                // Only items still pending upload are loaded for this run.
                var changeLogItems = new ChangeLogItemLoader().LoadChangeLogItems(UploadNeededType.UploadedNeededPendingOnly);

                HandleCancellation();
                // A failed check has already been reported by CheckConfiguration, so the run ends
                // early, still returning true.
                var result = CheckConfiguration(isInit: true);
                if (result != CheckConfigResult.Success)
                {
                    // Example: no online call possible and configuration changed gives true; if an
                    // online call is possible, or the error is of another kind, no logout follows.
                    LogoutNeeded = !ConnectionStateManager.Inst.IsOnlineCallPossible && result == CheckConfigResult.ErrorConfigChanged;
                    return true;
                }
                // With a valid configuration, a logout follows whenever no online call is
                // possible.
                LogoutNeeded = !ConnectionStateManager.Inst.IsOnlineCallPossible;

                HandleCancellation();

                _Synchronizer.SetChangeLogItems(changeLogItems);

                // Failures arrive through the ISynchResultListener callbacks below, which fill the
                // fields checked next.
                _Synchronizer.SynchChangeLogItems(false);

                // Set by the unknown-failure callback of either the synchronizer or the uploader.
                if (_Exception != null)
                    throw _Exception;

                // After a per-item sync failure, cancellation is rethrown; otherwise the items are
                // uploaded when offline admin is enabled. The sync error itself is thrown only
                // after the login refresh below.
                if (_ExceptionOfChangeLogItemSynch != null)
                {
                    if (_ExceptionOfChangeLogItemSynch is CancelledException)
                        throw _ExceptionOfChangeLogItemSynch;
                    HandleCancellation();
                    if (SessionManager.Instance.GeneralSetting.OfflineAdminEnabled)
                    {
                        _Uploader.UploadChangeLogItems(changeLogItems, false);
                    }
                }
                lock (_Lock)
                {
                    // A new downloader for the login step, published under the lock so Stop can
                    // cancel it.
                    _ConfigDownloader = new ConfigurationDownloader(this, 
                        SessionManager.Instance.LoginConfiguration, 
                        SessionManager.Instance.O365AuthResult);
                }
                try
                {
                    HandleCancellation();
                    // The login goal follows the current connection state, offline or online
                    // background refresh.
                    _ConfigDownloader.Login(new LoginInfo(
                        goal: ConnectionStateManager.Inst.IsOffline 
                            ? LoginGoal.RefreshOfflineBackground 
                            : LoginGoal.RefreshOnlineBackground,
                        currentConnMode: ConnectionStateManager.Inst.CurrentConnectionMode,
                        sameUser: true,
                        connectionMode: SessionManager.Instance.GeneralSetting.ConnectionMode));
                }
                catch (Exception)
                {
                    // convert it back to sync exception
                    if (_ExceptionOfChangeLogItemSynch != null)
                        throw ConvertSyncException();
                    throw;
                }
                finally
                {
                    lock (_Lock)
                    {
                        // Cleared on every exit so Stop does not cancel a downloader that has
                        // finished.
                        _ConfigDownloader = null;
                    }
                }
                // sync exceptions has higher prio than upload exceptions
                if (_ExceptionOfChangeLogItemSynch != null)
                    throw ConvertSyncException();

                Trace.LogInfo("BackgroundSynchronizer: synchronizing finished successfully");
                ConnectionStateManager.Inst.OnBackgroundSyncFinishedSuccessfully();
            }
            catch (ConfigChangedException ex)
            {
                // Configuration-change and login-mode errors are reported with fixed texts; the
                // license and O365 errors that follow pass their own message.
                Trace.LogError(ex);
                ConnectionStateManager.Inst.OnBackgroundSyncErrorOccured(
                    Strings.BACKGROUND_SYNC_CONFIG_CHANGED,
                    BackgroundSyncErrorType.ConfigChanged,
                    null);
            }
            catch (ConfigurationDownloader.LoginModeChangedException ex)
            {
                Trace.LogError(ex);
                ConnectionStateManager.Inst.OnBackgroundSyncErrorOccured(
                    Strings.ERROR_LOGIN_MODE_CHANGED,
                    BackgroundSyncErrorType.LoginModeChanged,
                    null);
            }
            catch (InvalidLicenseException ex)
            {
                Trace.LogError(ex);
                ConnectionStateManager.Inst.OnBackgroundSyncErrorOccured(
                    ex.Message,
                    BackgroundSyncErrorType.InvalidLicense,
                    null);
            }
            catch (O365AuthenticationFailedException ex)
            {
                Trace.LogError(ex);
                ConnectionStateManager.Inst.OnBackgroundSyncErrorOccured(
                    ex.Message,
                    BackgroundSyncErrorType.O365AuthFailed,
                    null);
            }
            catch (CancelledException)
            {
                // The finally block still runs, so the ready event is set for a waiting Stop.
                return false;
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
                // Recognized only by this text inside the exception message.
                if (ex.Message.Contains("ERROR_NO_OFFLINE_DATA"))
                {
                    ConnectionStateManager.Inst.OnBackgroundSyncErrorOccured(
                        ex.Message,
                        BackgroundSyncErrorType.NoOfflineData,
                        null);
                }
                else if (CheckConfiguration(isInit: false) != CheckConfigResult.Success)
                {
                    return true;
                }
                else
                {
                    // Reported with the failed item, if any, then rethrown so SynchronizingThread
                    // passes it on to OnFinished.
                    ConnectionStateManager.Inst.OnBackgroundSyncErrorOccured(
                        ex.Message,
                        BackgroundSyncErrorType.Other,
                        _FailedSyncChanglogItem);
                    throw;
                }
            }
            finally
            {
                // Runs on every exit path, including cancellation and rethrown errors.
                if (LogoutNeeded)
                {
                    logoutHandler.StartSync();
                }

                lock (_Lock)
                {
                    _Uploader.UnregisterListener();
                    _Uploader = null;
                    _Synchronizer.UnregisterListener();
                    _Synchronizer = null;
                    // Setting this last, after the workers are released, lets Stop(wait: true)
                    // return only once the run has let go of them.
                    _CancellationReadyEvent.Set();
                }
            }
            return true;
        }

        /// <summary>
        /// Uses the failed item's ErrorText when an item is known, otherwise the exception that the
        /// synchronizer reported.
        /// </summary>
        private Exception ConvertSyncException()
        {
            if (_FailedSyncChanglogItem == null)
                return _ExceptionOfChangeLogItemSynch;
            return new Exception(_FailedSyncChanglogItem.ErrorText);
        }
        
        void ISynchResultListener.OnSynchFinished(bool noItemsToSynch)
        {
        }

        /// <summary>
        /// Keeps only the most recent failing item and its exception.
        /// </summary>
        void ISynchResultListener.OnSynchFailed(VisibleChangeLogItem changeLogItem, Exception ex)
        {
            _FailedSyncChanglogItem = changeLogItem;
            _ExceptionOfChangeLogItemSynch = ex;
        }

        /// <summary>
        /// Stored for Synchronizing to rethrow; cancellations are not forwarded to the UI.
        /// </summary>
        void ISynchResultListener.OnSynchFailedUnknown(Exception ex)
        {
            _Exception = ex;
            if (ex is CancelledException)
                return;
            
            // this op must be invoked on the main thread, for WinRT it doesn't work otherwise
            MNPlatform.Inst.BeginInvoke(() =>
                {
                    // The listener is read again on the main thread because DetachUI may have
                    // cleared it after the post.
                    lock (_Lock)
                    {
                        if (_SynchListener == null) return;
                        _SynchListener.OnSynchFailedUnknown(ex);
                    }
                });
        }

        void ISynchResultListener.OnSynchProgress(VisibleChangeLogItem changeLogItem, string functionCallReturnValue, int index, int count)
        {
        }

        void ISynchResultListener.OnChangeLogItemsChanged(bool refresh, bool force)
        {
        }

        /// <summary>
        /// Checks the listener before posting and again on the main thread, since it can be
        /// detached in between.
        /// </summary>
        void ISynchResultListener.OnSynchCancelled()
        {
            lock (_Lock)
            {
                if (_SynchListener == null) return;
                MNPlatform.Inst.BeginInvoke(() =>
                    {
                        lock (_Lock)
                        {
                            if (_SynchListener == null) return;
                            _SynchListener.OnSynchCancelled();
                        }
                    });
            }
        }

        void IUploadResultListener.OnUploadFinished(bool somethingUploaded, bool refreshPossible)
        {
        }

        void IUploadResultListener.OnUploadFailed(VisibleChangeLogItem changeLogItem, Exception ex, bool refreshPossible)
        {
            // Stored for this run; cleared at the start of each Synchronizing call.
            _ExceptionOfChangeLogItemUpload = ex;
        }

        void IUploadResultListener.OnUploadFailedUnknown(Exception ex)
        {
            // Shares the slot with synchronizer unknown failures, so whichever arrives last is
            // rethrown.
            _Exception = ex;
        }

        void IUploadResultListener.OnUploadProgress(VisibleChangeLogItem changeLogItem, int index, int count)
        {
        }

        void IUploadResultListener.OnStatusRefreshFinished(Exception ex, bool refresh)
        {
        }

        bool IProgressView.IsProgressVisible { 
            get
            {
                return _IsProgressVisible;
            }

            set
            {
                _IsProgressVisible = value;
            }
        }
        private bool _IsProgressVisible;

        private string _ProgressMessage;
        string IProgressView.ProgressMessage {
            get
            {
                lock (_Lock)
                {
                    return _ProgressMessage;
                }
            }
            // Each new message is forwarded to the attached listener.
            set
            {
                lock (_Lock)
                {
                    _ProgressMessage = value;
                    OnProgress(_ProgressMessage);
                }
            }
        }

        void IProgressView.InvokeFinished(Action<object> invokable, object param)
        {
            // Runs the callback at once on the calling thread.
            invokable(param);
        }

        /// <summary>
        /// No user can answer in the background, so every question, warning and message of this
        /// view throws an exception carrying its text, which ends the worker step that asked and
        /// reaches the handlers in Synchronizing.
        /// </summary>
        bool IProgressView.ShowYesNoQuestion(string title, string question)
        {
            throw new Exception(question);
        }
        
        bool IProgressView.ShowYesNoQuestion(string title, string question, object owner)
        {
            throw new Exception(question);
        }

        bool IProgressView.ShowOKCancelQuestion(string title, string question)
        {
            throw new Exception(question);
        }

        bool IProgressView.ShowOKCancelQuestion(string title, string question, object owner)
        {
            throw new Exception(question);
        }

        void IProgressView.ShowWarning(string warning)
        {
            throw new Exception(warning);
        }

        void IProgressView.ShowWarning(string warning, object owner)
        {
            throw new Exception(warning);
        }

        bool IProgressView.ShowQuestionWithCheckbox(string title, string question, string checkBoxText,
            Action<bool, bool> resultAction)
        {
            throw new Exception(question);
        }

        bool IProgressView.ShowQuestionWithCheckbox(string title, string question, string checkBoxText,
            Action<bool, bool> resultAction, object owner)
        {
            throw new Exception(question);
        }

        int IProgressView.ShowQuestionWithButtons(string title, string question,
            ModalDialogButton[] buttons)
        {
            throw new Exception(question);
        }

        int IProgressView.ShowQuestionWithButtons(string title, string question,
            ModalDialogButton[] buttons, object owner)
        {
            throw new Exception(question);
        }

        void IProgressView.Show(string title, string text)
        {
            throw new Exception(text);
        }

        void IViewBase.SetOnKeyEventOccured(Func<Common.ViewModelController.MNKeyEventData, bool> onKeyEventOccured)
        {
            // nothing
        }

        bool IViewBase.HandleKeyEvent(Common.ViewModelController.MNKeyEventData keyEventData)
        {
            return false;
        }

        /// <summary>
        /// Reported as always ready, since there is no real UI behind this view.
        /// </summary>
        bool IViewBase.IsUIReady
        {
            get { return true; }
        }

        void IViewBase.Destroy()
        {
            // nothing
        }

        private void SetProgressMessage(string message)
        {
            ((IProgressView) this).ProgressMessage = message;
        }

        public void CheckConfigurationIsProper(bool isOfflineAdminEnabled)
        {
            // nothing
        }

        /// <summary>
        /// Posts the message; the listener is read on the main thread under _Lock and skipped if it
        /// has been detached.
        /// </summary>
        void OnProgress(string progressMessage)
        {
            // this op must be invoked on the main thread, for WinRT it doesn't work otherwise
            MNPlatform.Inst.BeginInvoke(() =>
                {
                    lock (_Lock)
                    {
                        if (_Listener == null) return;
                        _Listener.OnProgress(progressMessage);
                    }
                });
        }

        /// <summary>
        /// Returns at once when no listener is attached, so nothing is loaded.
        /// </summary>
        void OnFinished(bool cancelled, Exception ex)
        {
            IList<VisibleChangeLogItem> changeLogItems;
            lock (_Lock)
            {
                if (_Listener == null) return;
                // reload changelog items for UI
                changeLogItems = new ChangeLogItemLoader().LoadChangeLogItems(UploadNeededType.UploadedNeeded);
            }

            // this op must be invoked on the main thread, for WinRT it doesn't work otherwise
            MNPlatform.Inst.BeginInvoke(() =>
                {
                    lock (_Lock)
                    {
                        if (_Listener == null) return;
                        _Listener.OnFinished(changeLogItems, cancelled, ex);
                    }
                });
        }

        /// <summary>
        /// Checks the configuration with a fresh downloader. A changed configuration is reported as
        /// such; any other error is logged and reported as a disconnection unless the run was
        /// cancelled.
        /// </summary>
        private CheckConfigResult CheckConfiguration(bool isInit)
        {
            try
            {
                new ConfigurationDownloader(this, SessionManager.Instance.LoginConfiguration,
                    SessionManager.Instance.O365AuthResult).
                    CheckConfiguration(offlineOnly: false);
                return CheckConfigResult.Success;
            }
            catch (ConfigChangedException)
            {
                ConnectionStateManager.Inst.OnBackgroundSyncErrorOccured(
                    Strings.BACKGROUND_SYNC_CONFIG_CHANGED, 
                    BackgroundSyncErrorType.ConfigChanged, null);
                return CheckConfigResult.ErrorConfigChanged;
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
                // we don't know which error type it was, but it is sure we disconnected
                if (!Cancelled)
                {
                    ConnectionStateManager.Inst.OnBackgroundSyncDisconnected();
                }
                return CheckConfigResult.ErrorOther;
            }
        }
        /// <summary>
        /// Standard dispose pattern.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            
        }
    }

    // wrapper class for calling SOAP functions...
    // checks cancellation status before/after calling SOAP functions...
    public class BackgroundSyncCancellation
    {
        /// <summary>
        /// Set by Cancel and polled with a zero timeout by Check.
        /// </summary>
        private ManualResetEvent _CancelledEvent = new ManualResetEvent(initialState: false);

        public void Cancel()
        {
            _CancelledEvent.Set();
        }

        public void Check()
        {
            if (MNPlatform.Inst.WaitOne(_CancelledEvent, 0))
            {
                throw new CancelledException();
            }
        }

        public string CallSoap(Func<string> f)
        {
            return CallSoap<string>(f);
        }

        /// <summary>
        /// The wrapped call runs to completion and is not interrupted; cancellation is checked only
        /// afterwards, so a result obtained after a Cancel is thrown away with a
        /// CancelledException.
        /// </summary>
        public R CallSoap<R>(Func<R> f)
        {
            R r = f();
            Check();
            return r;
        }

        /// <summary>
        /// Same as the generic overload, for calls without a result.
        /// </summary>
        public void CallSoap(Action a)
        {
            a();
            Check();
        }
    }
}
