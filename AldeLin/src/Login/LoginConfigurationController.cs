/*
 * Runs a modal editor for one login configuration. The constructor gives the view a copy of the
 * configuration, and GetButtons supplies Save, Delete for existing entries, and Cancel. Save reads
 * the view, checks the name and fields, and then runs a background connection check. On success,
 * or when the user chooses to save anyway, FinishSaving adds, renames, updates or replaces the
 * stored entry. _OriConfig holds the state before editing and CurrentConfig the edited state, and
 * an empty original name marks a new entry. ClosedType and Copied let the caller learn how the
 * editor ended.
 */
using AldeLin.Utils.Modal;
using AldeLin.Utils.BackgroundWorkHelper;
using AldeLin.Utils;
using System;
using AldeLin.ViewModelController;
using AldeLin.WebService.Exceptions;
using AldeLin.WebService.Caller;
using AldeLin.Card.FieldValues;
using System.Collections.Generic;
using AldeLin.Database;

namespace AldeLin.Login
{
    public class LoginConfigurationController : ControllerBase
    {
        private ILoginConfigurationView _View;
        /// <summary>
        /// Snapshot of the configuration before editing. FinishSaving compares it with
        /// CurrentConfig to choose the save path, and its name locates the data already stored for
        /// the entry.
        /// </summary>
        private LoginConfiguration _OriConfig;
        public LoginConfiguration CurrentConfig { get; private set; }
        /// <summary>
        /// True when the snapshot has no configuration name. SetConfiguration (for imports) and
        /// OnCopyClicked replace the snapshot with a freshly constructed configuration, and that is
        /// what can make this true.
        /// </summary>
        private bool IsNew
        {
            get
            {
                return string.IsNullOrEmpty(_OriConfig.ConfigurationName);
            }
        }
        /// <summary>
        /// Set to Save by CloseViaSave or to Delete by Delete, just before the dialog is hidden.
        /// </summary>
        public LoginConfigurationEditorClosedType ClosedType { get; private set; }
        
        /// <summary>
        /// Set once Copy is pressed and never reset in this class.
        /// </summary>
        public bool Copied { get; private set; }

        /// <summary>
        /// SetConfiguration must run first, because the view is filled from CurrentConfig.
        /// </summary>
        public LoginConfigurationController(ILoginConfigurationView view, LoginConfiguration config, bool isFromImport) : base(view)
        {
            _View = view;
            SetConfiguration(config, isFromImport);
            _View.Init(OnCopyClicked, OnHelpClicked);
            // The view gets a separate LoginConfiguration, so blanking its password leaves
            // CurrentConfig's password as it was.
            LoginConfiguration viewConfig = new LoginConfiguration(CurrentConfig);
            if (!viewConfig.SavePassword)
            {
                viewConfig.Password = String.Empty;
            }
            _View.SetConfiguration(viewConfig);
        }

        /// <summary>
        /// CurrentConfig keeps the caller's object, while _OriConfig is always a new
        /// LoginConfiguration. For an import the snapshot is built from a default configuration, so
        /// the imported entry is saved through the add path.
        /// </summary>
        private void SetConfiguration(LoginConfiguration config, bool isFromImport)
        {
            CurrentConfig = config;
            if (isFromImport)
            {
                _OriConfig = new LoginConfiguration(new LoginConfiguration());
            }
            else
            {
                _OriConfig = new LoginConfiguration(config);
            }
        }

        /// <summary>
        /// Delete is offered only for entries that already exist. The Save and Delete callbacks
        /// return false; the dialog is closed explicitly by HideModalDialog in CloseViaSave and
        /// Delete.
        /// </summary>
        internal List<ModalDialogButton> GetButtons()
        {
            List<ModalDialogButton> buttons = new List<ModalDialogButton>();
            buttons.Add(new ModalDialogButtonText(Resources.Strings.Strings.MENU_SAVE, null, () => { Save(); return false; }));
            if (!IsNew)
            {
                buttons.Add(new ModalDialogButtonText(Resources.Strings.Strings.MENU_BLOB_DELETE, null, () => { Delete(); return false; }));
            }
            buttons.Add(new ModalDialogButtonText(ModalDialogButtonType.Cancel));
            return buttons;
        }

        private void Save()
        {
            // Wrapping the work turns exceptions from the name checks into error boxes, and the
            // save stops there.
            CallLoginConfigurationManagerFunction(() =>
            {
                CurrentConfig = _View.GetConfiguration();
                // The entered name goes through GetConfigName. Uniqueness is checked only for new
                // or renamed entries, so an unchanged name is not reported as clashing with
                // itself.
                CurrentConfig.ConfigurationName = LoginConfigurationManager.GetConfigName(CurrentConfig.ConfigurationName);
                if (IsNew || _OriConfig.ConfigurationName != CurrentConfig.ConfigurationName)
                {
                    LoginConfigurationManager.Instance.CheckName(CurrentConfig.ConfigurationName);
                }    
                
                // The validator shows its own error box, and returning here leaves the editor open
                // for corrections.
                if (!LoginConfigurationHelper.CheckLoginConfigurationFields(CurrentConfig, true, this))
                {
                    return;
                }

                // FinishSaving runs only from the completion callback of the background check.
                StartLoginConfigurationChecking((string o365UserId) =>
                {
                    FinishSaving(o365UserId);
                });

            });
            
        }

        /// <summary>
        /// Takes one of three paths. A new entry is added. When _OriConfig.Equals(CurrentConfig)
        /// the entry is renamed or updated and its files are kept. Otherwise the user must confirm,
        /// and then the old files and entry are deleted before the new entry is added.
        /// </summary>
        private void FinishSaving(string o365UserId)
        {
            CallLoginConfigurationManagerFunction(() =>
            {
                if (IsNew)
                {
                    LoginConfigurationManager.Instance.Add(CurrentConfig, string.Empty, CurrentConfig.ConfigurationName);
                    SaveO365UserId(o365UserId);
                    CloseViaSave();
                }
                else if (_OriConfig.Equals(CurrentConfig))
                {
                    // Rename. A configuration that is not current has its own directory moved to
                    // the new name. The current configuration's files are in the shared
                    // current-config directory, so only the saved name setting changes.
                    if (_OriConfig.ConfigurationName != CurrentConfig.ConfigurationName)
                    {
                        using (ISettingDBManager db = MNPlatform.Inst.CreateSettingDBManager.Invoke())
                        {
                            // Captured once, and used both to skip RenameDirectory and, after the
                            // re-add, to point the saved name at the new name.
                            bool isCurrentBeforeSave = LoginConfigurationHelper.IsCurrentLoginConfig(_OriConfig);
                            if (!isCurrentBeforeSave)
                            {
                                LoginConfigurationManager.Instance.RenameDirectory(_OriConfig.ConfigurationName, CurrentConfig.ConfigurationName);
                            }                            

                            LoginConfigurationManager.Instance.Remove(_OriConfig.ConfigurationName);
                            LoginConfigurationManager.Instance.Add(CurrentConfig, string.Empty, CurrentConfig.ConfigurationName, false);

                            if (isCurrentBeforeSave)
                            {
                                // Keeps the renamed entry marked as the current login
                                // configuration.
                                db.SaveSetting("LOGIN_CONFIG_SAVED_NAME", CurrentConfig.ConfigurationName);
                            }
                        }
                    }
                    else
                    {
                        // Same name and equal parameters, so the stored entry is updated in place.
                        LoginConfigurationManager.Instance.Update(CurrentConfig, string.Empty, CurrentConfig.ConfigurationName);
                    }

                    SaveO365UserId(o365UserId);
                    CloseViaSave();
                }
                else
                {
                    // Parameters have changed, so the old entry's stored data is discarded only if
                    // the user answers yes.
                    MNPlatform.Inst.MessageBoxHelper.ShowYesNoQuestion(Resources.Strings.Strings.LOGIN_PARAMETERS_CHANGED, (bool yes) =>
                    {
                        if (!yes)
                        {
                            return;
                        }

                        BackgroundWorkStarter.Start(_View, (progressView) =>
                        {
                            progressView.ProgressMessage = Resources.Strings.Strings.PLEASE_WAIT;                                                  
                            string configName;
                            using (ISettingDBManager db = MNPlatform.Inst.CreateSettingDBManager())
                            {
                                // The saved name is read before DeleteConfigFiles and Remove, so
                                // it is known whether the old entry was current. If it was, the
                                // saved name is cleared afterwards, leaving no current
                                // configuration.
                                configName = db.LoadSetting("LOGIN_CONFIG_SAVED_NAME");
                                bool isCurrentLoginConfig = configName == _OriConfig.ConfigurationName;                         
                                
                                LoginConfigurationHelper.DeleteConfigFiles(_OriConfig, db);
                                LoginConfigurationManager.Instance.Remove(_OriConfig.ConfigurationName);
                                LoginConfigurationManager.Instance.Add(CurrentConfig, string.Empty, CurrentConfig.ConfigurationName);

                                if (isCurrentLoginConfig)
                                {
                                    db.SaveSetting("LOGIN_CONFIG_SAVED_NAME", String.Empty);
                                }
                            }
                        },

                        (ex) =>
                        {
                            // On failure the error is shown and the editor stays open. Only a
                            // clean finish stores the user id and closes.
                            if (ex != null)
                            {
                                MNPlatform.Inst.MessageBoxHelper.ShowError(ex.Message, null, this);
                            }
                            else
                            {
                                SaveO365UserId(o365UserId);
                                CloseViaSave();
                            }
                        });

                    }, this);
                }
            });
            
        }

        /// <summary>
        /// Writes the user id only for O365 configurations that have a non-empty id. The settings
        /// database is the one GetLoginSettingDatabaseManager picks for CurrentConfig, after the
        /// entry has been added.
        /// </summary>
        private void SaveO365UserId(string o365UserId)
        {
            if (!CurrentConfig.IsO365Auth || String.IsNullOrEmpty(o365UserId))
            {
                return;
            }

            using (ILoginSettingDatabaseManager db = LoginConfigurationHelper.GetLoginSettingDatabaseManager(CurrentConfig))
            {
                db.SaveSetting("O365User", o365UserId);
            }
        }

        /// <summary>
        /// Reads the user stored by an earlier save, from the snapshot's settings database.
        /// CheckLoginConfiguration calls it only for existing entries.
        /// </summary>
        private string GetO365User()
        {
            string o365User;
            using (ILoginSettingDatabaseManager db = LoginConfigurationHelper.GetLoginSettingDatabaseManager(_OriConfig))
            {
                o365User = db.LoadSetting("O365User");
            }

            return o365User;
        }

        private void CloseViaSave()
        {
            ClosedType = LoginConfigurationEditorClosedType.Save;
            MNPlatform.Inst.ModalDialogHandler.HideModalDialog(this);
        }

        /// <summary>
        /// The three name exceptions get their own messages, and any other exception goes to the
        /// generic error display. No exception thrown while action runs leaves this method.
        /// </summary>
        private void CallLoginConfigurationManagerFunction(System.Action action)
        {            
            try
            {
                action();
            }
            catch (EmptyConfigurationNameException)
            {
                MNPlatform.Inst.MessageBoxHelper.ShowError(Resources.Strings.Strings.ERROR_NEW_LOGIN_CONFIG_EMPTY_NAME, null, this);
            }
            catch (AlreadyExistsException)
            {
                MNPlatform.Inst.MessageBoxHelper.ShowError(Resources.Strings.Strings.ERROR_NEW_LOGIN_CONFIG_ALREADY_EXISTS, null, this);
            }
            catch (InvalidStringException)
            {
                MNPlatform.Inst.MessageBoxHelper.ShowError(Resources.Strings.Strings.ERROR_INVALID_LOGIN_CONFIG_NAME, null, this);
            }
            catch (Exception ex)
            {
                ErrorHelper.ShowError(ex, null, this);
            }
        }

        /// <summary>
        /// After confirmation, an existing entry's files are deleted first, because
        /// DeleteConfigFiles uses the saved name to pick the directory. Then the entry is removed,
        /// and the saved name is cleared if it pointed at this entry. A new entry only closes the
        /// editor.
        /// </summary>
        private void Delete()
        {
            MNPlatform.Inst.MessageBoxHelper.ShowYesNoQuestion(Resources.Strings.Strings.WARNING_TITLE, Resources.Strings.Strings.DELETE_QUESTION, (bool yes) =>
            {
                if (!yes)
                {
                    return;
                }

                if (!IsNew)
                {
                     using (ISettingDBManager db = MNPlatform.Inst.CreateSettingDBManager())
                     {
                        LoginConfigurationHelper.DeleteConfigFiles(_OriConfig, db);
                        LoginConfigurationManager.Instance.Remove(_OriConfig.ConfigurationName);
                        if (LoginConfigurationHelper.IsCurrentLoginConfig(_OriConfig, db))
                        {
                            db.SaveSetting("LOGIN_CONFIG_SAVED_NAME", string.Empty);
                        }
                     }
                }

                // Null CurrentConfig, together with ClosedType Delete, tells the caller that there
                // is no configuration to use.
                CurrentConfig = null;
                ClosedType = LoginConfigurationEditorClosedType.Delete;

                MNPlatform.Inst.ModalDialogHandler.HideModalDialog(this);
                
            }, this);
        }
        
        /// <summary>
        /// Turns the editor into one for a new entry, built from the values currently shown.
        /// Replacing the snapshot with a fresh configuration means Save treats the entry as new
        /// when that snapshot's name is empty. Clearing O365UserID keeps the source entry's user id
        /// off the copy.
        /// </summary>
        private void OnCopyClicked()
        {
            Copied = true;
            LoginConfiguration currentLoginConfig = _View.GetConfiguration();
            CurrentConfig = new LoginConfiguration(currentLoginConfig);
            CurrentConfig.O365UserID = string.Empty;
            _OriConfig = new LoginConfiguration();
            _View.SetConfiguration(CurrentConfig);
        }

        private void OnHelpClicked()
        {
            // The help view is opened as a further modal dialog that has only a Close button.
            ILoginHelp view = MNPlatform.Inst.ViewFactory.CreateLoginHelpView();
            ControllerWithViewBase controller = new ControllerWithViewBase(view);
            MNPlatform.Inst.ModalDialogHandler.ShowModalDialog(this, Resources.Strings.Strings.MENU_HELP, controller,
                        ModalDialogButtonListHelper.GetCloseButton(), ModalDialogSize.FullHeight, ModalDialogStyle.AldeLinBlue);
        }

        /// <summary>
        /// Runs CheckLoginConfiguration in the background and passes its result, the O365 user or
        /// null, to the callback. On failure, one case gets only an error with no way to save.
        /// Every other failure offers a save-anyway question.
        /// </summary>
        private void StartLoginConfigurationChecking(System.Action<string> sucessfullyFinishedAction)
        {
            BackgroundWorkStarter.StartWithRet(_View, (progressView) =>
            {
                return CheckLoginConfiguration(progressView);

            },

            (ex, o365UserId) =>
            {
                if (ex == null)
                {
                    sucessfullyFinishedAction(o365UserId);
                }
                else
                {
                    // The final-error case is an existing O365 entry whose PIN changed and for
                    // which no user came back. For example, changing a saved entry's PIN from 1234
                    // to 5678 and then failing the check blocks the save.
                    if (CurrentConfig.IsO365Auth && String.IsNullOrEmpty(o365UserId) && !IsNew && CurrentConfig.O365PIN != _OriConfig.O365PIN)
                    {
                        if (ex is HtmlException)
                        {
                            ErrorHelper.ShowHtmlException((HtmlException)ex, null, this);
                        }
                        else
                        {
                            MNPlatform.Inst.MessageBoxHelper.ShowError(ErrorHelper.GetErrorMessage(ex).ToString(), null, this);
                        }
                    }
                    else
                    {
                        if (ex is HtmlException)
                        {
                            HtmlException htmlEx = (HtmlException)ex;
                            // For HTML errors, the question is chained as the action passed to
                            // ShowHtmlException, with no extra text before it.
                            System.Action action = new System.Action(() => { ShowSaveAnywayQuestion(string.Empty, sucessfullyFinishedAction, o365UserId); });
                            ErrorHelper.ShowHtmlException(htmlEx, action, this);
                        }
                        else
                        {
                            // The appended newline separates the error text from the save-failed
                            // question that follows it.
                            ShowSaveAnywayQuestion(ErrorHelper.GetErrorMessage(ex).ToString() + "\n ", sucessfullyFinishedAction, o365UserId);
                        }
                    }
                }
            });            
        }

        /// <summary>
        /// Only a yes continues the save, with the user id obtained so far. A no leaves the editor
        /// open.
        /// </summary>
        private void ShowSaveAnywayQuestion(string errorMessage, System.Action<string> sucessfullyFinishedAction, string o365UserId)
        {
            MNPlatform.Inst.MessageBoxHelper.ShowYesNoQuestion(Resources.Strings.Strings.WARNING_TITLE,
                                                                    errorMessage + Resources.Strings.Strings.LOGIN_CONFIG_SAVE_FAILED, (bool yes) =>
                                                                    {
                                                                        if (yes)
                                                                        {
                                                                            sucessfullyFinishedAction(o365UserId);
                                                                        }

                                                                    }, this);
        }

        /// <summary>
        /// Runs on the background worker. For O365 it first gets a token, passing the stored user
        /// for existing entries. It then asks the server for its schema id. An O365 authentication
        /// failure is logged and turned into InvalidCredentialsException. Without O365 the result
        /// is null.
        /// </summary>
        private string CheckLoginConfiguration(IProgressView progressView)
        {
            progressView.ProgressMessage = Resources.Strings.Strings.PLEASE_WAIT;
            O365AuthResult o365AuthResult = null;
            if (CurrentConfig.IsO365Auth)
            {
                IADAuthenticator authenticator = MNPlatform.Inst.CreateADAuthenticatorFunc(CurrentConfig);
                o365AuthResult = authenticator.GetToken(IsNew ? null : GetO365User()); 
            }

            SOAPCaller caller = new SOAPCaller(CurrentConfig, null, null, o365AuthResult);
            string id;
            try
            {
                id = caller.GetSchemaId(5);
            }
            catch (O365AuthenticationFailedException ex)
            {
                Utils.Trace.LogError(ex);
                throw new InvalidCredentialsException();
            }
            if (CurrentConfig.IsO365Auth)
            {
                int majorVersion = 0;
                int minorVersion = 0;
                // The id is split on dots into major and minor numbers, and a missing part stays
                // 0. For example, "5.2" gives 5 and 2. A part that is not numeric makes int.Parse
                // throw, which fails the check like any other error.
                string[] numbers = StringHelper.Split(id, ".", true);
                if (numbers.Length > 0)
                {
                    majorVersion = int.Parse(numbers[0]);
                }

                if (numbers.Length > 1)
                {
                    minorVersion = int.Parse(numbers[1]);
                }

                // Checked with Utilities.IsVersionMin against 4 and 9, and a failing check stops
                // the check with an error.
                if (!Utilities.IsVersionMin(4, 9, majorVersion, minorVersion))
                {
                    throw new Exception(AldeLin.Resources.Strings.Strings.O365_DOES_NOT_ALLOWED);
                }

                string o365UserId = caller.GetUserId();
                // Stored on CurrentConfig before FinishSaving adds or updates the entry, so the
                // saved entry carries it.
                CurrentConfig.O365UserID = o365UserId;
                return o365AuthResult.User;
            }   

            
            return null;
        }
    }
}
