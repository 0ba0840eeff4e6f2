/*
 * Holds the state of one logged-in session as a process-wide singleton. The constructor opens the
 * per-login settings store, the app settings, and the live and backup databases, builds a SOAP
 * caller linked to a logout handler, and loads the favorites, navigation panel, shortcut and
 * printer managers. Create disposes any current session before building a new one. Recreate
 * rebuilds the session from the current login configuration, restores the user info, general
 * settings and configuration, and marks it Initialized. Dispose releases the disposable stores and
 * clears the references.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using AldeLin.Database;
using AldeLin.Favorite;
using AldeLin.List.Filter;
using AldeLin.Login;
using AldeLin.WebService.Caller;
using AldeLin.Card;
using AldeLin.GPSTracking;
using AldeLin.Shortcut;
using AldeLin.Printer;
using AldeLin.Utils;

namespace AldeLin
{
    using AldeLin.Model.Configuration;
    using AldeLin.Offline;

    public class SessionManager: IDisposable
    {
        private CacheableFileDownloader _CacheableFileDownloader;

        /// <summary>
        /// The static constructor fills this with a SimpleSingletonInstance, and Instance, Create,
        /// Recreate and Destroy all go through it, so replacing the handler changes where the
        /// session is kept.
        /// </summary>
        public static ISingletonInstance<SessionManager> InstanceHandler { get; set; }
        public Configuration Configuration { get; protected set; }
        public SOAPCaller SOAPCaller { get; private set; } 
        /// <summary>
        /// Passes straight through to SOAPCaller, so it throws a NullReferenceException after
        /// Dispose has cleared SOAPCaller, or on an instance built with the protected constructor.
        /// </summary>
        public O365AuthResult O365AuthResult
        {
            get { return SOAPCaller.O365AuthResult; }
            set { SOAPCaller.O365AuthResult = value; }
        }

        public LogoutHandler LogoutHandler { get; private set; }
        public IDatabaseManager DatabaseManager { get; protected set; }
        public IDatabaseManager BackupDatabaseManager { get; protected set; }
        public ISettingDBManager AppSettings { get; private set; }
        public LoginConfiguration LoginConfiguration { get; private set; }
        public ILoginSettingDatabaseManager SettingsByLogin { get; protected set; }
        public DatabaseType ActiveLiveDbType { get; private set; }
        public FavoritesManager FavoritesManager { get; private set; }
        public SavedFiltersManager SavedFiltersManager { get; private set; }
        public LastUsedFilterOptionManager LastUsedFilterOptionManager { get; private set; }
        public NavPanelVisibilityManager NavPanelVisibilityManager { get; private set; }
        public GPSTrackingManagerBase GPSTrackingManager { get; set; }
        public Dictionary<string, string> UserInfos { get; set; }
        public ShortcutSettingsManager ShortcutSettingsManager { get; private set; }

        public CacheableFileDownloader CacheableFileDownloader
        {
            // Reads the backing field while holding the static CacheableFileDownloader.Lock, which
            // the constructor also takes when it assigns the field. lockTaken makes sure Exit runs
            // only if Enter actually took the lock.
            get { bool lockTaken = false; CacheableFileDownloader ret; try { Monitor.Enter(CacheableFileDownloader.Lock, ref lockTaken); ret = _CacheableFileDownloader; } finally { if (lockTaken) Monitor.Exit(CacheableFileDownloader.Lock); } return ret; }
        }

        public GeneralSetting GeneralSetting { get; set; }
        public JavaScriptExecutor JavaScriptExecutor { get; private set; }
        public Dictionary<string, object> ImageResourceCache { get; private set; }
        public PrinterManager PrinterManager { get; private set; }
        
        /// <summary>
        /// The constructor sets this to false, and Recreate sets it to true only after the
        /// configuration has been applied.
        /// </summary>
        public bool Initialized { get; set; }

        public static SessionManager Instance
        {
            // Returns null before the first Create and after Destroy.
            get { return InstanceHandler.Instance; }
        }

        static SessionManager()
        {
            InstanceHandler = new SimpleSingletonInstance<SessionManager>();
        }

        /// <summary>
        /// Leaves every member null so that subclasses can fill them in themselves.
        /// </summary>
        protected SessionManager()
        {
        }

        private SessionManager(LoginConfiguration loginConfig, DatabaseType activeLiveDbType, O365AuthResult o365AuthResult)
        {
            Initialized = false;

            LoginConfiguration = loginConfig;

            SettingsByLogin = loginConfig.GetLoginSettingDatabaseManager();

            LogoutHandler = new LogoutHandler();
            // The caller and the handler point at each other: the caller gets the handler, and the
            // handler's SoapCaller is set to that same caller.
            LogoutHandler.SoapCaller = SOAPCaller = new SOAPCaller(loginConfig, LogoutHandler, SettingsByLogin, o365AuthResult);

            // Each try block undoes only what the earlier steps opened. For example, if the backup
            // database fails to open, the login settings, app settings and live database are
            // closed and the exception is rethrown.
            try
            {
                AppSettings = MNPlatform.Inst.CreateSettingDBManager();
            }
            catch (Exception)
            {
                SettingsByLogin.CloseDb();
                throw;
            }
            try
            {
                DatabaseManager = MNPlatform.Inst.CreateDatabaseManager(activeLiveDbType, null);
            }
            catch (Exception)
            {
                SettingsByLogin.CloseDb();
                AppSettings.Dispose();
                throw;
            }
            try
            {
                BackupDatabaseManager = MNPlatform.Inst.CreateDatabaseManager(DatabaseType.Backup, null);
            }
            catch (Exception)
            {
                SettingsByLogin.CloseDb();
                AppSettings.Dispose();
                DatabaseManager.CloseDb();
                throw;
            }
            try
            {
                // Set only after all stores have opened without error.
                ActiveLiveDbType = activeLiveDbType;

                FavoritesManager = new FavoritesManager();
                // Saving right after loading writes the loaded favorites straight back.
                // PrinterManager below follows the same pattern.
                FavoritesManager.Load();
                FavoritesManager.Save();

                // The saved-filter and last-used-filter managers are not loaded here.
                // InitWithConfiguration loads them after Configuration has been set.
                SavedFiltersManager = new SavedFiltersManager();

                LastUsedFilterOptionManager = new LastUsedFilterOptionManager();

                NavPanelVisibilityManager = new NavPanelVisibilityManager();
                NavPanelVisibilityManager.Load();

                GPSTrackingManager = MNPlatform.Inst.CreateGPSTrackingManager();

                ShortcutSettingsManager = new ShortcutSettingsManager();
                ShortcutSettingsManager.Load(SettingsByLogin);

                // Takes the same lock that the CacheableFileDownloader getter uses.
                lock (CacheableFileDownloader.Lock)
                {
                    _CacheableFileDownloader = new CacheableFileDownloader();
                }

                JavaScriptExecutor = new JavaScriptExecutor();

                ImageResourceCache = new Dictionary<string, object>();

                PrinterManager = new PrinterManager();
                PrinterManager.Load();
                PrinterManager.Save();
            }
            catch (Exception ex)
            {
                // A failure here is logged, the four stores are closed, and the exception is
                // rethrown to the caller of Create.
                Trace.LogError(ex);
                SettingsByLogin.CloseDb();
                AppSettings.Dispose();
                DatabaseManager.CloseDb();
                BackupDatabaseManager.CloseDb();
                throw;
            }
        }

        public static void Create(LoginConfiguration loginConfig, DatabaseType activeLiveDbType, O365AuthResult o365AuthResult)
        {
            // The old session's databases are disposed before the new ones open. If the
            // constructor then throws, Instance stays null.
            Destroy();

            InstanceHandler.Instance = new SessionManager(loginConfig, activeLiveDbType, o365AuthResult);
        }

        public static void Recreate(
            Configuration config, 
            Dictionary<string, string> userInfo, 
            GeneralSetting generalSetting,
            DatabaseType activeLiveDbType,
            O365AuthResult o365AuthResult, bool connectionStateChangedCallNeeded)
        {
            // The argument is evaluated before Create calls Destroy, so the old LoginConfiguration
            // is read while the old instance still exists. An instance must exist before Recreate
            // is called.
            Create(InstanceHandler.Instance.LoginConfiguration, activeLiveDbType, o365AuthResult);
            InstanceHandler.Instance.UserInfos = userInfo;
            InstanceHandler.Instance.GeneralSetting = generalSetting;
            // This has to run on the new instance because it loads the filter managers that the
            // constructor created but left unloaded.
            InstanceHandler.Instance.InitWithConfiguration(config);
            InstanceHandler.Instance.SOAPCaller.ConnectionStateChangedCallNeeded = connectionStateChangedCallNeeded;
            InstanceHandler.Instance.Initialized = true;
        }

        public static void Destroy()
        {
            // Does nothing when no session exists, so calling it repeatedly has no effect.
            if (InstanceHandler.Instance == null)
                return;

            InstanceHandler.Instance.Dispose();
            InstanceHandler.Instance = null;
        }

        public void InitWithConfiguration(Configuration config)
        {
            // Configuration is assigned before the two filter managers load.
            Configuration = config;
            SavedFiltersManager.Load();
            LastUsedFilterOptionManager.Load();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing flag is not read. Each store is disposed and then set to null, so a second
        /// call skips it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (DatabaseManager != null)
            {
                DatabaseManager.Dispose();
                DatabaseManager = null;
            }

            if (BackupDatabaseManager != null)
            {
                BackupDatabaseManager.Dispose();
                BackupDatabaseManager = null;
            }

            if (AppSettings != null)
            {
                AppSettings.Dispose();
                AppSettings = null;
            }

            if (GPSTrackingManager != null)
            {
                GPSTrackingManager.Dispose();
                GPSTrackingManager = null;
            }

            if (SettingsByLogin != null)
            {
                SettingsByLogin.Dispose();
                SettingsByLogin = null;
            }

            // After this, properties such as O365AuthResult, which go through SOAPCaller, can no
            // longer be used.
            Configuration = null;
            LogoutHandler = null;
            SOAPCaller = null;
            LoginConfiguration = null;
            FavoritesManager = null;
            SavedFiltersManager = null;
            NavPanelVisibilityManager = null;
            UserInfos = null;
            GeneralSetting = null;
            ShortcutSettingsManager = null;
            _CacheableFileDownloader = null;
            PrinterManager = null;

            // The script engine is torn down explicitly before its executor is released.
            if (JavaScriptExecutor != null) {
                JavaScriptExecutor.DestroyEngine ();
                JavaScriptExecutor = null;
            }
        }
    }
}
