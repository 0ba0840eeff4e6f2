/*
 * Runs the login and refresh sequence and rebuilds the local databases from downloaded data. Login
 * wipes temporary files, handles changed login configurations, and then picks an online or offline
 * download path from the login type, whether an offline database exists, whether the same user is
 * logging in, and the user's answers. After a download it starts GPS tracking, the JavaScript
 * engine and the date and number formats. A LoginModeChangedException restarts Login with a
 * recomputed goal and connection mode. SynchDown fills the backup database, copies it into the
 * inactive live database, replays pending changes under the live database lock, and then switches
 * the live manager to that copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Card;
using AldeLin.Card.FieldValues;
using AldeLin.Database;
using AldeLin.Login;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Model.AldeLinConfiguration;
using AldeLin.Offline;
using AldeLin.Resources.Strings;
using AldeLin.Synchronization;
using AldeLin.Utils;

namespace AldeLin
{
  public partial class ConfigurationDownloader : ICancelable
  {
    #region Fields

    /// <summary>
    /// Shows progress text and asks the yes/no and checkbox questions whose answers choose the
    /// download path in Login.
    /// </summary>
    private IProgressView _ProgressView;
    private LoginConfiguration _LoginConfiguration;
    private O365AuthResult _O365AuthResult;
    /// <summary>
    /// Backing field for NotActiveLiveDbManager; it is only read or written through the property,
    /// so every access takes _DbManagerLock.
    /// </summary>
    private IDatabaseManager _NotActiveLiveDbManager;
    /// <summary>
    /// SynchDown reads _Config.ConfigInfo and passes _Config on without a null check, so it must be
    /// assigned before SynchDown runs.
    /// </summary>
    private Config _Config;
    private object _DbManagerLock = new object();

    /// <summary>
    /// Shared cancellation state: Cancel sets it, and SynchDown calls Check on it between its
    /// steps.
    /// </summary>
    private BackgroundSyncCancellation _Cancellation = new BackgroundSyncCancellation();

    /// <summary>
    /// Pages from the last download; Login returns them, hands them to the JavaScript engine, and
    /// SynchDown passes them to the offline file download.
    /// </summary>
    private List<Page> _Pages;
    /// <summary>
    /// SynchDown replaces this manager twice, first inside a using block and then with a reopened
    /// instance, so the lock makes each read or write of the reference atomic.
    /// </summary>
    public IDatabaseManager NotActiveLiveDbManager
    {
      get
      {
        lock (_DbManagerLock)
          return _NotActiveLiveDbManager;
      }
      private set
      {
        lock (_DbManagerLock)
          _NotActiveLiveDbManager = value;

      }
    }

    #endregion

    #region Constructors

    public ConfigurationDownloader(
      IProgressView progressView, LoginConfiguration loginConfiguration, O365AuthResult o365AuthResult)
    {
      _ProgressView = progressView;
      _LoginConfiguration = loginConfiguration;
      _O365AuthResult = o365AuthResult;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Discards the resulting connection mode and the cancellation flag and starts without a
    /// preloaded InitConfigResult.
    /// </summary>
    public List<Page> Login(LoginInfo loginInfo)
    {
      return Login(loginInfo, null, out _, out _);
    }

    public List<Page> Login(LoginInfo loginInfo, out CurrentConnectionMode newConnectionMode, out bool isCancelledByUser)
    {
      return Login(loginInfo, null, out newConnectionMode, out isCancelledByUser);
    }

    /// <summary>
    /// isCancelled starts as true and is set to false only where the user declines; the finally
    /// block reports isCancelledByUser as its negation, so a null result with isCancelledByUser
    /// true means the user refused.
    /// </summary>
    private List<Page> Login(LoginInfo loginInfo, InitConfigResult configResult, out CurrentConnectionMode newConnectionMode, out bool isCancelledByUser)
    {
      Trace.LogInfo("ConfigurationDownloader::Login: called");
      _ProgressView.ProgressMessage = Strings.LOGIN_AUTHENTICATION;

      bool dbReplayedWaitNeeded = false;
      bool continueLoginBecauseChanged = false;
      bool changedLoginCancelledByUser = false;

      // Set before any early return, so declined or failed logins report the incoming mode.
      newConnectionMode = loginInfo.CurrentConnMode;

      // Temporary directories are emptied on every call, refreshes included.
      foreach (string temporaryDirectory in MNPlatform.Inst.FileHelper.GetTempDirectories())
      {
        MNPlatform.Inst.SystemFileHelper.DeleteAllFiles(temporaryDirectory, true);
      }

      if (loginInfo.IsLogin)
      {
        // Only a real login clears the remembered answers for online-call prompts.
        DontAskOrRememberHelper.ClearPreferences(DontAskOrRememberHelper.IdPrefix.OnlineCall);
      }

      bool isCancelled = true;
      try
      {
        // Refreshes skip configuration restore; a Canceled result means the configuration changed
        // and the user would not log in.
        if (loginInfo.Type != LoginType.Refresh)
        {
          LoginConfigRestoreType configRestoreType = HandleLoginConfigurations();
          if (configRestoreType == LoginConfigRestoreType.Canceled)
          {
            /*setting changed, but user refused to login*/
            isCancelled = false;
            return null;
          }
          // Restoring a saved configuration counts as the same user, so the existing offline data
          // can be kept.
          if (configRestoreType == LoginConfigRestoreType.BackupAndRestore
              || configRestoreType == LoginConfigRestoreType.Restore)
          {
            loginInfo.IsSameUser = true;
          }
        }

        // Offline and refresh logins depend on whether a backup database with offline data already
        // exists.
        if (loginInfo.Type != LoginType.Online)
        {
          bool hasOfflineDatabase = HasOfflineDatabase(SessionManager.Instance.BackupDatabaseManager);
          Trace.LogInfo("ConfigurationDownloader::Login: hasOfflineDatabase = " + hasOfflineDatabase);
          if (hasOfflineDatabase)
          {
            if (loginInfo.IsSameUser)
            {
              if (loginInfo.ForceOffline)
              {
                // Forced offline logins reuse the local data without asking, by calling Download
                // with false.
                _Pages = Download(loginInfo, false, configResult, out dbReplayedWaitNeeded);
              }
              else
              {
                DontAskOrRememberHelper.Id rememberId = DontAskOrRememberHelper.Id.SyncAtOffline;
                // Saves the answer only when the user ticks the remember checkbox, so an unticked
                // answer is asked again next time.
                Action<bool, bool> saveRememberedSetting = (ok, isChecked) =>
                {
                  if (isChecked)
                  {
                    DontAskOrRememberHelper.SaveSetting(rememberId, ok);
                  }
                };

                var refreshMessageAnswerStored = DontAskOrRememberHelper.LoadSetting(DontAskOrRememberHelper.Id.SyncAtOffline);
                // A stored YES, a refresh, an automatic online/offline switch or an
                // offline-to-offline mode change skips the question and uses the two-argument
                // Download, whose result tells the finally block whether to start sync.
                if (refreshMessageAnswerStored == AnswerStored.YES
                  || loginInfo.Type == LoginType.Refresh
                  || loginInfo.IsAutoOnlineOffline
                  || loginInfo.IsLoginModeChangedFromOfflineToOffline)
                {
                  dbReplayedWaitNeeded = Download(loginInfo, configResult);
                }
                else if (refreshMessageAnswerStored == AnswerStored.NOT_SET)
                {
                  if (_ProgressView.ShowQuestionWithCheckbox(
                    Strings.OFFLINE_DOWNLOAD_DATA_MESSAGE_TITLE,
                    Strings.OFFLINE_DOWNLOAD_DATA_REFRESH,
                    Strings.QUESTION_DIALOG_REMEMBER,
                    saveRememberedSetting))
                  {
                    dbReplayedWaitNeeded = Download(loginInfo, configResult);
                  }
                  else
                  {
                    _Pages = Download(loginInfo, false, configResult, out dbReplayedWaitNeeded);
                  }
                }
                else
                {
                  // Any other stored answer keeps the local data without asking.
                  _Pages = Download(loginInfo, false, configResult, out dbReplayedWaitNeeded);
                }
              }
            }
            else
            {
              // The offline database belongs to a different user, so it is deleted before a full
              // download, and only after the user confirms; pending changes get a stronger
              // warning.
              if (ArePendingOfflineChanges())
              {
                if (_ProgressView.ShowYesNoQuestion(Strings.OFFLINE_DOWNLOAD_DATA_MESSAGE_TITLE, Strings.OTHER_USER_HAS_GOT_PENDING_MODIFICATIONS))
                {
                  DeleteDatabaseAndFiles(true);
                  _Pages = Download(loginInfo, true, configResult, out dbReplayedWaitNeeded);
                }
                else
                {
                  isCancelled = false;
                  return null;
                }
              }
              else if (_ProgressView.ShowYesNoQuestion(Strings.OFFLINE_DOWNLOAD_DATA_MESSAGE_TITLE, Strings.OFFLINE_DOWNLOAD_DATA_REQUIRED))
              {
                DeleteDatabaseAndFiles(true);
                _Pages = Download(loginInfo, true, configResult, out dbReplayedWaitNeeded);
              }
              else
              {
                isCancelled = false;
                return null;
              }
            }
          }
          else if (loginInfo.Type == LoginType.Refresh || _ProgressView.ShowYesNoQuestion(Strings.OFFLINE_DOWNLOAD_DATA_MESSAGE_TITLE, Strings.OFFLINE_DOWNLOAD_DATA_REQUIRED))
          {
            _Pages = Download(loginInfo, true, configResult, out dbReplayedWaitNeeded);
          }
          else
          {
            isCancelled = false;
            return null;
          }
        }
        else
        {
          try
          {
            _Pages = Download(loginInfo, true, configResult, out dbReplayedWaitNeeded);
          }
          catch (Exception exception)
          {
            // The fallback runs only when the same user logs in online, a backup database exists,
            // and the failure is not a mode change; otherwise the exception is rethrown.
            if (loginInfo.IsSameUser
                && HasOfflineDatabase(SessionManager.Instance.BackupDatabaseManager)
                && loginInfo.Goal == LoginGoal.LoginOnline
                && !(exception is LoginModeChangedException))
            {
              LoadCache(loginInfo);
              if (SessionManager.Instance.GeneralSetting.ConnectionMode == ConnectionMode.OnlineOffline)
              {
                // In OnlineOffline mode the offline data is loaded, and the ConfigLoadedException
                // carries the original error and the Offline mode to the caller; in other modes
                // the original exception is rethrown after LoadCache.
                _Pages = Download(new LoginInfo(LoginGoal.LoginOffline, CurrentConnectionMode.Offline, loginInfo.IsSameUser, ConnectionMode.OnlineOffline), false, configResult, out dbReplayedWaitNeeded);
                throw new ConfigLoadedException(exception, CurrentConnectionMode.Offline);
              }
            }
            throw;

          }

          // A null result from the online download means the configuration changed and the user
          // declined to continue.
          if (_Pages == null)
          {
            /*setting changed, but user refused to login*/
            isCancelled = false;
            return null;
          }
        }

        // GPS start and the cleanup of offline files apply to logins and mode changes, never to
        // refreshes.
        if (loginInfo.Type != LoginType.Refresh)
        {
          if (MNPlatform.Inst.PlatformBehavior.IsGPSSupported)
            SessionManager.Instance.GPSTrackingManager.Start(false);

          if (loginInfo.Goal == LoginGoal.LoginOffline || loginInfo.Goal == LoginGoal.LoginOnline)
          {
            DeleteOfflineCreatedNotCacheableFiles();
          }
        }

        /*mn-js: JavaScriptExecutor.InitEngine(...) should be called also at AutomaticOnline to OnlineOffline mode change, so legacy OnlineFunctions on the cached offline pages work also there!*/
        if (loginInfo.Type != LoginType.Online
          && MNPlatform.Inst.PlatformBehavior.IsJSSupported
          && _Pages != null
          && !loginInfo.IsBgSync)
        {
          SessionManager.Instance.JavaScriptExecutor.InitEngine(_Pages, loginInfo.CurrentConnMode, loginInfo.IsLogin);
        }

        if (!loginInfo.IsBgSync)
        {
          // These formats live in static fields shared by all field values; background syncs leave
          // them unchanged.
          DateTimeFieldValue.UP_FILTER_FORMAT = SessionManager.Instance.SettingsByLogin.LoadSetting("UpDateTimeFormat");
          DateTimeFieldValue.TIME_ZONE = SessionManager.Instance.SettingsByLogin.LoadSetting("ServerTimeZone");
          DateFieldValue.UP_FILTER_FORMAT = SessionManager.Instance.SettingsByLogin.LoadSetting("UpDateFormat");
          DecimalFieldValue.UP_FILTER_SEPARATOR = SessionManager.Instance.SettingsByLogin.LoadSetting("UpDecimalSeparator"); ;
        }
        newConnectionMode = loginInfo.CurrentConnMode;
      }
      catch (LoginModeChangedException ex)
      {
        // Only a real login restarts after a mode change; refreshes and mode switches rethrow the
        // exception to the caller.
        if (loginInfo.IsLogin)
        {
          continueLoginBecauseChanged = true;

          // Example: server mode OnlineOffline with goal LoginOffline gives Offline, and with any
          // other goal gives Online; any other server mode is cast straight to
          // CurrentConnectionMode, so the two enums must have matching values.
          CurrentConnectionMode newCurrentConnMode = ex.InitConfigResult.Config.GeneralSettings.ConnectionMode == ConnectionMode.OnlineOffline ?
                                                     (loginInfo.Goal == LoginGoal.LoginOffline)
                                                      ? CurrentConnectionMode.Offline
                                                      : CurrentConnectionMode.Online
                                                   : (CurrentConnectionMode)ex.InitConfigResult.Config.GeneralSettings.ConnectionMode;

          LoginGoal newGoal = CalculateLoginGoal(loginInfo, newCurrentConnMode);

          // The retry reuses the configuration from the exception and passes the previous
          // connection mode; its cancellation flag is copied out in the finally block.
          return Login(new LoginInfo(newGoal, newCurrentConnMode, loginInfo.IsSameUser, ex.InitConfigResult.Config.GeneralSettings.ConnectionMode, loginInfo.CurrentConnMode), ex.InitConfigResult, out newConnectionMode, out changedLoginCancelledByUser);

        }
        else
          throw;
      }
      finally
      {
        if (continueLoginBecauseChanged)
          isCancelledByUser = changedLoginCancelledByUser;
        else
        {
          if (isCancelled)
          {
            // Sync starts after an offline login whose download needs a replay wait, or after
            // going offline; this also runs when an exception leaves the try block, because
            // isCancelled is still true then.
            if ((loginInfo.Goal == LoginGoal.LoginOffline && dbReplayedWaitNeeded) ||
            loginInfo.Goal == LoginGoal.GoOffline)
            {
              SessionManager.Instance.LogoutHandler.StartSync();
            }
          }

          isCancelledByUser = !isCancelled;
        }

      }

      return _Pages;
    }

    /// <summary>
    /// Maps the connection mode and login type to a goal; for example Online with a background
    /// refresh gives RefreshOnlineBackground, and Offline with a plain mode switch gives GoOffline.
    /// </summary>
    private static LoginGoal CalculateLoginGoal(LoginInfo loginInfo, CurrentConnectionMode currentConnMode)
    {
      if (currentConnMode == CurrentConnectionMode.Online)
      {
        if (loginInfo.IsLogin)
        {
          return LoginGoal.LoginOnline;
        }
        if (loginInfo.Type == LoginType.Refresh)
        {
          if (loginInfo.IsBgSync)
            return LoginGoal.RefreshOnlineBackground;
          return LoginGoal.RefreshOnline;
        }
        return LoginGoal.GoOnline;
      }
      else
      {
        if (loginInfo.IsLogin)
        {
          return LoginGoal.LoginOffline;
        }
        if (loginInfo.Type == LoginType.Refresh)
        {
          if (loginInfo.IsBgSync)
            return LoginGoal.RefreshOfflineBackground;
          return LoginGoal.RefreshOffline;
        }
        return LoginGoal.GoOffline;
      }
    }

    /*offline created files which are not cacheble, should be delete after going online (at automatic mode change or at manual one)*/
    private static void DeleteOfflineCreatedNotCacheableFiles()
    {
      // A file is removed when its change log item is gone, or when its blob upload is
      // synchronized or dismissed; files with uploads still pending are kept.
      foreach (int clId in SessionManager.Instance.CacheableFileDownloader.GetOfflineFileChangeLogIds())
      {
        ChangeLogItem clItem = SessionManager.Instance.DatabaseManager.GetChangeLogItem(clId, false);
        if (clItem == null || (clItem.Type == CLType.BlobUpload && (clItem.Status == CLStatus.Synchronized || clItem.Status == CLStatus.SynchDismissed)))
        {
          new OfflineFileHelper().DeleteFile(clId);
          SessionManager.Instance.CacheableFileDownloader.DeleteOfflineFiles(clId);
        }
      }
    }

    /// <summary>
    /// Only sets the flag; the work stops when SynchDown reaches its next Check.
    /// </summary>
    public void Cancel()
    {
      Trace.LogInfo("ConfigurationDownloader::Cancel: called");
      _Cancellation.Cancel();
    }
		#endregion

		#region private "workers"
		/// <summary>
		/// Builds the new data in the backup database, copies it into the inactive live database,
		/// replays changes made meanwhile, and switches to that database; isOffline also saves the
		/// configuration and downloads offline files.
		/// </summary>
		private void SynchDown(bool isOffline, bool isBgSync)
		{
		  Trace.LogInfo("SynchDown: called");
      _Cancellation.Check();
			if (isOffline)
			{
				SaveConfiguration(_Config, false, null, isBgSync);
        Trace.LogInfo("SynchDown: config saved");
      }

      _Cancellation.Check(); 

		  DatabaseType notActiveLiveDbType;
      // The out value is the live database type that is not active now; the new data is built
      // there.
      DatabaseManagerCommon.GetActiveLiveDbType(out notActiveLiveDbType);
      // Zeroed in the backup database before it is filled and copied, so the copy starts with this
      // value at 0.
      SessionManager.Instance.BackupDatabaseManager.SaveSetting("ChangeLogLastReplayTime", 0);
      // The first argument is true for online syncs; the returned flag is stored only after the
      // database switch succeeds.
      bool offlineDataDownloaded = SaveOfflineAndCacheablePages(!isOffline, _Config.ConfigInfo.QueryID, _Config, SessionManager.Instance.BackupDatabaseManager);
      _Cancellation.Check(); 
      
      Trace.LogInfo("SynchDown: offline pages downloaded");

      // The using block disposes this manager after the copy, so the property points to a disposed
      // instance until it is reopened below.
      using (NotActiveLiveDbManager = MNPlatform.Inst.CreateDatabaseManager(notActiveLiveDbType, null))
      {
        SessionManager.Instance.BackupDatabaseManager.CopyTo(NotActiveLiveDbManager);
        Trace.LogInfo("SynchDown: backup db copied to not active live");
      }
      _Cancellation.Check();
      if(isOffline)
      {
        SessionManager.Instance.CacheableFileDownloader.DownloadOfflineFiles(_ProgressView, _Pages, _Cancellation, SessionManager.Instance.BackupDatabaseManager);
        Trace.LogInfo("SynchDown: offline files downloaded");
      }

      _Cancellation.Check();

      _ProgressView.ProgressMessage = Strings.PLEASE_WAIT;

      //Reopen not active Live db,
      //because threre was an error, during saving to the database with the not actice Live dbManager.
      NotActiveLiveDbManager = MNPlatform.Inst.CreateDatabaseManager(notActiveLiveDbType, null);
      //if there is anything inside ChangeLog, replay the changes
      bool holdingLock = false;
      try
      {
        try
        {
          _Cancellation.Check();

          // These lists live outside the loop, so each replay pass can use what the earlier passes
          // collected.
          List<UnifiedCardId> lastIdAccessCollection = new List<UnifiedCardId>();
          List<ChangeLogItem> changedLogs = new List<ChangeLogItem>();

          bool replayDone, flowFiltersCopied, userKeySelectionsCopied;
          bool firstTime = true;
          bool firstTimeFlowFilter = true;
          bool firstTimeUserKeySelection = true;
          // Each pass first replays change logs, copies flow filters only if nothing was replayed,
          // and copies user key selections only if neither step did work; the loop ends only after
          // a pass finds nothing to do.
          do
          {
            replayDone = false;
            flowFiltersCopied = false;
            userKeySelectionsCopied = false;
            if (!firstTime)
            {
              // sleep 1 second because if we are replaying the last log, WE CAN BE CAPTURED BY A MUSTSYNCALL - sleeping here makes probability smaller!
              for (int i = 0; i < 4; i++)
              {
                MNPlatform.Inst.Sleep(250);
                _Cancellation.Check();
              }
            }

            // The lock is taken again when a helper released it in the previous pass.
            if (!holdingLock)
            {
              SessionManager.Instance.DatabaseManager.AcquireLock(true);
              holdingLock = true;
              Trace.LogInfo("SynchDown: locked for replaying");
            }

            replayDone = ReplayChangeLogs(NotActiveLiveDbManager, firstTime, lastIdAccessCollection, changedLogs, ref holdingLock);
            firstTime = false;
            Trace.LogInfo("SynchDown: ReplayChangeLogs finished " + replayDone);
            if (!replayDone)
            {
              flowFiltersCopied = CopyChangedFlowFilters(NotActiveLiveDbManager, firstTimeFlowFilter, ref holdingLock);
              firstTimeFlowFilter = false;
              Trace.LogInfo("SynchDown: CopyChangedFlowFilters finished " + flowFiltersCopied);
              if (!flowFiltersCopied)
              {
                userKeySelectionsCopied = CopyChangedUserKeySelections(NotActiveLiveDbManager, firstTimeUserKeySelection, ref holdingLock);
                firstTimeUserKeySelection = false;
                Trace.LogInfo("SynchDown: CopyChangedUserKeySelections finished " + userKeySelectionsCopied);
              }
            }
          }
          while (replayDone || flowFiltersCopied || userKeySelectionsCopied);

          // Copies the background sync error state from the current live database, so the switch
          // does not lose it.
          NotActiveLiveDbManager.SaveSetting("BGSyncLastError", SessionManager.Instance.DatabaseManager.LoadSetting("BGSyncLastError"));
          NotActiveLiveDbManager.SaveSetting("BGSyncLastErrorType", SessionManager.Instance.DatabaseManager.LoadSetting("BGSyncLastErrorType"));
        }
        catch(Exception exception)
        {
          // On failure the new manager is disposed and the error is rethrown, so the old live
          // database stays active.
          Trace.LogError(exception);
          NotActiveLiveDbManager.Dispose(); 
          throw;
        }

        //After we got locks everywhere, we can switch the database manager to the updated db
        SessionManager.Instance.DatabaseManager.ChangeDbType(NotActiveLiveDbManager);
        DatabaseManagerCommon.SetActiveLiveDbType(notActiveLiveDbType);
        
        if (offlineDataDownloaded)
        {
          SessionManager.Instance.BackupDatabaseManager.SaveSetting("SETTINGS_OFFLINE_DATA_DOWNLOADED", true);
        }
        Trace.LogInfo("SynchDown: db type changed to not active live: " + notActiveLiveDbType);
      }
      finally
      {
        // Also runs when replay throws, so a lock taken inside the loop is never left held.
        if (holdingLock)
        {
          SessionManager.Instance.DatabaseManager.ReleaseLock(true);
          Trace.LogInfo("SynchDown: unlocked for replaying");
        }
      }
      
    }

    /// <summary>
    /// Runs once, guarded by LastCardIdsMerged; for each key in the live database the larger value
    /// wins (live 10, backup 12 gives 12), and keys found only in the backup are not kept, because
    /// the merged set is built from the live keys alone.
    /// </summary>
    private static void MergeLastCardIdsToBackupDb()
    {
      if (SessionManager.Instance.BackupDatabaseManager.LoadSettingBool("LastCardIdsMerged"))
      {
        return;
      }
      SessionManager.Instance.BackupDatabaseManager.RunInTransaction(
        () =>
        {
          IDictionary<string, OfflineCardId> liveDictionary = SessionManager.Instance.DatabaseManager.GetLastCardIds();
          IDictionary<string, OfflineCardId> backupDictionary = SessionManager.Instance.BackupDatabaseManager.GetLastCardIds();

          Dictionary<string, OfflineCardId> mergedDictionary = new Dictionary<string, OfflineCardId>();

          foreach (string key in liveDictionary.Keys)
          {
            if (backupDictionary.ContainsKey(key)
                && (backupDictionary[key].Value > liveDictionary[key].Value)
              )
            {
              Trace.LogInfo("SynchDown: last card id used from backup - {0} - {1}", key, backupDictionary[key].ToString());
              mergedDictionary[key] = backupDictionary[key];
            }
            else
            {
              mergedDictionary[key] = liveDictionary[key];
            }
          }

          SessionManager.Instance.BackupDatabaseManager.ResetLastCardIds(mergedDictionary);
          Trace.LogInfo("SynchDown: last card ids copied to backup");
        }
      );
      // The flag is set only after the transaction returns, so a failed merge is tried again on
      // the next call.
      SessionManager.Instance.BackupDatabaseManager.SaveSetting("LastCardIdsMerged", true);
    }

    
    #endregion
  }
}
