/*
 * Holds one shared connection state for the app: the current connection mode, network
 * connectivity, the offline change-log sync status and whether a background sync is running. It
 * folds these into a single ConnDisplayedState for the UI. Create builds the instance from the
 * persisted BGSyncLastError and BGSyncLastErrorType settings and the database change log. After
 * that, the On... callbacks update the fields and each ends by calling CalculateDisplayedState.
 * All instance fields and both events are guarded by _Lock. Change events are passed to
 * MNPlatform.Inst.BeginInvoke, which reads the handler list under the lock.
 */
using System;
using AldeLin.Utils;
using AldeLin.WebService.Caller;
using AldeLin.WebService.Exceptions;
using AldeLin.Login;
using AldeLin.Model.Configuration;
using AldeLin.Offline;

namespace AldeLin
{
    public class ConnectionStateManager
    {
        #region Fields

        /// <summary>
        /// Set only by OnConnectionStateChanged, when a disconnect comes with an
        /// InvalidLicenseException, either direct or wrapped; CalculateDisplayedState reads it only
        /// while disconnected.
        /// </summary>
        private bool _InvalidLicense;
        /// <summary>
        /// The counterpart flag for O365AuthenticationFailedException; OnConnectionStateChanged
        /// never leaves both flags true at once.
        /// </summary>
        private bool _IsO365AuthError;
        private CurrentConnectionMode _CurrentConnMode;
        /// <summary>
        /// Comes from CalculateOfflineChangeStatus, which reads the database and settings, or is
        /// set directly by the sync callbacks; its setter does not recompute DisplayedState.
        /// </summary>
        private OfflineChangeLogStatus _OfflineChangeStatus;
        /// <summary>
        /// The Id of the change-log item last known to fail; a change in it clears the OnlineCall
        /// "don't ask" preferences (see HandleFailedChangeLogId and OnChangeLogItemsChanged).
        /// </summary>
        private int? _LastFailedChangeLogId;
        /// <summary>
        /// True from OnBackgroundSyncStarted until the finish, cancel, error or disconnect
        /// callback; while true, InProgress overrides every other displayed state.
        /// </summary>
        private bool _IsBGSyncInProgress;

        /// <summary>
        /// A single monitor for all state, so properties that call each other under it rely on the
        /// re-entrant C# lock.
        /// </summary>
        private object _Lock = new object();
        /// <summary>
        /// A cached result of CalculateDisplayedState; its setter raises the event only when the
        /// value actually changes.
        /// </summary>
        private ConnDisplayedState _DisplayedState;
        private event Action<ConnDisplayedState> _OnConnectionDisplayStateChanged;
        private event Action<bool> _OnConnectionStateChanged;

        private static ConnectionStateManager __Instance;
        /// <summary>
        /// If Create has not run yet, this returns an instance built by the parameterless
        /// constructor: fields at their defaults, _IsConnected true, and the displayed state never
        /// calculated.
        /// </summary>
        public static ConnectionStateManager Inst
        {
            get
            {
                if (__Instance == null)
                {
                    __Instance = new ConnectionStateManager();
                }

                return __Instance;
            }
        }

        #endregion

        /// <summary>
        /// Replaces any earlier instance, so handlers registered on the old object are not carried
        /// over. Stale background-sync errors are removed first, so CalculateOfflineChangeStatus
        /// sees only the persisted errors that survive a restart.
        /// </summary>
        public static void Create(CurrentConnectionMode currentConnMode, bool isConnected)
        {
            RemoveBGSyncErrorIfNeeded();

            int? lastFailedChangeLogId;
            OfflineChangeLogStatus offlineChangeStatus = CalculateOfflineChangeStatus(out lastFailedChangeLogId);

            __Instance = new ConnectionStateManager(currentConnMode, offlineChangeStatus, lastFailedChangeLogId, isConnected);
        }

        //For get the help from this class the mobile client should be connected to the network
        private bool _IsConnected = true;

        #region Constructors

        //This constructor keeps private, because only one instance must exists
        private ConnectionStateManager(CurrentConnectionMode currentConnMode, OfflineChangeLogStatus offlineChangeStatus, int? lastFailedChangeLogId, bool isConnected)
        {
            _OfflineChangeStatus = offlineChangeStatus;
            _LastFailedChangeLogId = lastFailedChangeLogId;

            _CurrentConnMode = currentConnMode;

            _IsConnected = isConnected;

            // No handlers can be registered yet, so the event raise inside the DisplayedState
            // setter returns early.
            CalculateDisplayedState();
        }

        /// <summary>
        /// Used only by Inst, before Create; the mode and the displayed state stay at their enum
        /// defaults.
        /// </summary>
        private ConnectionStateManager()
        {
        }

        #endregion

        /// <summary>
        /// Blanks the persisted error text unless its type is Other or InvalidLicense; the type
        /// setting is left as it is. An empty text is what CheckBGSyncError treats as "no error".
        /// For example, an O365AuthFailed error saved before a restart is dropped here.
        /// </summary>
        private static void RemoveBGSyncErrorIfNeeded()
        {
            string bgSyncLastError = SessionManager.Instance.DatabaseManager.LoadSetting("BGSyncLastError");

            if (!string.IsNullOrEmpty(bgSyncLastError))
            {
                switch ((BackgroundSyncErrorType)SessionManager.Instance.DatabaseManager.LoadSettingInt("BGSyncLastErrorType"))
                {
                    case BackgroundSyncErrorType.Other:
                    case BackgroundSyncErrorType.InvalidLicense:
                        break;
                    default:
                        SessionManager.Instance.DatabaseManager.SaveSetting("BGSyncLastError", string.Empty);
                        break;
                }
            }
        }

        /// <summary>
        /// Called on reconnect; clears only an InvalidLicense error, so an O365AuthFailed or Other
        /// error text stays persisted.
        /// </summary>
        private static void RemoveInvalidLicenseIfNeeded()
        {
            string bgSyncLastError = SessionManager.Instance.DatabaseManager.LoadSetting("BGSyncLastError");

            if (!string.IsNullOrEmpty(bgSyncLastError))
            {
                BackgroundSyncErrorType bgSyncLastErrorType = (BackgroundSyncErrorType)SessionManager.Instance.DatabaseManager.LoadSettingInt("BGSyncLastErrorType");

                if (bgSyncLastErrorType == BackgroundSyncErrorType.InvalidLicense)
                {
                    SessionManager.Instance.DatabaseManager.SaveSetting("BGSyncLastError", string.Empty);
                }
            }
        }

        /// <summary>
        /// Priority order: a background sync in progress wins, then a license or O365 error while
        /// disconnected, then a mode-specific mapping of OfflineChangeStatus. For example, auto
        /// mode with Pending gives Warning, while Online mode with Pending gives Nothing when
        /// connected and Offline when not. A status value outside the listed cases leaves
        /// DisplayedState unchanged.
        /// </summary>
        private void CalculateDisplayedState()
        {
            lock (_Lock)
            {
                if (IsBGSyncInProgress)
                {
                    // Going through the property raises the display event only if the value
                    // changed.
                    DisplayedState = ConnDisplayedState.InProgress;
                    return;
                }

                if (!IsConnected)
                {
                    // While connected, these flags are ignored even if they are set.
                    if (InvalidLicense || IsO365AuthError)
                    {
                        DisplayedState = ConnDisplayedState.Error;
                        return;
                    }
                }

                // In auto modes, unsynchronized changes are shown, because pending or failed items
                // affect whether online calls are allowed.
                if (IsAutoOnlineOfflineMode)
                {
                    switch (OfflineChangeStatus)
                    {
                        case OfflineChangeLogStatus.Synchronized:
                            DisplayedState = IsConnected ? ConnDisplayedState.Nothing : ConnDisplayedState.Offline;
                            break;
                        case OfflineChangeLogStatus.Pending:
                            DisplayedState = ConnDisplayedState.Warning;
                            break;
                        case OfflineChangeLogStatus.SyncError:
                        case OfflineChangeLogStatus.BGSyncError:
                            DisplayedState = ConnDisplayedState.Error;
                            break;
                    }
                }
                else
                {
                    // Outside the auto modes, pending changes are not flagged, and a foreground
                    // SyncError shows Nothing; only a background-sync error shows Error.
                    switch (OfflineChangeStatus)
                    {
                        case OfflineChangeLogStatus.Synchronized:
                        case OfflineChangeLogStatus.Pending:
                            DisplayedState = IsConnected ? ConnDisplayedState.Nothing : ConnDisplayedState.Offline;
                            break;
                        case OfflineChangeLogStatus.SyncError:
                            DisplayedState = ConnDisplayedState.Nothing;
                            break;
                        case OfflineChangeLogStatus.BGSyncError:
                            DisplayedState = ConnDisplayedState.Error;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Does not recompute DisplayedState; the next On... callback that calls
        /// CalculateDisplayedState picks up the new mode.
        /// </summary>
        public void SetCurrentConnectionMode(CurrentConnectionMode connMode)
        {
            lock (_Lock)
            {
                _CurrentConnMode = connMode;
            }
        }

        /// <summary>
        /// Writes the backing fields directly, so no events fire. _LastFailedChangeLogId, the error
        /// flags and the background-sync flag are kept.
        /// </summary>
        public void Reset(CurrentConnectionMode connMode)
        {
            lock (_Lock)
            {
                _CurrentConnMode = connMode;
                _OfflineChangeStatus = OfflineChangeLogStatus.Synchronized;
                
                //Its okay if it's OfflineOnly, IsConnectedOffline will return false in this case
                _IsConnected = false;

                _DisplayedState = ConnDisplayedState.Nothing;
            }
        }

        /// <summary>
        /// The same test as ConnectionModeHelper.IsCurrentConnectionModeAutoOnlineOffline, taken
        /// under the lock.
        /// </summary>
        public bool IsAutoOnlineOfflineMode
        {
            get
            {
                bool _IsAutoOnlineOfflineMode = false;
                lock (_Lock)
                {
                    _IsAutoOnlineOfflineMode = _CurrentConnMode == CurrentConnectionMode.AutoOnlineOffline || _CurrentConnMode == CurrentConnectionMode.StrictAutoOnlineOffline;
                }
                return _IsAutoOnlineOfflineMode;
            }
        }

        /// <summary>
        /// Only the Online mode gives false; both auto modes count as offline-capable.
        /// </summary>
        public bool IsOffline
        {
            get
            {
                bool isOffline = false;
                lock (_Lock)
                {
                    isOffline = IsAutoOnlineOfflineMode || _CurrentConnMode == CurrentConnectionMode.Offline;
                }
                return isOffline;
			}
        }

        /// <summary>
        /// Example: StrictAutoOnlineOffline, connected and Synchronized gives true; the same with
        /// Pending gives false.
        /// </summary>
        public bool IsConnectedOffline
        {
            get
            {
                bool connectedOffline = false;
                lock (_Lock)
                {
                    connectedOffline = IsAutoOnlineOfflineMode && _IsConnected && _OfflineChangeStatus == OfflineChangeLogStatus.Synchronized;
                }
                return connectedOffline;
            }
        }

        /// <summary>
        /// When the client chooses the mode, both auto modes map back to StrictAutoOnlineOffline
        /// and every other mode maps to OnlineOffline; otherwise the configured GeneralSetting
        /// value is returned.
        /// </summary>
        public ConnectionMode ConnectionMode
        {
            get
            {
                if(SessionManager.Instance.GeneralSetting.IsConnectionModeSetByClient)
                {
                    return IsAutoOnlineOfflineMode ? ConnectionMode.StrictAutoOnlineOffline : ConnectionMode.OnlineOffline;
                }
                else
                {
                    return SessionManager.Instance.GeneralSetting.ConnectionMode;
                }
            }
        }

        public CurrentConnectionMode CurrentConnectionMode
        {
            get
            {
                lock (_Lock)
                {
                    return _CurrentConnMode;
                }
            }
        }

        /// <summary>
        /// Does not look at _IsConnected: in auto modes an online call is always allowed to be
        /// attempted.
        /// </summary>
        public bool IsOnlineCallPossible
        {
            get
            {
                bool onlineCallPossible = false;
                lock (_Lock)
                {
                    onlineCallPossible = _CurrentConnMode == CurrentConnectionMode.Online || IsAutoOnlineOfflineMode;
                }
                return onlineCallPossible;
            }
        }

        /// <summary>
        /// Online always allows uploads, auto modes allow them only while connected, and Offline
        /// never does.
        /// </summary>
        public bool IsUploadPossible
        {
            get
            {
                bool uploadPossible = false;
                lock (_Lock)
                {
                    uploadPossible = _CurrentConnMode == CurrentConnectionMode.Online || (IsAutoOnlineOfflineMode && _IsConnected);
                }
                return uploadPossible;
            }
        }

        /// <summary>
        /// Reads _CurrentConnMode without taking _Lock; any unlisted mode is also treated as All.
        /// </summary>
        public PageOfflineType PageOfflineType
        {
            get
            {
                switch (_CurrentConnMode)
                {
                    case CurrentConnectionMode.Online:
                        return PageOfflineType.OnlineOnly;

                    case CurrentConnectionMode.Offline:
                        return PageOfflineType.OfflineOnly;

                    case CurrentConnectionMode.AutoOnlineOffline:
                    case CurrentConnectionMode.StrictAutoOnlineOffline:
                        return PageOfflineType.All;

                    default:
                        return PageOfflineType.All;
                }
            }
        }

        public ConnDisplayedState DisplayedState
        {
            get
            {
                lock (_Lock)
                {
                    return _DisplayedState;
                }
            }
            // The change event is raised while still holding _Lock; the handlers themselves run
            // later inside the BeginInvoke delegate.
            private set
            {
                lock (_Lock)
                {
                    if (_DisplayedState != value)
                    {
                        _DisplayedState = value;

                        FireConnDisplayedStateChanged(value);
                    }
                }
            }
        }

        public bool IsConnected
        {
            get
            {
                lock (_Lock)
                {
                    return _IsConnected;
                }
            }
            // Unlike DisplayedState, the change event is raised after the lock is released, and
            // only when the value actually flipped.
            private set
            {
                bool isChanged = false;
                lock (_Lock)
                {
                    if (_IsConnected != value)
                    {
                        _IsConnected = value;

                        isChanged = true;
                    }
                }

                if (isChanged)
                {
                    FireConnStateChanged(value);
                }
            }
        }

        private bool InvalidLicense
        {
            get
            {
                lock (_Lock)
                {
                    return _InvalidLicense;
                }
            }
            set
            {
                lock (_Lock)
                {
                    _InvalidLicense = value;
                }
            }
        }

        private bool IsO365AuthError
        {
            get
            {
                lock (_Lock)
                {
                    return _IsO365AuthError;
                }
            }
            set
            {
                lock (_Lock)
                {
                    _IsO365AuthError = value;
                }
            }
        }
        
        private bool IsBGSyncInProgress
        {
            get
            {
                lock (_Lock)
                {
                    return _IsBGSyncInProgress;
                }
            }
            set
            {
                lock (_Lock)
                {
                    _IsBGSyncInProgress = value;
                }
            }
        }

        /// <summary>
        /// Callers must call CalculateDisplayedState afterwards; this setter does not.
        /// </summary>
        public OfflineChangeLogStatus OfflineChangeStatus
        {
            get
            {
                lock (_Lock)
                {
                    return _OfflineChangeStatus;
                }
            }
            private set
            {
                lock (_Lock)
                {
                    _OfflineChangeStatus = value;
                }
            }
        }

        /// <summary>
        /// Only the strict auto mode disables online calls, and it does so for any status other
        /// than Synchronized: Pending, SyncError or BGSyncError.
        /// </summary>
        public bool IsOnlineCallDisabledInStrictMode
        {
            get
            {
                bool isDisabled = false;
                lock (_Lock)
                {
                    isDisabled = _CurrentConnMode == CurrentConnectionMode.StrictAutoOnlineOffline && (_OfflineChangeStatus != OfflineChangeLogStatus.Synchronized);
                }
                return isDisabled;
            }
        }

        #region Event Handlers and Management

        /// <summary>
        /// A disconnect whose exception matches neither type (including a null one) leaves both
        /// error flags unchanged. A matched error is persisted so that Create can rebuild the state
        /// after a restart. A reconnect clears both flags but removes only a persisted
        /// InvalidLicense error.
        /// </summary>
        public void OnConnectionStateChanged(bool connected, Exception ex)
        {
            IsConnected = connected;

            if (!IsConnected && IsSpecifiedException<InvalidLicenseException>(ex))
            {
                InvalidLicense = true;
                IsO365AuthError = false;

                // ex is non-null here, because IsSpecifiedException returns false for null.
                SessionManager.Instance.DatabaseManager.SaveSetting("BGSyncLastError", ex.Message);
                SessionManager.Instance.DatabaseManager.SaveSetting("BGSyncLastErrorType", (int)BackgroundSyncErrorType.InvalidLicense);
            }
            else if (!IsConnected && IsSpecifiedException<O365AuthenticationFailedException>(ex))
            {
                InvalidLicense = false;
                IsO365AuthError = true;

                SessionManager.Instance.DatabaseManager.SaveSetting("BGSyncLastError", ex.Message);
                SessionManager.Instance.DatabaseManager.SaveSetting("BGSyncLastErrorType", (int)BackgroundSyncErrorType.O365AuthFailed);
            }
            else if (IsConnected)
            {
                InvalidLicense = false;
                IsO365AuthError = false;

                RemoveInvalidLicenseIfNeeded();
            }

            CalculateDisplayedState();
        }

        /// <summary>
        /// Matches T or any subclass, either directly or as the InnerException of a
        /// ConfigLoadedException; only that one level of wrapping is unwrapped.
        /// </summary>
        private bool IsSpecifiedException<T>(Exception ex) where T : Exception
        {
            if (ex == null)
            {
                return false;
            }

            if (ex is T)
            {
                return true;
            }

            if (ex is ConfigLoadedException)
            {
                var configLoadedEx = (ConfigLoadedException)ex;
                if (configLoadedEx.InnerException != null)
                {
                    return configLoadedEx.InnerException is T;
                }
            }

            return false;
        }
        
        /// <summary>
        /// Sets BGSyncError in every mode. The displayed result still depends on the mode, and both
        /// mappings show Error for it.
        /// </summary>
        public void OnBackgroundSyncErrorOccured(
            string errorText,
            BackgroundSyncErrorType errorType,
            ChangeLogItem failedChangeLogItem)
        {
            SessionManager.Instance.DatabaseManager.SaveSetting("BGSyncLastError", errorText);
            SessionManager.Instance.DatabaseManager.SaveSetting("BGSyncLastErrorType", (int)errorType);

            // Must run while _LastFailedChangeLogId still holds the previous Id, so it can compare
            // old with new.
            HandleFailedChangeLogId(failedChangeLogItem);

            IsBGSyncInProgress = false;
            OfflineChangeStatus = OfflineChangeLogStatus.BGSyncError;

            CalculateDisplayedState();
        }

        public void OnBackgroundSyncStarted()
        {
            IsBGSyncInProgress = true;
            CalculateDisplayedState();
        }

        public void OnBackgroundSyncCanceled()
        {
            IsBGSyncInProgress = false;
            CalculateDisplayedState();
        }
        
        /// <summary>
        /// Blanking the persisted text makes CheckBGSyncError report no error on the next
        /// recalculation.
        /// </summary>
        public void OnBackgroundSyncFinishedSuccessfully()
        {
            IsBGSyncInProgress = false;

            OfflineChangeStatus = OfflineChangeLogStatus.Synchronized;

            SessionManager.Instance.DatabaseManager.SaveSetting("BGSyncLastError", string.Empty);

            CalculateDisplayedState();
        }

        /// <summary>
        /// Keeps an existing BGSyncError. Otherwise it picks only between Pending and Synchronized
        /// from the database, without checking for failed items, so a SyncError becomes Pending.
        /// Setting IsConnected false also raises the connection-state event if it changed.
        /// </summary>
        public void OnBackgroundSyncDisconnected()
        {
            if (OfflineChangeStatus != OfflineChangeLogStatus.BGSyncError)
            {
                OfflineChangeStatus = SessionManager.Instance.DatabaseManager.ArePendingOfflineChanges() ? OfflineChangeLogStatus.Pending : OfflineChangeLogStatus.Synchronized;
            }

            IsBGSyncInProgress = false;
            IsConnected = false;

            CalculateDisplayedState();
        }

        /// <summary>
        /// Unlike OnBackgroundSyncFinishedSuccessfully, this leaves the persisted background error
        /// text and the in-progress flag untouched.
        /// </summary>
        public void OnSyncFinishedSuccessfully()
        {
            OfflineChangeStatus = OfflineChangeLogStatus.Synchronized;

            CalculateDisplayedState();
        }

        public bool IsBGSyncError
        {
            get
            {
                lock (_Lock)
                {
                    return _OfflineChangeStatus == OfflineChangeLogStatus.BGSyncError;
                }
            }
        }

        /// <summary>
        /// A disconnect exception leaves the status unchanged, but the failed item is still
        /// recorded; a null exception counts as a real sync error.
        /// </summary>
        public void OnSyncErrorOccured(Exception ex, ChangeLogItem failedChangeLogItem)
        {
            if (ex == null || !AldeLinServiceCaller.IsDisconnectedException(ex))
            {
                OfflineChangeStatus = OfflineChangeLogStatus.SyncError;
            }

            HandleFailedChangeLogId(failedChangeLogItem);
            CalculateDisplayedState();
        }

        /// <summary>
        /// Recomputes the status from the database. OnlineCall preferences are cleared here only
        /// when the failing Id changes from one non-null value to another. When no item fails, a
        /// persisted error of type Other, or an empty text, is cleared, while other error types are
        /// kept. Example: pending changes, no failing item and type Other give Pending, and the
        /// error text is then blanked.
        /// </summary>
        public void OnChangeLogItemsChanged()
        {
            int? errChangeLogId;
            OfflineChangeStatus = CalculateOfflineChangeStatus(out errChangeLogId);

            if (errChangeLogId != null && _LastFailedChangeLogId != null && errChangeLogId.Value != _LastFailedChangeLogId.Value)
            {
                DontAskOrRememberHelper.ClearPreferences(DontAskOrRememberHelper.IdPrefix.OnlineCall);
            }

            if (errChangeLogId == null)
            {
                bool isBGSyncError;
                bool isBGSyncErrorWithoutChangeLog;
                CheckBGSyncError(out isBGSyncError, out isBGSyncErrorWithoutChangeLog);

                if (!isBGSyncErrorWithoutChangeLog)
                {
                    SessionManager.Instance.DatabaseManager.SaveSetting("BGSyncLastError", string.Empty);
                }
            }
            
            // Assigned after the comparison above, so the next call compares against this result.
            _LastFailedChangeLogId = errChangeLogId;

            CalculateDisplayedState();
        }

        public void RegisterConnDisplayedStateChangeEventHandler(Action<ConnDisplayedState> onStateChanged)
        {
            lock (_Lock)
            {
                _OnConnectionDisplayStateChanged += onStateChanged;
            }
        }

        public void UnregisterConnDisplayedStateChangeEventHandler(Action<ConnDisplayedState> onStateChanged)
        {
            lock (_Lock)
            {
                _OnConnectionDisplayStateChanged -= onStateChanged;
            }
        }

        /// <summary>
        /// The early return skips queuing when nobody is listening. The handler is re-read inside
        /// the delegate, so it reflects registrations as of when the delegate runs, not when it was
        /// queued.
        /// </summary>
        private void FireConnDisplayedStateChanged(ConnDisplayedState state)
        {
            lock (_Lock)
            {
                if (_OnConnectionDisplayStateChanged == null)
                {
                    return;
                }
            }

            MNPlatform.Inst.BeginInvoke(() =>
            {
                Action<ConnDisplayedState> handler;

                lock (_Lock)
                {
                    handler = _OnConnectionDisplayStateChanged;
                }

                if (handler != null)
                {
                    handler(state);
                }
            });
        }

        public void RegisterConnStateChangeEventHandler(Action<bool> onStateChanged)
        {
            lock (_Lock)
            {
                _OnConnectionStateChanged += onStateChanged;
            }
        }

        public void UnregisterConnStateChangeEventHandler(Action<bool> onStateChanged)
        {
            lock (_Lock)
            {
                _OnConnectionStateChanged -= onStateChanged;
            }
        }

        /// <summary>
        /// Same pattern as FireConnDisplayedStateChanged, for connectivity changes.
        /// </summary>
        private void FireConnStateChanged(bool isOnline)
        {
            lock (_Lock)
            {
                if (_OnConnectionStateChanged == null)
                {
                    return;
                }
            }
           
            MNPlatform.Inst.BeginInvoke(() =>
            {
                Action<bool> handler;

                lock (_Lock)
                {
                    handler = _OnConnectionStateChanged;
                }

                if (handler != null)
                {
                    handler(isOnline);
                }
            });
        }

        #endregion
        
        #region Static helper functions

        /// <summary>
        /// Pending changes with a failing item return BGSyncError if any error text is persisted,
        /// else SyncError, and report that item's Id. Pending changes without a failing item, or no
        /// pending changes, return BGSyncError only for a persisted error whose type is not Other.
        /// Example: no pending changes and a persisted InvalidLicense error give BGSyncError.
        /// </summary>
        private static OfflineChangeLogStatus CalculateOfflineChangeStatus(out int? lastFailedChangeLogId)
        {
            lastFailedChangeLogId = null;

            bool isBGSyncError;
            bool isBGSyncErrorWithoutChangeLog;
            CheckBGSyncError(out isBGSyncError, out isBGSyncErrorWithoutChangeLog);

            if (SessionManager.Instance.DatabaseManager.ArePendingOfflineChanges())
            {
                ChangeLogItem errChangeLog = SessionManager.Instance.DatabaseManager.GetErrorOrWarningChangeLog();
                if (errChangeLog != null)
                {
                    lastFailedChangeLogId = errChangeLog.Id;

                    return isBGSyncError ? OfflineChangeLogStatus.BGSyncError : OfflineChangeLogStatus.SyncError;
                }

                return isBGSyncErrorWithoutChangeLog ? OfflineChangeLogStatus.BGSyncError : OfflineChangeLogStatus.Pending;
            }
            
            return isBGSyncErrorWithoutChangeLog ? OfflineChangeLogStatus.BGSyncError : OfflineChangeLogStatus.Synchronized;
        }

        /// <summary>
        /// An error exists when its text is non-empty; type Other marks an error tied to a
        /// change-log item, so it does not count as an error "without change log".
        /// </summary>
        private static void CheckBGSyncError(out bool isBGSyncError, out bool isBGSyncErrorWithoutChangeLog)
        {
			string bgSyncLastError = SessionManager.Instance.DatabaseManager.LoadSetting("BGSyncLastError");
            BackgroundSyncErrorType bgSyncLastErrorType = (BackgroundSyncErrorType)SessionManager.Instance.DatabaseManager.LoadSettingInt("BGSyncLastErrorType");

            isBGSyncError = !string.IsNullOrEmpty(bgSyncLastError);
            isBGSyncErrorWithoutChangeLog = isBGSyncError && bgSyncLastErrorType != BackgroundSyncErrorType.Other;
        }

        /// <summary>
        /// Clears the OnlineCall preferences whenever the failing item appears, disappears or
        /// changes Id. Reporting the same Id twice keeps them.
        /// </summary>
        private void HandleFailedChangeLogId(ChangeLogItem failedChangeLogItem)
        {
            if ((_LastFailedChangeLogId != null && failedChangeLogItem == null) ||
                (_LastFailedChangeLogId == null && failedChangeLogItem != null) ||
                (_LastFailedChangeLogId != null && failedChangeLogItem != null && failedChangeLogItem.Id != _LastFailedChangeLogId.Value))
            {
                DontAskOrRememberHelper.ClearPreferences(DontAskOrRememberHelper.IdPrefix.OnlineCall);
            }

            if (failedChangeLogItem != null)
            {
                _LastFailedChangeLogId = failedChangeLogItem.Id;
            }
            else
            {
                _LastFailedChangeLogId = null;
            }
        }

        #endregion

        #region Destroy
        
        /// <summary>
        /// Only drops the event handlers; __Instance stays set, so Inst keeps returning the same
        /// object.
        /// </summary>
        public static void DestroyInstance()
        {
            if (__Instance == null)
            {
                return;
            }

            __Instance.Destroy();
        }

        /// <summary>
        /// Removes all subscribers from both events; the connection and sync state are left as they
        /// are.
        /// </summary>
        public void Destroy()
        {
            _OnConnectionStateChanged = null;
            _OnConnectionDisplayStateChanged = null;
        }

        #endregion
    }
}
