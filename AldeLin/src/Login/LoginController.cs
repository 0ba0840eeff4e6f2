/*
 * Runs the login page: the constructor wires the view's callbacks, loads the login configuration
 * to show from stored settings and applies that configuration's theme. When no configuration name
 * has been saved yet, the values of the older per-field settings are turned into a named
 * configuration, and a demo configuration is added beside it. A login click clones
 * `_SelectedLoginConfiguration` with the entered password, works out the connection modes and runs
 * `Login` on a background worker. `Login` authenticates (optionally with an O365 token), creates
 * the session and downloads pages. `OnLoginFinished` then opens the home page or reports the
 * error, sometimes offering an offline retry behind a PIN prompt. The configuration list dialog,
 * whether opened by button or by a file import, replaces `_SelectedLoginConfiguration` when it
 * closes and redisplays it.
 */
using System;
using System.Collections.Generic;
using AldeLin.Controls;
using AldeLin.Database;
using AldeLin.Resources.Strings;
using AldeLin.Synchronization;
using AldeLin.Utils;
using AldeLin.Utils.BackgroundWorkHelper;
using AldeLin.Utils.Modal;
using AldeLin.ViewModelController;
using AldeLin.WebService;
using AldeLin.WebService.Caller;
using AldeLin.WebService.Exceptions;

namespace AldeLin.Login
{
    public class LoginController : PageControllerBase
    {
        #region Fields

        /// <summary>
        /// Page view; it is also the progress host given to the background worker and the export.
        /// </summary>
        private ILoginView _View;

        /// <summary>
        /// Configuration of the login in progress, set at the start of `Login`; `GetO365User`,
        /// `AskingO365Pin` and `ShowHomeForm` read it, and `ShowHomeForm` clears it.
        /// </summary>
        private LoginConfiguration _LoginConfiguration = null;
        /// <summary>
        /// Configuration last loaded from settings; `Login` compares it with the in-progress one to
        /// tell the downloader whether the same configuration is logging in again.
        /// </summary>
        private LoginConfiguration _LastLoginConfiguration = null;
        /// <summary>
        /// Configuration shown on the page; `StartLogin` clones it, so the password typed for one
        /// attempt is not written back into it.
        /// </summary>
        private LoginConfiguration _SelectedLoginConfiguration = null;

        /// <summary>
        /// Non-null only while the configuration list dialog is open; `OnFileActivated` and
        /// `OnShowLoginConfigsClicked` use this to know whether that dialog is already showing.
        /// </summary>
        private LoginConfigurationListController _LoginListController = null;

        private Object _Frame;
        
        /// <summary>
        /// When set, it replaces the connection mode stored per login in `StartLogin`, and `Login`
        /// passes it on as a forced mode.
        /// </summary>
        private CurrentConnectionMode? _DefaultCurrentConnectionMode = null;

        #endregion

        /// <summary>
        /// Chains to the other constructor first, so the configuration is loaded and displayed
        /// before the forced mode is stored; only `StartLogin` reads the forced mode.
        /// </summary>
        public LoginController(ILoginView view, object frame, CurrentConnectionMode defaultCurrentConnectionMode)
            : this(view, frame)
        {
            _DefaultCurrentConnectionMode = defaultCurrentConnectionMode;
		}

        public LoginController(ILoginView view, object frame)
            : base(view)
        {
            _View = view;
            _Frame = frame;

            #region set

            // Callbacks are registered before `InitLoginConfiguration`, because that method
            // already pushes a configuration into the view.
            _View.SetLoginButtonClicked(((password, language) => OnLoginClicked(password, language)));
            
            _View.SetFileAction(OnFileActivated);
            _View.SetShowLoginConfigurationsButtonClicked(() => OnShowLoginConfigsClicked(null));

            #endregion
           
            // Has to run before the theme setup, which opens the per-login settings of the
            // `_LastLoginConfiguration` set here.
            InitLoginConfiguration();
            using (ILoginSettingDatabaseManager loginSettingsDbManager = LoginConfigurationHelper.GetLoginSettingDatabaseManager(_LastLoginConfiguration))
                ThemeManager.Instance.Initialize(loginSettingsDbManager);
            //some things of the LoginForm depend on the ThemeManager initialization (logo)
            ThemeManager.Instance.ApplyColors();            
        }

        /// <summary>
        /// Runs on the platform's UI dispatcher. It refuses the import with a toast while any other
        /// dialog, message box, progress or configuration editor is showing. Otherwise it opens the
        /// list dialog, or reuses the open one, and imports the stream into it.
        /// </summary>
        private void OnFileActivated(System.IO.MemoryStream stream)
        {
            MNPlatform.Inst.BeginInvoke(() =>
            {
                // An open modal dialog together with a non-null list controller means the list
                // dialog itself is open, so the import may still go into it.
                if ((MNPlatform.Inst.ModalDialogHandler.IsModalDialogShowing && _LoginListController == null) ||
                     MNPlatform.Inst.MessageBoxHelper.IsDisplayed ||
                     (_View.IsProgressVisible) ||
                     (_LoginListController != null && _LoginListController.IsConfigurationEditorShown))
                {
                    MNPlatform.Inst.ToastHelper.ShowWithForce(Strings.IMPORT_FAILED);
                    return;
                }
                
                OnShowLoginConfigsClicked(stream);
            });
        }

        /// <summary>
        /// Takes one of two paths. If a selected configuration name is saved, that configuration is
        /// loaded from the manager. If not, a configuration is built from the individual legacy
        /// settings and registered under a name that is then saved, so later calls take the first
        /// path.
        /// </summary>
        public void InitLoginConfiguration()
        {
            LoginConfigurationHelper.CreateLoginconfigDirectories();

            using (ISettingDBManager settingsDbManager = MNPlatform.Inst.CreateSettingDBManager())
            {
                var savedLoginName = settingsDbManager.LoadSetting("LoginConfigSelectedName");
                var isLoginNameSaved = !string.IsNullOrEmpty(savedLoginName);

                if (isLoginNameSaved)
                {
                    _LastLoginConfiguration = LoginConfigurationManager.Instance.Get(savedLoginName);
                    // The demo name, or a saved name the manager no longer knows, falls back to
                    // the demo configuration; it is stored and selected only when the manager
                    // holds no configurations at all.
                    if ((savedLoginName == LoginConfigurationHelper.DemoServerLoginConfigName) || _LastLoginConfiguration == null)
                    {
                        _LastLoginConfiguration = LoginConfigurationHelper.GetDemoServerConfig();
                        if (LoginConfigurationManager.Instance.GetSortedNames().Count == 0)
                        {
                            LoginConfigurationManager.Instance.AddAndRenameIfNeeded(_LastLoginConfiguration);
                            settingsDbManager.SaveSetting("LoginConfigSelectedName", _LastLoginConfiguration.ConfigurationName);
                        }
                    }

                    _SelectedLoginConfiguration = new LoginConfiguration(_LastLoginConfiguration);

                    // A separate display copy gets an empty password when passwords are not saved,
                    // while the selected configuration keeps its value.
                    var uiLoginCfg = new LoginConfiguration(_SelectedLoginConfiguration);
                    if (uiLoginCfg.SavePassword == false)
                        uiLoginCfg.Password = string.Empty;
                    DisplayLoginConfig(uiLoginCfg);
                    
                    return;
                }

                // A missing UserName setting counts as a first login; it picks the first-run
                // domain default below.
                bool isFirstLogin = (settingsDbManager.LoadSetting("UserName") == null);
                _LastLoginConfiguration = new LoginConfiguration() 
                {
                    Username = settingsDbManager.LoadSetting("UserName") ?? LoginConfigurationHelper.GetDefaultUsername(),
                    Domain = settingsDbManager.LoadSetting("Domain") ?? (isFirstLogin ? "exampledomain" : ""),
                    SSL = settingsDbManager.LoadSettingBool("UseSSL", false),
                    Instance = settingsDbManager.LoadSetting("Instance") ?? "MNClientDev",
                    Company = settingsDbManager.LoadSetting("Company") ?? "CRONUS Rt",
                    Tenant = settingsDbManager.LoadSetting("Tenant") ?? (isFirstLogin ? "" : ""),
                    Server = settingsDbManager.LoadSetting("Server") ?? "10.168.1.136:7047",
                    Language = settingsDbManager.LoadSetting("language") ?? LoginConfigurationHelper.GetCurrentLanguage(),
                    SavePassword = settingsDbManager.LoadSettingBool("SavePassword", true)
                };
                // The stored password is read only when SavePassword is true; otherwise it is
                // empty.
                _LastLoginConfiguration.Password = _LastLoginConfiguration.SavePassword ?
                        (settingsDbManager.LoadSetting("Password") ?? "PASSWORD_PLACEHOLDER") : "";

                var lastLoginConfigCopy = new LoginConfiguration(_LastLoginConfiguration);
                // A demo connection has its connection fields reset to the fixed demo values
                // before the name lookup.
                if (lastLoginConfigCopy.IsConnectedToDemo)
                {
                    lastLoginConfigCopy.Username = LoginConfigurationHelper.GetDefaultUsername();
                    lastLoginConfigCopy.Domain = "exampledomain";
                    lastLoginConfigCopy.Instance = "MNClientDev";
                    lastLoginConfigCopy.Company = "CRONUS Rt";
                    lastLoginConfigCopy.Tenant = "";
                    lastLoginConfigCopy.Server = "10.168.1.136:7047"; 
                }

                // An existing configuration with the same name is reused; otherwise the copy is
                // added under the demo name or a name generated from its fields.
                var loginConfig = LoginConfigurationManager.Instance.Get(lastLoginConfigCopy.ConfigurationName);
                if (loginConfig == null){
                    loginConfig = lastLoginConfigCopy;
                    loginConfig.ConfigurationName = (lastLoginConfigCopy.IsConnectedToDemo) ? LoginConfigurationHelper.DemoServerLoginConfigName 
                        :LoginConfigurationHelper.CreateDefaultName(lastLoginConfigCopy);
                    LoginConfigurationManager.Instance.AddAndRenameIfNeeded(loginConfig);
                }

                // A non-demo configuration was just selected, so the demo configuration is also
                // added, making both available in the list.
                if (loginConfig.IsConnectedToDemo == false)
                {
                    //when a new configuration added create the default login configuration
                    var demoConfig = LoginConfigurationHelper.GetDemoServerConfig();
                    LoginConfigurationManager.Instance.AddAndRenameIfNeeded(demoConfig);
                }

                // Moves files that belong to this login configuration into its own directory.
                MNPlatform.Inst.FileHelper.MoveLoginConfigDependantFilesToLoginConfigDirectory(loginConfig);

                settingsDbManager.SaveSetting("LOGIN_CONFIG_SAVED_NAME", loginConfig.ConfigurationName);
                // Saving the selected name makes the next call take the saved-name branch above.
                settingsDbManager.SaveSetting("LoginConfigSelectedName", loginConfig.ConfigurationName);
                
                // Two independent clones, so changes to the selected one do not affect the one
                // `Login` compares against.
                _SelectedLoginConfiguration = new LoginConfiguration(loginConfig); //clone config
                _LastLoginConfiguration = new LoginConfiguration(loginConfig); //clone config
                
                DisplayLoginConfig(loginConfig);
            }
        }

        /// <summary>
        /// O365 configurations show the O365 user id under its own label; all others show the user
        /// name.
        /// </summary>
        private void DisplayLoginConfig(LoginConfiguration uiLoginConfig)
        {
            var nameOrIdLabelTitle = uiLoginConfig.IsO365Auth ? Strings.O365_USER_ID : Strings.LOGIN_USERNAME;
            var nameOrIdLabelValue = uiLoginConfig.IsO365Auth ? uiLoginConfig.O365UserID : uiLoginConfig.Username;
            _View.InitLoginConfig(uiLoginConfig, nameOrIdLabelTitle, nameOrIdLabelValue);
        }

        private void OnLoginClicked(string password, string language)
        {
            StartLogin(password, language, false);
        }

        /// <summary>
        /// Called from the login button with `forceOfflineWithoutO365Login` false, and from the
        /// O365 retry prompt with it true.
        /// </summary>
        private void StartLogin(string password, string language, bool forceOfflineWithoutO365Login)
        {
            ConnectionMode connectionMode;
            CurrentConnectionMode currentConnectionMode;

            var uiLoginConfig = new LoginConfiguration(_SelectedLoginConfiguration);
            uiLoginConfig.Password = password;
            // An empty language falls back to the current language; otherwise the helper resolves
            // the given one.
            uiLoginConfig.Language = string.IsNullOrEmpty(language) ? LoginConfigurationHelper.GetCurrentLanguage() : LoginConfigurationHelper.GetCurrentLanguage(language);
            // A configuration that fails field validation ends the attempt before any background
            // work starts.
            if (LoginConfigurationHelper.CheckLoginConfigurationFields(uiLoginConfig, true, null) == false)
                return;

            DatabaseManagerCommon.GetActiveLiveDbType();

            // Without a forced mode, the modes come from the settings of this login, defaulting to
            // Online and OnlineOffline when none is stored. With a forced mode, Online gives
            // ConnectionMode Online, and any other value, such as Offline, gives OnlineOffline.
            if (_DefaultCurrentConnectionMode == null)
            {
                using(ILoginSettingDatabaseManager loginSettingsDbManager = LoginConfigurationHelper.GetLoginSettingDatabaseManager(uiLoginConfig))
                {
                    string currentConnectionModeStr = loginSettingsDbManager.LoadSetting("CurrentConnectionMode");
                    if (currentConnectionModeStr == null)
                    {
                        currentConnectionMode = CurrentConnectionMode.Online;
                        connectionMode = ConnectionMode.OnlineOffline;
                    }
                    else
                    {
                        currentConnectionMode = (CurrentConnectionMode)loginSettingsDbManager.LoadSettingInt("CurrentConnectionMode", (int)CurrentConnectionMode.Online);
                        connectionMode = (ConnectionMode)loginSettingsDbManager.LoadSettingInt("GeneralSetting_ConnMode", (int)ConnectionMode.OnlineOffline);
                    }
                }
            }
            else
            {
                currentConnectionMode = _DefaultCurrentConnectionMode.Value;
                connectionMode = currentConnectionMode == CurrentConnectionMode.Online ? ConnectionMode.Online : ConnectionMode.OnlineOffline;
            }

            // `Login` runs on the worker; the completion callback gets either the exception or the
            // returned mode, plus the modes and values captured here.
            BackgroundWorkStarter.StartWithRet(_View, 
                p => Login(p, uiLoginConfig, currentConnectionMode, connectionMode, _DefaultCurrentConnectionMode.HasValue, forceOfflineWithoutO365Login), 
                (ex, newCurrentConnectionMode) => OnLoginFinished(ex, connectionMode, currentConnectionMode, newCurrentConnectionMode, uiLoginConfig.Password, uiLoginConfig.Language, forceOfflineWithoutO365Login)
                );

        }

        /// <summary>
        /// Runs on the background worker. It returns the connection mode chosen by the downloader,
        /// or throws for `OnLoginFinished` to handle.
        /// </summary>
        private ValueTypeWrapper<CurrentConnectionMode> Login(IProgressView progressView, LoginConfiguration loginConfiguration, CurrentConnectionMode currentConnectionMode, ConnectionMode connectionMode, bool forceCurrentConnectionMode, bool forceOfflineWithoutO365Login)
        {
            progressView.ProgressMessage = Strings.LOGIN_AUTHENTICATION;

            _LoginConfiguration = loginConfiguration;

            O365AuthResult o365AuthResult = null;
            // Forced offline login skips authentication: an Online mode becomes Offline, and an
            // auth result with an empty token carries the stored O365 user.
            if (forceOfflineWithoutO365Login)
            {
                if (currentConnectionMode == CurrentConnectionMode.Online)
                    currentConnectionMode = CurrentConnectionMode.Offline;
                var o365User = GetO365User();
                o365AuthResult = new O365AuthResult(string.Empty, o365User);
            }
            else if (_LoginConfiguration.IsO365Auth)
            {
                var o365User = GetO365User();
                var adAuthenticator = MNPlatform.Inst.CreateADAuthenticatorFunc(_LoginConfiguration);
                try
                {
#pragma warning disable 168
                    // With a saved password, a token refresh is tried first, and any failure falls
                    // back to `GetToken`.
                    if (_LoginConfiguration.SavePassword)
                    {
                        try
                        {
                            o365AuthResult = adAuthenticator.RefreshToken(o365User);
                        }
                        catch (Exception ex2)
                        {
                            Trace.LogError(ex2);
                            o365AuthResult = adAuthenticator.GetToken(o365User);
                        }
                    }
                    else
                    {
                        o365AuthResult = adAuthenticator.GetToken(o365User);
                    }
#pragma warning restore 168

                }
                catch (Exception aex)
                {
                    // Any token failure becomes `O365AuthenticationFailedException`; one caused by
                    // a NullReferenceException gets the localized auth-failed message instead of
                    // its own.
                    if ((aex.InnerException != null) && (aex.InnerException is NullReferenceException))
                        aex = new Exception(Strings.ERROR_O365_AUTH_FAILED);
                    throw new O365AuthenticationFailedException(aex);
                }

                // If a user was stored before, the token must belong to that same user.
                if (string.IsNullOrEmpty(o365User) == false && o365User != o365AuthResult.User)
                    throw new InvalidCredentialsException();
            }

            var dbType = DatabaseManagerCommon.GetActiveLiveDbType();
            SessionManager.Create(_LoginConfiguration, dbType, o365AuthResult);
            // `GetUserId` confirms the network connection and the user id. An O365 failure here
            // becomes invalid credentials, and a disconnection becomes an O365 failure, which
            // `OnLoginFinished` can answer with the offline retry. Other errors are rethrown.
            if (forceOfflineWithoutO365Login == false && _LoginConfiguration.IsO365Auth)
            {
                try
                {
                    //GetUserId is not really a login, but we need to make sure there is network connection established before we jump to the main page
                    var mobileUserID = SessionManager.Instance.SOAPCaller.GetUserId();

                    if (loginConfiguration.O365UserID != mobileUserID)
                        throw new InvalidCredentialsException();
                }
                catch (O365AuthenticationFailedException ex)
                {
                    Trace.LogError(ex);
                    throw new InvalidCredentialsException();
                }
                catch (Exception ex)
                {
                    Trace.LogError(ex);
                    if (AldeLinServiceCaller.IsDisconnectedException(ex))
                        throw new O365AuthenticationFailedException(ex);
                    throw;
                }
            }

            bool sameConfig = _LoginConfiguration.Equals(_LastLoginConfiguration, true);
            #pragma warning disable 168
            CurrentConnectionMode newCurrentConnectionMode;
            bool buttonClickedDuringLogin;
            // The login goal follows `currentConnectionMode`, which the forced-offline branch may
            // have switched from Online to Offline.
            var pages = new ConfigurationDownloader(progressView, _LoginConfiguration, o365AuthResult).
                Login(new LoginInfo(currentConnectionMode == CurrentConnectionMode.Online ? LoginGoal.LoginOnline : LoginGoal.LoginOffline, 
                currentConnectionMode, sameConfig, connectionMode, forceCurrentConnectionMode, forceOfflineWithoutO365Login), 
                out newCurrentConnectionMode, out buttonClickedDuringLogin);
#pragma warning restore 168
            // When a button was pressed during login, the session is not initialized, and
            // `OnLoginFinished` then only closes the databases.
            if (buttonClickedDuringLogin == false)
            {
                SessionManager.Instance.InitWithConfiguration(new Configuration(pages));
                SessionManager.Instance.Initialized = true;
            }
            // Wrapped so the worker's result can be null, which `OnLoginFinished` treats as "keep
            // the previous mode".
            return new ValueTypeWrapper<CurrentConnectionMode>(newCurrentConnectionMode);
        }

        /// <summary>
        /// Reads the O365 user saved in the per-login settings of `_LoginConfiguration`; the result
        /// may be null.
        /// </summary>
        private string GetO365User()
        {
            string o365User;
            using (var settingsDbManager = LoginConfigurationHelper.GetLoginSettingDatabaseManager(_LoginConfiguration))
                o365User = settingsDbManager.LoadSetting("O365User");
            return o365User;
        }

        private void OnLoginFinished(Exception ex, ConnectionMode connectionMode, CurrentConnectionMode lastCurrentConnectionMode, ValueTypeWrapper<CurrentConnectionMode> newCurrentConnectionMode, string password, string language, bool isForcedO365OfflineLogin)
        {
            // When `Login` threw, there is no new mode, so the mode from before the attempt is
            // used.
            var currentConnectionMode = (newCurrentConnectionMode == null) ? lastCurrentConnectionMode : newCurrentConnectionMode.Value;

            if (ex != null)
            {
                Exception realEx = ex;
                var loginEx = ex as LoginException;

                var userAuthenticated = false;
                // A `LoginException` is unwrapped. The user counts as authenticated when the
                // exception says so, carries a configuration, and its cause is not an invalid
                // license.
                if (loginEx != null)
                {
                    realEx = loginEx.InnerException;
                    userAuthenticated = (loginEx.UserAuthenticated && loginEx.LoginConfiguration != null && 
                        (realEx == null || (realEx is InvalidLicenseException == false)));
                }
                else if (ex is O365AuthenticationFailedException)
                {
                    realEx = ex.InnerException;
                    // An O365 failure with an offline database, in a mode other than Online,
                    // offers to log in again offline. Yes leads to the PIN check and then
                    // `StartLogin` with forced offline. Without an offline database, or in Online
                    // mode, it falls through to the general error handling.
                    if (HasOfflineDatabase() && connectionMode != ConnectionMode.Online)
                    {
                        CloseDatabases();
                        var exMessage = ErrorHelper.GetErrorMessage(realEx);
                        MNPlatform.Inst.MessageBoxHelper.ShowYesNoQuestion(Strings.ERROR_TITLE, $"{exMessage}\n\n{Strings.O365_AUTH_FAILED_RELOGIN}", (yes) =>
                        {
                            if (yes == false)
                                return;
                            AskingO365Pin((ok) =>
                            {
                                if (ok)
                                    StartLogin(password, language, true);
                            });
                        });
                        return;
                    }
                }

                // A `ConfigLoadedException` means a configuration was loaded despite the error.
                // After the error is shown and the PIN passes, the home page opens in the
                // exception's mode if it has one, marked disconnected when the outer exception is
                // a disconnection.
                var configLoadedEx = realEx as ConfigLoadedException;
                var isDisconnectedEx = AldeLinServiceCaller.IsDisconnectedException(ex);
                if (configLoadedEx != null)
                {
                    realEx = ErrorHelper.GetRealExFromConfigLoadedError(configLoadedEx);
                    ErrorHelper.ShowConfigLoadedException(realEx, delegate()
                    {
                        AskingO365Pin((ok) =>
                        {
                            if (ok)
                            {
                                //inner exception from config loaded exception not handled here
                                ShowHomeForm(configLoadedEx.CurrentConnectionMode.HasValue ? configLoadedEx.CurrentConnectionMode.Value : currentConnectionMode, isDisconnectedEx, isDisconnectedEx ? realEx : null);
                            }
                            else
                            {
                                CloseDatabases();
                            }
                        });
                    });
                    return;
                }

                // Databases opened by the failed session are closed before the error is shown.
                CloseDatabases();

                // Authenticated users get a second button that exports app data; index 0 is the OK
                // button.
                if (userAuthenticated)
                {
                    MNPlatform.Inst.MessageBoxHelper.ShowQuestionWithButtons(Strings.ERROR_TITLE, realEx.Message, 
                    new ModalDialogButton[] { new ModalDialogButtonText(ModalDialogButtonType.OK), new ModalDialogButtonText(Strings.EXPORT_APP_DATA, null) }, (index, isChecked) =>
                    {
                        if (index == 0)
                            return;
                        new AppDataExporter().StartExport(_View);
                    });
                    return;
                }
                ErrorHelper.ShowError(realEx);
                return;
            }
            else if (SessionManager.Instance.Initialized && SessionManager.Instance.Configuration.Pages != null)
            {
                var isDisconnected = (isForcedO365OfflineLogin && ConnectionModeHelper.IsCurrentConnectionModeAutoOnlineOffline(currentConnectionMode)) ?  true : ConnectionStateMonitor.Instance.IsOnline == false;
                ShowHomeForm(currentConnectionMode, isDisconnected, null);
                return;
            }

            // Reached when the login ended without error and without an initialized session, for
            // example when a button was pressed during login.
            CloseDatabases();
        }

        private bool HasOfflineDatabase()
        {
            // The backup database of the current login configuration is opened with a null
            // configuration, and any other configuration is passed explicitly.
            using(var fileDbManager = MNPlatform.Inst.CreateDatabaseManager(DatabaseType.Backup, LoginConfigurationHelper.IsCurrentLoginConfig(_SelectedLoginConfiguration) ? null : _SelectedLoginConfiguration))
                return ConfigurationDownloader.HasOfflineDatabase(fileDbManager);
        }

        /// <summary>
        /// Each manager is null-checked, because the session may have been created only partly or
        /// not at all.
        /// </summary>
        private void CloseDatabases()
        {
            if (SessionManager.Instance == null)
                return;

            if (SessionManager.Instance.SettingsByLogin != null)
                SessionManager.Instance.SettingsByLogin.CloseDb(true);
            if (SessionManager.Instance.DatabaseManager != null)
                SessionManager.Instance.DatabaseManager.CloseDb();
            if (SessionManager.Instance.BackupDatabaseManager != null)
                SessionManager.Instance.BackupDatabaseManager.CloseDb();
        }

        private void AskingO365Pin(Action<bool> finishedAction)
        {
            // No prompt is shown when the login is not O365, the password is saved, or no PIN is
            // set; the action runs with true.
            if (_LoginConfiguration.IsO365Auth == false || _LoginConfiguration.SavePassword || String.IsNullOrEmpty(_LoginConfiguration.O365PIN))
            {
                finishedAction(true);
                return;
            }
            AskingO365Pin(_LoginConfiguration.O365PIN, finishedAction);
        }

        /// <summary>
        /// A wrong PIN shows an error and then prompts again, so this repeats until the PIN matches
        /// or the user cancels, which passes false.
        /// </summary>
        private void AskingO365Pin(string pin, Action<bool> finishedAction)
        {
            IInputView model = MNPlatform.Inst.ViewFactory.CreateInputView();
            model.Init(string.Empty, Strings.PROVIDE_O365_PIN, true);
            var controller = new ControllerWithViewBase(model);
            MNPlatform.Inst.ModalDialogHandler.ShowModalDialog(Strings.O365_PIN.Trim(':'), controller, ModalDialogButtonListHelper.GetOKCancelButtons(delegate()
            {
                if (model.Value == pin)
                    finishedAction(true);
                else
                    MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.INVALID_PIN, () => AskingO365Pin(pin, finishedAction));
                }, () => finishedAction(false)));
        }

        /// <summary>
        /// The mode is saved for this login before `InitLoginConfiguration` reloads the page state,
        /// so the next login starts from it.
        /// </summary>
        private void ShowHomeForm(CurrentConnectionMode connectionMode, bool disconnected, Exception ex)
        {
            var settingsDbManager = SessionManager.Instance.SettingsByLogin;
            settingsDbManager.SaveSetting("CurrentConnectionMode", (int)connectionMode);
            var genSet = SessionManager.Instance.AppSettings;

            _LastLoginConfiguration = _LoginConfiguration;
            _LoginConfiguration = null;

            // Reloads the configuration from settings, which resets both
            // `_SelectedLoginConfiguration` and `_LastLoginConfiguration` for the next visit to
            // this page.
            InitLoginConfiguration();
            SessionManager.Instance.SOAPCaller.ConnectionStateChangedCallNeeded = true;
            // The connection state is created, and the synchronizer and monitor started, before
            // navigating; `ex` is passed to the monitor only for a disconnected start.
            ConnectionStateManager.Create(connectionMode, !disconnected);

            BackgroundSynchronizerHelper.Start();
            ConnectionStateMonitorHelper.Start(ex);

            MNPlatform.Inst.Navigate(_Frame, NavigationViewType.Pages);
        }

        /// <summary>
        /// Only the About item is handled; its errors are shown instead of propagating.
        /// </summary>
        private void OnMenuClicked(string menuId)
        {
            try
            {
                if (menuId == "MENU_ABOUT")
                {
                    ShowAbout();
                }
            }
            catch (Exception ex)    
            {
                ErrorHelper.ShowError(ex);
            }
        }

        public override List<MNMenuItem> GetMainMenuItems()
        {
            return new List<MNMenuItem>()
            {
                GetAboutMenuItem(),
            };
        }

        public override void OnMainMenuItemClicked(string id)
        {
            OnMenuClicked(id);
            return;
        }

        public override string GetTitle()
        {
            return null;
        }


        public override string GetPageImagePath()
        {
            return null;

        }

        /// <summary>
        /// Opens the list dialog only when none is open, and the close callback applies the
        /// outcome. A stream is imported into the dialog whether it was opened here or was already
        /// open.
        /// </summary>
        private void OnShowLoginConfigsClicked(System.IO.MemoryStream loginConfigsXmlStream)
        {
            var view = MNPlatform.Inst.ViewFactory.CreateLoginConfigurationListView();

            if (_LoginListController == null)
            {
                _LoginListController = new LoginConfigurationListController(view, _SelectedLoginConfiguration.ConfigurationName);

                MNPlatform.Inst.ModalDialogHandler.ShowModalDialog(null, Strings.MENU_LOGIN_CONFIGS, _LoginListController, _LoginListController.GetButtons(), 
                    ModalDialogSize.Normal, ModalDialogStyle.AldeLinBlue,
                    b =>
                    {
                        try
                        {
                            bool shouldInitAppTheme = false;
                            var password = _SelectedLoginConfiguration.Password;

                            // Four cases. An explicit selection is taken. No current configuration
                            // falls back to the demo one with a theme reload. A different current
                            // configuration is loaded. Otherwise the same name is reloaded to pick
                            // up edits.
                            if (_LoginListController.SelectedConfigName != null)
                            {
                                var selectedConfig = LoginConfigurationHelper.GetConfiguration(_LoginListController.SelectedConfigName);
                                // The theme is reinitialized only when the name changes, or when
                                // the reloaded configuration differs from the one shown.
                                shouldInitAppTheme = (_LoginListController.SelectedConfigName != _SelectedLoginConfiguration.ConfigurationName || selectedConfig.Equals(_SelectedLoginConfiguration, false) == false);
                                _SelectedLoginConfiguration = selectedConfig;
                            }
                            else if (_LoginListController.CurrentLoginConfigName == null)
                            {
                                shouldInitAppTheme = true;
                                _SelectedLoginConfiguration = LoginConfigurationHelper.GetDemoServerConfig();
                            }
                            else if (_SelectedLoginConfiguration.ConfigurationName != _LoginListController.CurrentLoginConfigName)
                            {
                                _SelectedLoginConfiguration = LoginConfigurationHelper.GetConfiguration(_LoginListController.CurrentLoginConfigName);
                            }
                            else
                            {
                                _SelectedLoginConfiguration =  LoginConfigurationHelper.GetConfiguration(_SelectedLoginConfiguration.ConfigurationName);
                            }

                            var uiLoginCfg = new LoginConfiguration(_SelectedLoginConfiguration);

                            // The display copy hides the password when it is not saved; the
                            // selected configuration keeps it for the next login.
                            if (_SelectedLoginConfiguration.SavePassword == false)
                                uiLoginCfg.Password = string.Empty;

                            using (ISettingDBManager settingsDBManager = MNPlatform.Inst.CreateSettingDBManager())
                                settingsDBManager.SaveSetting("LoginConfigSelectedName", _SelectedLoginConfiguration.ConfigurationName);

                            if (shouldInitAppTheme)
                            {
                                using (ILoginSettingDatabaseManager loginSettingsDbManager = LoginConfigurationHelper.GetLoginSettingDatabaseManager(_SelectedLoginConfiguration))
                                {
                                    ThemeManager.Instance.Initialize(loginSettingsDbManager);
                                    ThemeManager.Instance.ApplyColors();
                                }
                            }

                            DisplayLoginConfig(uiLoginCfg);
                        }
                        catch (Exception ex)
                        {
                            MNPlatform.Inst.MessageBoxHelper.ShowError(ex.Message, null);
                        }
                        finally
                        {
                            // Runs even on error, so the next call opens a fresh dialog and file
                            // imports are no longer routed into the closed one.
                            _LoginListController = null;
                        }
                    });
            }

            // Runs right after the dialog is shown, or directly into the dialog that was already
            // open.
            if (loginConfigsXmlStream != null)
                _LoginListController.Import(loginConfigsXmlStream);
        }
    }
}
