/*
 * Saves the app state to AppState.xml through a replaceable load/save handler and later restores
 * it, through one shared instance at a time. Saving needs a registered PagesController, since
 * CreateAppState collects page state from it and session state from SessionManager. Without a
 * controller, saving deletes the file instead. At start-up, LoadAppState reads the file into
 * AppState. Restore then rebuilds the session and starts GPS, JavaScript, background sync and
 * connection monitoring.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using AldeLin.Database;
using AldeLin.Login;
using AldeLin.Synchronization;
using AldeLin.Utils;
using AldeLin.Utils.Modal;
using AldeLin.Model.Configuration;
using AldeLin.Pages;
using AldeLin.WebService;

namespace AldeLin.State
{
    public class StateRestoreHelper
    {
        /// <summary>
        /// Relative name given to the load/save handler, used alike for save, load, existence check
        /// and delete.
        /// </summary>
        const string APP_STATE_FILE_PATH = "AppState.xml";

        PagesController _PagesController;

        public AppState AppState { get; private set; }
        
        public bool RestoreNeeded { get; private set; }

        public static ISingletonInstance<StateRestoreHelper> InstanceHandler { get; set; }
        
        public static ILoadSaveHandler LoadSaveHandler { get; set; }

        public static StateRestoreHelper Instance
        {
            get { return InstanceHandler.Instance; }
        }

        protected StateRestoreHelper(bool restoreNeeded)
        {
            RestoreNeeded = restoreNeeded;
        }

        static StateRestoreHelper()
        {
            InstanceHandler = new SimpleSingletonInstance<StateRestoreHelper>();
            LoadSaveHandler = new FileLoadSaveHandler();
        }

        public static void Create(bool restoreNeeded)
        {
            InstanceHandler.Instance = new StateRestoreHelper(restoreNeeded);
        }

        public void RegisterPagesController(PagesController controller)
        {
            _PagesController = controller;
        }

        public void UnregisterPagesController()
        {
            _PagesController = null;
        }

        public void SaveAppState()
        {
            SaveAppState(null, null);
        }

        /// <summary>
        /// Either argument may be null, and then its modal dialog or message box state is left out
        /// of the saved state.
        /// </summary>
        public void SaveAppState(ModalDialogHandlerBase modalDialogHandler, IMessageBoxHelper messageBoxHelper)
        {
            // With no controller there are no pages to save, so any earlier saved file is removed
            // rather than left to be restored.
            if (_PagesController == null)
            {
                DeleteSavedAppState();
                return;
            }
            
            AppState state = CreateAppState(modalDialogHandler, messageBoxHelper);
            using (MemoryStream ms = new MemoryStream())
            {
                XmlSerializer x = new XmlSerializer(typeof(AppState));
                XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
                // Setting CheckCharacters to false lets the writer emit characters that XML 1.0
                // forbids instead of throwing. LoadAppState turns the same check off on the reader
                // so it can load them back.
                xmlWriterSettings.CheckCharacters = false;
                
                x.Serialize(XmlWriter.Create(ms, xmlWriterSettings), state);
                
                LoadSaveHandler.Save(APP_STATE_FILE_PATH, ms.ToArray());
            }
        }

        /// <summary>
        /// Needs a registered PagesController, because the GetState call on it runs
        /// unconditionally.
        /// </summary>
        public AppState CreateAppState(ModalDialogHandlerBase modalDialogHandler, IMessageBoxHelper messageBoxHelper)
        {
            AppState state = new AppState();
            state.LoggedIn = true;
            state.Pages = _PagesController.GetState();
            state.Session = new SessionState();
            state.Session.CurrentConnectionMode = ConnectionStateManager.Inst.CurrentConnectionMode;
            foreach (var pair in SessionManager.Instance.UserInfos)
            {
                state.Session.UserInfos.Add(pair.Key, pair.Value);
            }
            state.Session.GeneralSetting = SessionManager.Instance.GeneralSetting;
            // Copies the current login configuration field by field but passes string.Empty
            // between SSL and SavePassword, so the saved copy never holds the live value in that
            // position.
            state.Session.LoginConfiguration = new LoginConfiguration(
                SessionManager.Instance.LoginConfiguration.ConfigurationName, 
                SessionManager.Instance.LoginConfiguration.Username, 
                SessionManager.Instance.LoginConfiguration.Language,
                SessionManager.Instance.LoginConfiguration.Server, 
                SessionManager.Instance.LoginConfiguration.Domain, 
                SessionManager.Instance.LoginConfiguration.Company, 
                SessionManager.Instance.LoginConfiguration.Tenant,
                SessionManager.Instance.LoginConfiguration.Instance, 
                SessionManager.Instance.LoginConfiguration.SSL, 
                string.Empty,
                SessionManager.Instance.LoginConfiguration.SavePassword,
                SessionManager.Instance.LoginConfiguration.IsO365Auth,
                SessionManager.Instance.LoginConfiguration.O365TenantID,
                SessionManager.Instance.LoginConfiguration.O365AppID,
                SessionManager.Instance.LoginConfiguration.O365RedirectUri,
                SessionManager.Instance.LoginConfiguration.O365AppIDUri,
                SessionManager.Instance.LoginConfiguration.O365PIN,
                SessionManager.Instance.LoginConfiguration.O365UserID);
            // Assigns by key instead of using Add, so a repeated key from the handler overwrites
            // the earlier entry instead of throwing.
            if (modalDialogHandler != null)
            {
                foreach (var pair in modalDialogHandler.GetState())
                {
                    state.ModalDialogs[pair.Key] = pair.Value;
                }
            }
            if (messageBoxHelper != null)
            {
                state.MessageBox = messageBoxHelper.GetState();
            }
            return state;
        }

        /// <summary>
        /// Stores the result in AppState, which RestoreSession, Restore and
        /// CompareLoginConfiguration read. Returns false when no file exists or it could not be
        /// read.
        /// </summary>
        public bool LoadAppState()
        {
            AppState = LoadAppState(LoadSaveHandler);
            if(AppState == null)
                return false;

            return true;
        }

        static AppState LoadAppState(ILoadSaveHandler loadSaveHandler)
        {
            // A missing file is a normal case: it returns null without logging or reporting an
            // error.
            if (!loadSaveHandler.IsSaved(APP_STATE_FILE_PATH))
            {
                return null;
            }
            
            // Any load or deserialization failure is logged, passed to ErrorHelper.ShowError and
            // followed by deleting the file, so a broken save is not read again on the next start.
            try
            {
                var bytes = loadSaveHandler.Load(APP_STATE_FILE_PATH);
                
                using (MemoryStream ms = new MemoryStream(bytes))
                {
                    XmlSerializer x = new XmlSerializer(typeof(AppState));
                    XmlReaderSettings xmlReaderSettings = new XmlReaderSettings();
                    xmlReaderSettings.CheckCharacters = false;
                    return (AppState)x.Deserialize(XmlReader.Create(ms, xmlReaderSettings));
                }
            }
            catch (Exception e)
            {
                Trace.LogError(e);
                ErrorHelper.ShowError(e, null);
                // Deletion has its own try, so a failure there is only logged and the method still
                // returns null.
                try
                {
                    loadSaveHandler.DeleteSaved(APP_STATE_FILE_PATH);
                }
                catch (Exception ex)
                {
                    Trace.LogError(ex);
                }
            }

            return null;
        }

        /// <summary>
        /// Rebuilds SessionManager from the login configuration last saved in the settings
        /// database, not from the one in AppState. It then overlays the saved user infos, general
        /// setting and connection mode. LoadAppState must have succeeded first, because
        /// AppState.Session is read here.
        /// </summary>
        public void RestoreSession()
        {
            LoginConfiguration loginConfig;
            using (var settingDBmanager = MNPlatform.Inst.CreateSettingDBManager())
            {
                var lastConfigurationString = settingDBmanager.LoadSetting("LOGIN_CONFIG_SAVED_NAME");
                loginConfig = new LoginConfiguration(LoginConfigurationHelper.GetConfiguration(lastConfigurationString));
                // The password is cleared unless the configuration allows keeping it.
                if(!loginConfig.SavePassword)
                {
                    loginConfig.Password = string.Empty;
                }
            }

            {
                SessionManager.Create(loginConfig, DatabaseManagerCommon.GetActiveLiveDbType(), null);

                SessionManager.Instance.UserInfos = AppState.Session.UserInfos;
                SessionManager.Instance.GeneralSetting = AppState.Session.GeneralSetting;

                // The schema is loaded for the saved connection mode, so the restored
                // configuration matches the mode the app was in when the state was saved.
                SessionManager.Instance.InitWithConfiguration(new Configuration(new SchemaHandler().Load(AppState.Session.CurrentConnectionMode)));

                SessionManager.Instance.O365AuthResult = new O365AuthResult(
                    SessionManager.Instance.SettingsByLogin.LoadSetting("O365Token"),
                    SessionManager.Instance.SettingsByLogin.LoadSetting("O365User"));

                SessionManager.Instance.Initialized = true;
            }
        }

        public bool IsAppStateSaved()
        {
            return LoadSaveHandler.IsSaved(APP_STATE_FILE_PATH);
        }

        public void DeleteSavedAppState()
        {
            LoadSaveHandler.DeleteSaved(APP_STATE_FILE_PATH);
        }

        /// <summary>
        /// Returns true only when a loaded state holds a login configuration equal to
        /// SessionManager's current one under Equals with true. AppState.Session must not be null.
        /// </summary>
        public bool CompareLoginConfiguration()
        {
            if (AppState == null || AppState.Session.LoginConfiguration == null)
            {
                return false;
            }

            if (!AppState.Session.LoginConfiguration.Equals(SessionManager.Instance.LoginConfiguration, true))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Order matters: the session must exist before GPS and the JavaScript engine use
        /// SessionManager. ConnectionStateManager is created last, using the online flag from the
        /// monitor started just before it.
        /// </summary>
        public void Restore()
        {
            RestoreSession();

            if (MNPlatform.Inst.PlatformBehavior.IsGPSSupported)
            {
                SessionManager.Instance.GPSTrackingManager.Start(true);
            }

            if (MNPlatform.Inst.PlatformBehavior.IsJSSupported)
            {
                SessionManager.Instance.JavaScriptExecutor.InitEngine(SessionManager.Instance.Configuration.Pages, AppState.Session.CurrentConnectionMode, false);
            }

            BackgroundSynchronizerHelper.Start();

            ConnectionStateMonitorHelper.Start();

            ConnectionStateManager.Create(AppState.Session.CurrentConnectionMode, ConnectionStateMonitor.Instance.IsOnline);
        }
    }
}
