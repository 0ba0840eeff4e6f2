/*
 * Drives the settings dialog. The constructor loads per-login and app settings into the view,
 * saves the originals in the _Ori fields and keeps a copy of the barcode settings in
 * _BarcodeSettings. It then wires the view's buttons to handlers: resetting dialog preferences,
 * deleting cached files or flow filters, printer setup, data export, and the character-mode and
 * serial barcode setup sub-dialogs. Those sub-dialogs write their results into _BarcodeSettings
 * and set _BarcodeManagerReinitNeeded. OK runs OnOkThread on a background worker, which validates
 * with CheckSettings, saves changed values with SaveSettings and SaveBarcodeSettings, and returns
 * an OnOkResult. FinishOnOkClicked then acts on that result by restarting, logging out,
 * reinitializing barcode readers or just closing.
 */
using System;
using System.Collections.Generic;
using AldeLin.Barcode;
using AldeLin.Model.Configuration;
using AldeLin.Resources.Strings;
using AldeLin.Settings.PrinterSettings;
using AldeLin.Shortcut;
using AldeLin.Synchronization;
using AldeLin.Utils;
using AldeLin.Utils.BackgroundWorkHelper;
using AldeLin.Utils.Modal;
using AldeLin.ViewModelController;
using AldeLin.WebService;
using AldeLin.WebService.Caller;

namespace AldeLin.Settings
{
    public class SettingsController : ControllerBase
    {
        /// <summary>
        /// Carries the decisions made by OnOkThread on the worker to FinishOnOkClicked. The
        /// constructor sets CloseNeeded to true, so the dialog is hidden unless validation sets it
        /// back to false.
        /// </summary>
        private class OnOkResult
        {
            public OnOkResult()
            {
                CloseNeeded = true;
            }

            public bool CloseNeeded { get; set; }
            public bool RestartNeeded { get; set; }
            /// <summary>
            /// When set, FinishOnOkClicked calls _CloseAction, possibly with barcode
            /// reinitialization work attached, unless LogoutNeeded takes priority.
            /// </summary>
            public bool CloseCallNeeded { get; set; }
            public bool LogoutNeeded { get; set; }
            public bool ResetBarcodeSettingsNeeded { get; set; }
            /// <summary>
            /// Set only for ValidateAction.SaveAndDiscardBarcodeSettings. It makes the close action
            /// reinitialize just the NFC scanner instead of all readers.
            /// </summary>
            public bool ReInitOnlyNFC { get; set; }
            public bool ReInitBarcodeSettings { get; set; }
            /// <summary>
            /// Settings handed to SaveBarcodeSettings and to the reinitialization closures. A null
            /// value means no barcode change needs saving.
            /// </summary>
            public MNBarcodeSettings BarcodeSettingToSave { get; set; }
        }


        private readonly ISettingsView _View;

        /// <summary>
        /// Copy of the barcode settings as they were when the dialog opened. The configuration
        /// sub-dialogs overwrite its prefix, postfix, serial and translation fields,
        /// GetCurrentBarcodeSettings merges those fields into what the view returns, and OnOkThread
        /// compares mode, NFC and focus behavior against it.
        /// </summary>
        private readonly MNBarcodeSettings _BarcodeSettings;
        /// <summary>
        /// Set when a character or serial configuration sub-dialog finishes. It forces barcode
        /// settings to be saved and readers reinitialized on OK, and lets OnCloseClicked restart a
        /// barcode manager that was left deinitialized.
        /// </summary>
        private bool _BarcodeManagerReinitNeeded;
        /// <summary>
        /// Called with an optional follow-up action that FinishOnOkClicked builds to exit the app
        /// or reinitialize readers. Passing null only closes.
        /// </summary>
        private Action<Action> _CloseAction;
        private Action _LogoutAction;

        /// <summary>
        /// The _Ori fields hold values as loaded when the dialog opened. SaveSettings writes back
        /// only the ones the view now reports differently.
        /// </summary>
        private bool _OriShowToastMessagesEnabled;
        private bool _OriPlaySoundOnModificationEnabled;
        private bool _OriUseYourLocationEnabled;
        private bool _OriDisableVirtualKeyboardEnabled;
        private int _OriPictureSizeWidth;
        private int _OriPictureSizeHeight;
        private bool _OriCloseWindowOnEnterEscEnabled;
        private bool _OriBGSyncEnabled;
        private int _OriBGSyncInterval;
        private int _OriChangeLogCleanUpInterval;
        private bool _OriShortCutEnabled;
        /// <summary>
        /// Index in the connection monitoring list that counts as the unchanged choice. It is
        /// recorded at init and shifted by SetConnectionMonitoringList whenever the list gains or
        /// loses its leading "never" entry.
        /// </summary>
        private int _ConnMonitoringIntervalSelectedIndex;
        private bool _IsConnectionModeAutoOnlineOfflineSet;
        /// <summary>
        /// True when the monitoring list starts with a "never" entry. Every interval then sits one
        /// index higher than its position in ConnectionStateMonitor.INTERVALS.
        /// </summary>
        private bool _IsNeverConnMonitoringOptionVisible;

        /// <summary>
        /// Outcome of CheckSettings. OnOkThread maps it onto OnOkResult flags, and Error stops
        /// saving entirely.
        /// </summary>
        private enum ValidateAction
        {
            SaveAndRestartApp,
            SaveAndDiscardBarcodeSettings,
            SaveAndLogout,
            Error,
            Save
        }


        public SettingsController(ISettingsView view, Action<Action> closeAction, Action logoutAction)
            : base(view)
        {
            // Read before the view is initialized because the mode-change handler below needs the
            // copy.
            _BarcodeSettings = ReadBarcodeSettings();

            _View = view;

            // The && chain queries DeviceReaderInstance only when the manager is initialized and
            // in device-specific mode.
            bool isScanButtonConfigurable = BarcodeManager.IsInitialized &&
                                            BarcodeManager.Mode == BarcodeScannerMode.DeviceSpecific &&
                                            BarcodeManager.DeviceReaderInstance.IsScanButtonConfigurable();


            // Must run before Init: besides building the parameter object, it records the sync
            // originals and _IsConnectionModeAutoOnlineOfflineSet.
            ConnectionSettingParam settParam = CreateConnectionSettings();
            // Each _Ori field is assigned inside the argument list, so it is loaded and stored in
            // the same step as it is passed to the view. Photo size comes from app-wide settings
            // (default 480 by 640), while the other values come from per-login settings.
            _View.Init(new BarcodeSettingParam
            {
                Settings = BarcodeSettingsManager.Instance.Settings,
                IsScanButtonConfigurable = isScanButtonConfigurable,
                AvailableBarcodeModes = BarcodeManager.AvailableModes,
                IsNFCBarcodingAvailable = BarcodeManager.IsNFCAvailable }, 
                _OriShowToastMessagesEnabled = SessionManager.Instance.SettingsByLogin.LoadSettingBool("ShowToastMessages", true),
                _OriPlaySoundOnModificationEnabled = SessionManager.Instance.SettingsByLogin.LoadSettingBool("PlaySoundOnModification", false),
                _OriUseYourLocationEnabled = SessionManager.Instance.SettingsByLogin.LoadSettingBool("UseYourLocation", true),
                _OriDisableVirtualKeyboardEnabled = SessionManager.Instance.SettingsByLogin.LoadSettingBool("DisableVirtualKeyboard", false),
                _OriPictureSizeWidth = SessionManager.Instance.AppSettings.LoadSettingInt("SettingsPhotoSizeW", 480),
                _OriPictureSizeHeight = SessionManager.Instance.AppSettings.LoadSettingInt("SettingsPhotoSizeH", 640),
                _OriCloseWindowOnEnterEscEnabled = SessionManager.Instance.SettingsByLogin.LoadSettingBool("CloseWindowOnEnterEsc", true),
                _OriShortCutEnabled = SessionManager.Instance.SettingsByLogin.LoadSettingBool("ShortcutEnabled", false),
                settParam
                );

            // Registers view callbacks. Each handler runs later, when the user acts on the view.
            _View.SetResetDialogPrefButtonClicked(OnResetDialogClicked);
            _View.SetDeleteFlowFiltersButtonClicked(OnDeleteFlowFiltersClicked);
            _View.SetDeleteCacheableImagesButtonClicked(OnDeleteCacheableImagesClicked);
            _View.SetBarcodeModeChanged(OnBarcodeModeChanged);
            _View.SetConfigureCharacterModeButtonClicked(OnConfigureCharacterModeButtonClicked);
            _View.SetConfigureSerialModeButtonClicked(OnConfigureSerialModeButtonClicked);
            _View.SetShortcutsChanged(OnShortcutsChanged);
            _View.SetConfigurePrinterButtonClicked(OnConfigrePrinterButtonClicked);
            _View.SetExportAppDataButtonClicked(OnExportAppDataButtonClicked);
            _View.SetAutoOnlineOfflineChanged(OnAutoOnlineOfflineChanged);

            // Applies the enabled state of the configure buttons and focus behaviors for the
            // stored mode, as if the user had just picked it.
            OnBarcodeModeChanged(_BarcodeSettings.BarcodeScannerMode, _BarcodeSettings.IsNfcEnabled);
            // init is true, so the current interval comes from ConnectionStateMonitorHelper and
            // its index becomes the unchanged choice.
            SetConnectionMonitoringList(_IsConnectionModeAutoOnlineOfflineSet, true);

            // The close and logout actions are stored only after all view setup. None of the
            // handlers called during construction use them.
            _CloseAction = closeAction;
            _LogoutAction = logoutAction;
        }

        private MNBarcodeSettings ReadBarcodeSettings()
        {
            return new MNBarcodeSettings
            {
                BarcodePrefix = BarcodeSettingsManager.Instance.Settings.BarcodePrefix,
                BarcodePostfix = BarcodeSettingsManager.Instance.Settings.BarcodePostfix,
                BarcodePrefixSerial = BarcodeSettingsManager.Instance.Settings.BarcodePrefixSerial,
                BarcodePostfixSerial = BarcodeSettingsManager.Instance.Settings.BarcodePostfixSerial,
                BarcodeMaxTimeDelta = BarcodeSettingsManager.Instance.Settings.BarcodeMaxTimeDelta,
                BarcodeTranslations = BarcodeSettingsManager.Instance.Settings.BarcodeTranslations,
                BarcodeScannerMode = BarcodeSettingsManager.Instance.Settings.BarcodeScannerMode,
                FocusBehavior = BarcodeSettingsManager.Instance.Settings.FocusBehavior,
                SerialSettings = BarcodeSettingsManager.Instance.Settings.SerialSettings,
                IsNfcEnabled = BarcodeSettingsManager.Instance.Settings.IsNfcEnabled
            };
        }

        /// <summary>
        /// Maps the server-side BackgroundSyncClientType to view flags. Enabled means the user may
        /// toggle sync, On is its current state, and IntervalEnabled means the interval may be
        /// edited. For example, ByClient makes both editable and loads BGSyncEnabled (default
        /// false) and BGSyncInterval (default 5). On forces sync on with the interval from the
        /// general setting, and Off forces it off with interval 0. A type matching none of these
        /// cases leaves the sync fields at their defaults.
        /// </summary>
        private ConnectionSettingParam CreateConnectionSettings()
        {
            var connectionSettParams = new ConnectionSettingParam();
            // Defaults to 10 when the login has no stored value.
            connectionSettParams.ChangeLogCleanUpInterval = SessionManager.Instance.SettingsByLogin.LoadSettingInt("ChangeLogCleanUpInterval", 10);

            switch (SessionManager.Instance.GeneralSetting.BackgroundSyncClientType)
            {
                case BackgroundSyncClientType.OnByAutoOnlineOffline:
                    connectionSettParams.BackgroundSyncEnabled = false;
                    connectionSettParams.BackgroundSyncOn = true;
                    connectionSettParams.BackgroundSyncIntervalEnabled = true;
                    connectionSettParams.BackgroundSyncInterval = SessionManager.Instance.SettingsByLogin.LoadSettingInt("BGSyncInterval", 5);
                    break;
                case BackgroundSyncClientType.ByClient:
                    connectionSettParams.BackgroundSyncEnabled = true;
                    connectionSettParams.BackgroundSyncIntervalEnabled = true;
                    connectionSettParams.BackgroundSyncOn = SessionManager.Instance.SettingsByLogin.LoadSettingBool("BGSyncEnabled", false);
                    connectionSettParams.BackgroundSyncInterval = SessionManager.Instance.SettingsByLogin.LoadSettingInt("BGSyncInterval", 5);
                    break;
                case BackgroundSyncClientType.On:
                    connectionSettParams.BackgroundSyncEnabled = false;
                    connectionSettParams.BackgroundSyncIntervalEnabled = false;
                    connectionSettParams.BackgroundSyncOn = true;
                    connectionSettParams.BackgroundSyncInterval = SessionManager.Instance.GeneralSetting.BackgroundSyncronizationInterval;
                    break;
                case BackgroundSyncClientType.Off:
                    connectionSettParams.BackgroundSyncEnabled = false;
                    connectionSettParams.BackgroundSyncIntervalEnabled = false;
                    connectionSettParams.BackgroundSyncOn = false;
                    connectionSettParams.BackgroundSyncInterval = 0;
                    break;
            }

            connectionSettParams.AutoOnlineOfflineOn = ConnectionStateManager.Inst.IsAutoOnlineOfflineMode;
            // Whether the user may change the auto online/offline mode is decided by the general
            // setting, separately from its current state.
            connectionSettParams.AutoOnlineOfflineEnabled = SessionManager.Instance.GeneralSetting.IsConnectionModeSetByClient;

            connectionSettParams.ConnectionStateEnabled = SessionManager.Instance.GeneralSetting.IsConnectionStateMonitoringSetByClient;

            // Originals compared later by SaveSettings and CheckSettings. A change of the auto
            // online/offline flag triggers the login question in CheckSettings.
            _OriBGSyncEnabled = connectionSettParams.BackgroundSyncOn;
            _OriBGSyncInterval = connectionSettParams.BackgroundSyncInterval;
            _OriChangeLogCleanUpInterval = connectionSettParams.ChangeLogCleanUpInterval;
            _IsConnectionModeAutoOnlineOfflineSet = connectionSettParams.AutoOnlineOfflineOn;
            return connectionSettParams;
        }

        private void OnExportAppDataButtonClicked()
        {
            var appDataExporter = new AppDataExporter();
            appDataExporter.StartExport(_View);
        }

        /// <summary>
        /// Like the two delete handlers below, acts only after the user confirms in a yes/no
        /// question owned by the given view.
        /// </summary>
        private void OnResetDialogClicked(object owner)
        {
            MNPlatform.Inst.MessageBoxHelper.ShowYesNoQuestion(Strings.QUESTION_DIALOG_ARE_YOU_SURE, (yes) =>
                {
                    if (yes)
                    {
                        DontAskOrRememberHelper.ClearPreferences();
                    }
                }, owner);
        }

        private void OnDeleteCacheableImagesClicked(object owner)
        {
            MNPlatform.Inst.MessageBoxHelper.ShowYesNoQuestion(Strings.QUESTION_DELETE_CACHEABLE_FILES, (yes) =>
                {
                    if (yes)
                    {
                        SessionManager.Instance.CacheableFileDownloader.DeleteFiles(true);
                    }
                }, owner);
        }

        private void OnDeleteFlowFiltersClicked(object owner)
        {
            MNPlatform.Inst.MessageBoxHelper.ShowYesNoQuestion(Strings.QUESTION_DELETE_FLOW_FILTERS, (yes) =>
                {
                    if (yes)
                    {
                        // Deletion runs on a background worker. The owner is captured so the
                        // worker can show its warning over the same view.
                        BackgroundWorkStarter.Start(_View, p => DeleteFlowFilterThreadStart(p, owner), DeleteFlowFilterThreadFinish);
                    }
                }, owner);
        }

        /// <summary>
        /// Runs on the worker. It gathers every flow filter item from pages that have a flow filter
        /// field, blanks each value, and then uploads or stores it. If any page with items is
        /// offline, the user is warned once before anything is changed.
        /// </summary>
        private void DeleteFlowFilterThreadStart(IProgressView progress, object owner)
        {
            progress.ProgressMessage = Strings.PLEASE_WAIT;

            var flowFilterItemToDelete = new List<FlowFilterItem>();
            bool hasOfflinePage = false;
            foreach (Page pp in SessionManager.Instance.Configuration.Pages)
            {
                if (pp.HasFlowFilterField)
                {
                    IList<FlowFilterItem> flowFilters = SessionManager.Instance.DatabaseManager.GetFlowFilters(pp.Name);
                    if (flowFilters.Count > 0)
                    {
                        // Once an offline page is found the flag stays true, and later pages no
                        // longer change it.
                        if (!hasOfflinePage)
                        {
                            hasOfflinePage = pp.IsOffline;
                        }
                        flowFilterItemToDelete.AddRange(flowFilters);
                    }
                }
            }

            if (hasOfflinePage)
            {
                progress.ShowWarning(Strings.QUESTION_REFRESH_AFTER_FLOW_FILTER_UPLOAD, owner);
            }
            // Read once and lowered after the first disconnection, so later rows stop trying to
            // upload.
            bool isUploadPossible = ConnectionStateManager.Inst.IsUploadPossible;

            // All rows share one UTC timestamp taken before the loop.
            long now = DateTime.Now.ToUniversalTime().Ticks;
            foreach (FlowFilterItem dbRowWithData in flowFilterItemToDelete)
            {
                dbRowWithData.RealValue = string.Empty;
                dbRowWithData.VisibleValue = string.Empty;
                dbRowWithData.ModifiedTime = now;

                Page pageForTemporary = SessionManager.Instance.Configuration.GetPageByName(dbRowWithData.PageName);
                // Rows of offline pages are never uploaded. They are only written locally with the
                // timestamp set.
                if (!pageForTemporary.IsOffline)
                {
                    if (isUploadPossible)
                    {
                        try
                        {
                            SessionManager.Instance.SOAPCaller.UploadFlowFilterItem(dbRowWithData.PageName, dbRowWithData.FieldName, dbRowWithData.RealValue, dbRowWithData.VisibleValue);
                            // After a successful upload the timestamp is cleared before the row is
                            // written locally. Rows that were not uploaded keep it.
                            dbRowWithData.ModifiedTime = null;
                        }
                        catch (Exception exc)
                        {
                            Trace.LogError(exc);

                            // On a disconnection the error is shown, uploads stop for the
                            // remaining rows, and continue skips the local update for this row.
                            if (AldeLinServiceCaller.IsDisconnectedException(exc))
                            {
                                progress.Show(Strings.ERROR_TITLE, exc.Message);
                                isUploadPossible = false;
                                continue;
                            }
                            // Any other failure is rethrown, which ends the worker.
                            // DeleteFlowFilterThreadFinish then logs it and shows the message.
                            throw;
                        }
                    }
                }
                // Each row is written separately, right after its own upload attempt.
                SessionManager.Instance.DatabaseManager.UpdateFlowFilters(new[] { dbRowWithData });
            }
        }

        /// <summary>
        /// Completion callback of the flow filter deletion. A null exception means the worker
        /// finished, and nothing is shown.
        /// </summary>
        private void DeleteFlowFilterThreadFinish(Exception ex)
        {
            if (ex != null)
            {
                Trace.LogError(ex);
                MNPlatform.Inst.MessageBoxHelper.ShowWarning(ex.Message, null, this);
            }
        }

        /// <summary>
        /// Opens the printer list in a modal dialog. Its "add printer" button opens printer
        /// settings as a second modal owned by the list controller.
        /// </summary>
        private void OnConfigrePrinterButtonClicked(object owner)
        {
            var printersView = MNPlatform.Inst.ViewFactory.CreatePrinterListView();
            var controller = new PrinterListController(printersView, _View);

            var buttons = new List<ModalDialogButton>
                {
                    new ModalDialogButtonText(Strings.PRINT_ADD_PRINTER, null, () =>
                        {
                            var printerSettingsView = MNPlatform.Inst.ViewFactory.CreatePrinterSettingsView();
                            var printerSettingsController = new PrinterSettingsController(printerSettingsView, controller);
                            printerSettingsView.Init();
                            MNPlatform.Inst.ModalDialogHandler.ShowModalDialog(controller, Strings.PRINT_PRINTER_SETTINGS, printerSettingsController, printerSettingsController.GetButtons(), ModalDialogSize.FullHeight, ModalDialogStyle.AldeLinBlue, null, false);
                            return false;
                        }),
                    new ModalDialogButtonText(ModalDialogButtonType.Close),
                };

            MNPlatform.Inst.ModalDialogHandler.ShowModalDialog(this, Strings.PRINT_PRINTERS, controller, buttons, ModalDialogSize.FullHeight, ModalDialogStyle.AldeLinBlue, null, false);
        }

        /// <summary>
        /// Turning shortcuts on while the stored copy is in character mode with an empty prefix
        /// asks to reset the character-mode setup. Yes saves the current settings with prefix and
        /// postfix cleared and deinitializes the barcode manager. No switches shortcuts back off in
        /// the view.
        /// </summary>
        private void OnShortcutsChanged(object owner)
        {
            if (_View.ShortcutsEnabled && _BarcodeSettings.BarcodeScannerMode == BarcodeScannerMode.CharacterMode && _BarcodeSettings.BarcodePrefix.Count == 0)
            {
                MNPlatform.Inst.MessageBoxHelper.ShowYesNoQuestion(Strings.SETTINGS_BARCODE_CHARACTER_MODE_RESET, (yes) =>
                {
                    if (yes)
                    {
                        var sett = GetCurrentBarcodeSettings();
                        // Passing true makes SaveBarcodeSettings clear prefix, postfix, time delta
                        // and translations whenever the stored mode is character mode.
                        SaveBarcodeSettings(sett, true);

                        BarcodeHelper.DeinitializeBarcodeManager();

                        _View.ShortcutsEnabled = true;
                    }
                    else
                    {
                        _View.ShortcutsEnabled = false;
                    }
                }, this);
            }
        }

        private void OnAutoOnlineOfflineChanged(bool enabled)
        {
            SetConnectionMonitoringList(enabled, false);
        }

        /// <summary>
        /// Rebuilds the monitoring interval list, with a leading "never" entry only when auto
        /// online/offline is off. It selects the entry matching the interval in effect. Outside
        /// init, that interval is read from the view's index under the previous layout.
        /// </summary>
        private void SetConnectionMonitoringList(bool enabled, bool init)
        {
            var connMonitoringList = new List<string>();

            int currentConnMonitoringInterval = 0;
            if (!init)
            {
                // Switching on means the old list had "never" at index 0, which maps to 10
                // seconds. Any other old index drops by one to match INTERVALS.
                if (enabled && _View.ConnectionMonitoringIntervalIndex == 0)
                {
                    currentConnMonitoringInterval = 10;
                }
                else
                {
                    // Switching off means the old list had no "never" entry, so the view index
                    // maps straight into INTERVALS.
                    currentConnMonitoringInterval = ConnectionStateMonitor.INTERVALS[_View.ConnectionMonitoringIntervalIndex - (enabled? 1:0)];
                }
            }
            else
            {
                currentConnMonitoringInterval = ConnectionStateMonitorHelper.GetInterval();
            }
            int selectedIndex = 0;

            if (!enabled)
            {
                _IsNeverConnMonitoringOptionVisible = true;
                connMonitoringList.Add(Strings.CONN_MONITORING_INTERVAL_NEVER);
            }
            else
            {
                _IsNeverConnMonitoringOptionVisible = false;
            }
            for (int i = 0; i < ConnectionStateMonitor.INTERVALS.Length; i++)
            {
                connMonitoringList.Add(ConnectionStateMonitor.INTERVALS[i] + " " + Strings.TEXT_SECS);
                // An interval of 0, or one not in INTERVALS, matches nothing and leaves
                // selectedIndex at 0. That is the "never" entry when the list has one, otherwise
                // the first interval.
                if (currentConnMonitoringInterval > 0 &&
                    currentConnMonitoringInterval == ConnectionStateMonitor.INTERVALS[i])
                {
                    // Entries after "never" sit one index higher. For example, a match at
                    // INTERVALS[2] selects 2 when enabled and 3 when not.
                    selectedIndex = i + (enabled ? 0 : 1);
                }
            }

            if (init)
            {
                _ConnMonitoringIntervalSelectedIndex = selectedIndex;
            }
            else
            {
                // On a toggle, the recorded original index shifts by one in the same direction as
                // the list, so that SaveSettings keeps comparing against the same entry. For
                // example, 3 with "never" shown becomes 2 once it is hidden.
                _ConnMonitoringIntervalSelectedIndex = enabled ? _ConnMonitoringIntervalSelectedIndex - 1 : _ConnMonitoringIntervalSelectedIndex + 1;
            }
            _View.SetConnMonitoringListAndIndex(connMonitoringList, selectedIndex);
        }

        /// <summary>
        /// Called by the view on every mode or NFC change and once by the constructor. Configure
        /// buttons follow the mode. With mode Off and NFC off, all focus behaviors are disabled.
        /// Camera without NFC forces focus behavior Off and disables the choices. Every other case
        /// enables them.
        /// </summary>
        public void OnBarcodeModeChanged(BarcodeScannerMode barcodeScannerMode, bool isNfcTurnedOn)
        {
            _View.SetConfigureCharacterModeEnabled(barcodeScannerMode == BarcodeScannerMode.CharacterMode);
            _View.SetConfigureSerialModeEnabled(barcodeScannerMode == BarcodeScannerMode.Serial);

            if (barcodeScannerMode == BarcodeScannerMode.Off && isNfcTurnedOn == false)
            {
                EnableFocusBehaviors(false);
            }
            else
            {
                bool disableFocusBehaviors = barcodeScannerMode == BarcodeScannerMode.Camera && !isNfcTurnedOn;
                if (disableFocusBehaviors)
                {
                    _View.SetFocusBehavior(BarcodeFocusBehavior.Off);    
                }
                EnableFocusBehaviors(!disableFocusBehaviors);
            }
        }

        private void EnableFocusBehaviors(bool enabled)
        {
            _View.EnableFocusBehavior(BarcodeFocusBehavior.Off, enabled);
            _View.EnableFocusBehavior(BarcodeFocusBehavior.NextFieldAfterScan, enabled);
            _View.EnableFocusBehavior(BarcodeFocusBehavior.SmartScanning, enabled);
        }

        /// <summary>
        /// Starts saving on a background worker and always returns false. The dialog is closed
        /// later by FinishOnOkClicked through HideModalDialog, or stays open on errors, which are
        /// shown and skip FinishOnOkClicked.
        /// </summary>
        public bool OnOkClicked()
        {
            BackgroundWorkStarter.StartWithRet<OnOkResult>(_View, OnOkThread, (ex,
                                                                               res) =>
                {
                    if (ex != null)
                    {
                        MNPlatform.Inst.MessageBoxHelper.ShowError(ex.Message, null);
                        return;
                    }
                    FinishOnOkClicked(res);
                });
            return false;
        }

        /// <summary>
        /// Acts on the worker's result in this order: restart and return, restore the view's
        /// barcode mode after a failed validation, choose between logout and a close call, hide the
        /// dialog, and run the logout last.
        /// </summary>
        private void FinishOnOkClicked(OnOkResult res)
        {
            Action secondAction;
            if (res.RestartNeeded)
            {
                // Restart closes with an action that deinitializes the barcode manager and exits
                // the application. Nothing else in the result is applied.
                _CloseAction(() =>
                {
                    BarcodeHelper.DeinitializeBarcodeManager();
                    MNPlatform.Inst.ExitApplication();
                });
                return;
            }

            if (res.ResetBarcodeSettingsNeeded)
            {
                // Set only on ValidateAction.Error. Puts the view's mode and NFC switch back to
                // the values stored when the dialog opened.
                _View.SetBarcodeScannerMode(_BarcodeSettings.BarcodeScannerMode, _BarcodeSettings.IsNfcEnabled);
            }

            secondAction = null;
            if (res.LogoutNeeded)
            {
                // Logout takes priority over the close call, so no barcode reinitialization
                // closure is passed on this path.
                secondAction = _LogoutAction;
            }
            else if (res.CloseCallNeeded)
            {
                if (res.ReInitBarcodeSettings)
                {
                    _CloseAction(() =>
                    {
                        BarcodeHelper.DeinitializeBarcodeManager();
                        BarcodeHelper.InitializeReaders(res.BarcodeSettingToSave);
                    });
                }
                else if (res.ReInitOnlyNFC)
                {
                    _CloseAction(() =>
                    {
                        BarcodeHelper.DeinitializeBarcodeManager();
                        BarcodeHelper.InitializeNFCScanner(res.BarcodeSettingToSave.IsNfcEnabled);
                    });
                }
                else
                {
                    _CloseAction(null);
                }
            }

            // False only after ValidateAction.Error, which keeps the dialog open.
            if (res.CloseNeeded)
            {
                MNPlatform.Inst.ModalDialogHandler.HideModalDialog(this);
            }

            // The logout runs after the dialog has been hidden.
            if (secondAction != null)
            {
                secondAction();
            }
        }

        /// <summary>
        /// Runs on the worker. It validates and then derives the flags: a focus behavior change, a
        /// mode or NFC change, or a finished configuration sub-dialog each require saving barcode
        /// settings and reinitializing readers. A shortcut toggle in SaveSettings requires the
        /// close call.
        /// </summary>
        private OnOkResult OnOkThread(IProgressView progressView)
        {
            bool aldeLinRestartNeeded = false;
            progressView.ProgressMessage = Strings.PLEASE_WAIT;

            var res = new OnOkResult();

            MNBarcodeSettings sett = GetCurrentBarcodeSettings();
            // The mode passed in is the one inside sett, so CheckSettings sees the same value in
            // both parameters.
            ValidateAction valAct = CheckSettings(sett.BarcodeScannerMode, sett, progressView);
            switch (valAct)
            {
                case ValidateAction.SaveAndRestartApp:
                    res.RestartNeeded = true;
                    break;
                case ValidateAction.SaveAndDiscardBarcodeSettings:
                    res.CloseCallNeeded = true;
                    break;
                case ValidateAction.SaveAndLogout:
                    res.LogoutNeeded = true;
                    break;
                case ValidateAction.Error:
                    res.CloseNeeded = false;
                    res.ResetBarcodeSettingsNeeded = true;
                    // Returns before anything is saved.
                    return res;
            }

            if (sett.FocusBehavior != _BarcodeSettings.FocusBehavior)
            {
                res.BarcodeSettingToSave = sett;
                res.ReInitBarcodeSettings = true;
                res.CloseCallNeeded = true;
            }

            if (sett.BarcodeScannerMode != _BarcodeSettings.BarcodeScannerMode ||
                sett.IsNfcEnabled != _BarcodeSettings.IsNfcEnabled ||
                _BarcodeManagerReinitNeeded)
            {
                // A restart is needed only on WinCE and only when the mode itself changed, not
                // just NFC. The same flag later tells SaveBarcodeSettings to clear prefix and
                // postfix.
                aldeLinRestartNeeded = (sett.BarcodeScannerMode != _BarcodeSettings.BarcodeScannerMode) &&
                                    MNPlatform.Inst.PlatformType == MNPlatformType.WinCE;
                res.BarcodeSettingToSave = sett;
                res.ReInitBarcodeSettings = true;
                res.CloseCallNeeded = true;
            }

            // Save general settings
            if (SaveSettings())
            {
                res.CloseCallNeeded = true;
            }

            if (res.BarcodeSettingToSave != null)
            {
                // Clearing depends on the mode stored before this save, because
                // SaveBarcodeSettings checks it before replacing the settings.
                SaveBarcodeSettings(res.BarcodeSettingToSave, aldeLinRestartNeeded);
            }

            // An unconfigured character or serial mode was accepted. The close call reinitializes
            // only NFC, with these settings, and the reader reset below is skipped.
            if (valAct == ValidateAction.SaveAndDiscardBarcodeSettings)
            {
                res.ReInitOnlyNFC = true;
                res.BarcodeSettingToSave = sett;
                res.ReInitBarcodeSettings = false;
                return res;
            }

            // When the mode stays character or serial and the live reader has the matching type,
            // the keyboard reader is reset or the serial reader re-enabled instead of
            // reinitializing readers.
            if (BarcodeManager.IsInitialized)
            {
                if (sett.BarcodeScannerMode == BarcodeScannerMode.CharacterMode &&
                    BarcodeSettingsManager.Instance.Settings.BarcodeScannerMode == BarcodeScannerMode.CharacterMode &&
                    BarcodeManager.ReaderInstance is BarcodeReaderKeyboardBase)
                {
                    BarcodeManager.KeyboardReaderInstance.Reset();
                }
                if (sett.BarcodeScannerMode == BarcodeScannerMode.Serial &&
                    BarcodeSettingsManager.Instance.Settings.BarcodeScannerMode == BarcodeScannerMode.Serial &&
                    BarcodeManager.ReaderInstance is BarcodeReaderSerialBase)
                {
                    BarcodeManager.ReaderInstance.IsEnabled = true;
                }
            }

            return res;

        }

        /// <summary>
        /// Returns Error for invalid numbers or any declined question. Otherwise it returns Save,
        /// SaveAndRestartApp or SaveAndDiscardBarcodeSettings. A confirmed change of connection
        /// mode upgrades any result except SaveAndRestartApp to SaveAndLogout. For example, sync
        /// enabled with interval 0 returns Error without showing a message.
        /// </summary>
        private ValidateAction CheckSettings(BarcodeScannerMode barcodeMode, MNBarcodeSettings sett, IProgressView progressView)
        {
            ValidateAction res = ValidateAction.Save;
            bool loginNeeded = false;
            try
            {
                // Reading these view values may throw. A FormatException shows the format error
                // text, and any other exception shows its own message.
                if ( (_View.BGSyncInterval < 1 && _View.BGSyncEnabled) || _View.ChangeLogCleanUpInterval < 1)
                {
                    return ValidateAction.Error;
                }
            }
            catch (FormatException)
            {
                progressView.Show(Strings.ERROR_TITLE, Strings.FORMAT_ERROR);
                return ValidateAction.Error;
            }
            catch (Exception ex)
            {
                progressView.Show(Strings.ERROR_TITLE, ex.Message);
                return ValidateAction.Error;
            }

            if (_View.IsConnectionModeAutoOnlineOfflineSet != _IsConnectionModeAutoOnlineOfflineSet)
            {
                bool yes = progressView.ShowYesNoQuestion(Strings.WARNING_TITLE, Strings.AUTO_ONLINE_OFFLINE_LOGIN_NEEDED, this);
                if (!yes)
                {
                    return ValidateAction.Error;
                }
                loginNeeded = true;
            }

            switch (barcodeMode)
            {
                case BarcodeScannerMode.Off:
                    // Off, DeviceSpecific and Camera share one rule: only on WinCE, and only when
                    // the mode actually changed, the user must accept a restart.
                    if (MNPlatform.Inst.PlatformType == MNPlatformType.WinCE && sett.BarcodeScannerMode != _BarcodeSettings.BarcodeScannerMode)
                    {
                        bool yes = progressView.ShowYesNoQuestion(Strings.WARNING_TITLE, Strings.BARCODE_RESTART_NEEDED, this);
                        if (!yes)
                        {
                            return ValidateAction.Error;
                        }
                        res = ValidateAction.SaveAndRestartApp;
                    }
                    break;

                case BarcodeScannerMode.DeviceSpecific:
                    if (MNPlatform.Inst.PlatformType == MNPlatformType.WinCE && sett.BarcodeScannerMode != _BarcodeSettings.BarcodeScannerMode)
                    {
                        bool yes = progressView.ShowYesNoQuestion(Strings.WARNING_TITLE, Strings.BARCODE_RESTART_NEEDED, this);
                        if (!yes)
                        {
                            return ValidateAction.Error;
                        }
                        res = ValidateAction.SaveAndRestartApp;
                    }
                    break;
                case BarcodeScannerMode.CharacterMode:
                    // Character mode counts as unconfigured when, on WinCE, the prefix is missing
                    // or empty, or, on any platform, the postfix is missing or empty or the max
                    // time delta is 0.
                    if (sett.BarcodeScannerMode == BarcodeScannerMode.CharacterMode && (
                        (MNPlatform.Inst.PlatformType == MNPlatformType.WinCE &&
                        (sett.BarcodePrefix == null || sett.BarcodePrefix.Count == 0)) ||

                        (sett.BarcodePostfix == null || sett.BarcodePostfix.Count == 0 ||
                        sett.BarcodeMaxTimeDelta == 0)))
                    {
                        bool yes = progressView.ShowYesNoQuestion(Strings.WARNING_TITLE, Strings.BARCODE_CHARACTER_MODE_NOT_CONFIGURED_QUESTION, this);
                        if (!yes)
                        {
                            return ValidateAction.Error;
                        }
                        res = ValidateAction.SaveAndDiscardBarcodeSettings;
                    }
                    break;
                case BarcodeScannerMode.Camera:
                    if (MNPlatform.Inst.PlatformType == MNPlatformType.WinCE && sett.BarcodeScannerMode != _BarcodeSettings.BarcodeScannerMode)
                    {
                        bool yes = progressView.ShowYesNoQuestion(Strings.WARNING_TITLE, Strings.BARCODE_RESTART_NEEDED, this);
                        if (!yes)
                        {
                            return ValidateAction.Error;
                        }
                        res = ValidateAction.SaveAndRestartApp;
                    }
                    break;

                case BarcodeScannerMode.Serial:
                    // Serial mode is flagged only on WinCE, and only when both serial prefix and
                    // postfix are null.
                    if (sett.BarcodeScannerMode == BarcodeScannerMode.Serial
                        && MNPlatform.Inst.PlatformType == MNPlatformType.WinCE
                        && sett.BarcodePrefixSerial == null
                        && sett.BarcodePostfixSerial == null)
                    {
                        bool yes = progressView.ShowYesNoQuestion(
                            Strings.WARNING_TITLE,
                            Strings.BARCODE_SERIAL_MODE_NOT_CONFIGURED_QUESTION,
                            this);
                        if (!yes)
                        {
                            return ValidateAction.Error;
                        }
                        res = ValidateAction.SaveAndDiscardBarcodeSettings;
                    }
                    break;
            }

            // A restart already reloads everything, so the logout is dropped in that case.
            if (loginNeeded && res != ValidateAction.SaveAndRestartApp)
            {
                return ValidateAction.SaveAndLogout;
            }
            return res;
        }

        /// <summary>
        /// When the dialog is dismissed after a configuration sub-dialog finished but the barcode
        /// manager is left deinitialized, readers restart from the saved settings rather than from
        /// the in-dialog copy. Always allows closing.
        /// </summary>
        public bool OnCloseClicked()
        {
            if (_BarcodeManagerReinitNeeded && !BarcodeManager.IsInitialized)
            {
                BarcodeHelper.InitializeReaders(ReadBarcodeSettings());
            }

            return true;
        }

        /// <param name="clearPrefixPostfixIfNeeded">set if prefix and postfix settings should be cleared if not suitable for barcode mode</param>
        private static void SaveBarcodeSettings(MNBarcodeSettings sett, bool clearPrefixPostfixIfNeeded)
        {
            // Clearing looks at the currently stored mode, not at sett's mode. For example, stored
            // character mode with sett in Serial still has its prefix and postfix lists emptied,
            // the time delta set to 0 and translations replaced. Stored serial mode nulls the
            // serial prefix and postfix.
            if (clearPrefixPostfixIfNeeded)
            {
                if (BarcodeSettingsManager.Instance.Settings.BarcodeScannerMode == BarcodeScannerMode.CharacterMode)
                {
                    if (sett.BarcodePrefix != null)
                    {
                        sett.BarcodePrefix.Clear();
                    }
                    if (sett.BarcodePostfix != null)
                    {
                        sett.BarcodePostfix.Clear();
                    }
                    sett.BarcodeMaxTimeDelta = 0;
                    sett.BarcodeTranslations = new Dictionary<int, int>();
                }
                if (BarcodeSettingsManager.Instance.Settings.BarcodeScannerMode == BarcodeScannerMode.Serial)
                {
                    sett.BarcodePrefixSerial = null;
                    sett.BarcodePostfixSerial = null;
                }
            }

            // Replaces the stored settings object with sett and then persists it.
            BarcodeSettingsManager.Instance.Settings = sett;
            BarcodeSettingsManager.Instance.SaveSettings();
        }

        /// <summary>
        /// Same replacement as SaveBarcodeSettings, but persists through SaveNFCSettings.
        /// </summary>
        private static void SaveOnlyNFCSettings(MNBarcodeSettings sett)
        {
            BarcodeSettingsManager.Instance.Settings = sett;
            BarcodeSettingsManager.Instance.SaveNFCSettings();
        }

        /// <summary>
        /// Writes only per-login values the view reports as changed and applies the sync,
        /// monitoring, connection mode and Enter/Esc changes to their managers. Returns true only
        /// when shortcut enablement changed.
        /// </summary>
        public bool SaveSettings()
        {
            bool restartNeeded = false;
            if (_View.ShowToastMessagesEnabled != _OriShowToastMessagesEnabled)
            {
                SessionManager.Instance.SettingsByLogin.SaveSetting("ShowToastMessages", _View.ShowToastMessagesEnabled);
            }
            if (_View.DisableVirtualKeyboardEnabled != _OriDisableVirtualKeyboardEnabled)
            {
                SessionManager.Instance.SettingsByLogin.SaveSetting("DisableVirtualKeyboard", _View.DisableVirtualKeyboardEnabled);
            }
            if (_View.PlaySoundOnModificationEnabled != _OriPlaySoundOnModificationEnabled)
            {
                SessionManager.Instance.SettingsByLogin.SaveSetting("PlaySoundOnModification", _View.PlaySoundOnModificationEnabled);
            }
            if (_View.UseYourLocationEnabled != _OriUseYourLocationEnabled)
            {
                SessionManager.Instance.SettingsByLogin.SaveSetting("UseYourLocation", _View.UseYourLocationEnabled);
            }
            if (_View.ChangeLogCleanUpInterval != _OriChangeLogCleanUpInterval)
            {
                SessionManager.Instance.SettingsByLogin.SaveSetting("ChangeLogCleanUpInterval", _View.ChangeLogCleanUpInterval);
            }
            if (_View.BGSyncEnabled != _OriBGSyncEnabled)
            {
                SessionManager.Instance.SettingsByLogin.SaveSetting("BGSyncEnabled", _View.BGSyncEnabled);
            }
            if (_View.BGSyncInterval != _OriBGSyncInterval)
            {
                SessionManager.Instance.SettingsByLogin.SaveSetting("BGSyncInterval", _View.BGSyncInterval);
            }
            if (_View.ShortcutsEnabled != _OriShortCutEnabled)
            {
                SessionManager.Instance.SettingsByLogin.SaveSetting("ShortcutEnabled", _View.ShortcutsEnabled);
                SessionManager.Instance.ShortcutSettingsManager.ShortcutEnabled = _View.ShortcutsEnabled;
                restartNeeded = true;
            }

            // Disabled sync is applied as interval 0. A change of either the flag or the interval
            // reapplies the interval.
            if (_View.BGSyncEnabled != _OriBGSyncEnabled ||
                _View.BGSyncInterval != _OriBGSyncInterval)
            {
                 BackgroundSynchronizer.Instance.SetInterval(_View.BGSyncEnabled ? _View.BGSyncInterval : 0);
            }

            int selectedIndex = _View.ConnectionMonitoringIntervalIndex;
            // Compared with the index recorded by SetConnectionMonitoringList. For example, with
            // "never" shown, index 0 saves 0 and index 3 saves INTERVALS[2].
            if (selectedIndex != _ConnMonitoringIntervalSelectedIndex)
            {
                int interval;
                if (selectedIndex == 0 && _IsNeverConnMonitoringOptionVisible)
                {
                    //never
                    interval = 0;
                }
                else
                {
                    interval = ConnectionStateMonitor.INTERVALS[selectedIndex - (_IsNeverConnMonitoringOptionVisible ? 1 : 0)];
                }
                SessionManager.Instance.SettingsByLogin.SaveSetting("ConnMonitoringInterval", interval);
                ConnectionStateMonitor.Instance.SetInterval(interval);
            }

            var selectedConnMode = _View.IsConnectionModeAutoOnlineOfflineSet;
            if (selectedConnMode != _IsConnectionModeAutoOnlineOfflineSet)
            {
                // Turning auto mode on stores AutoOnlineOffline. Turning it off stores Offline or
                // Online, whichever the connection currently is. The value is saved as an int.
                CurrentConnectionMode ccm = selectedConnMode
                                                ? CurrentConnectionMode.AutoOnlineOffline
                                                : (ConnectionStateManager.Inst.IsOffline
                                                       ? CurrentConnectionMode.Offline
                                                       : CurrentConnectionMode.Online);
                SessionManager.Instance.SettingsByLogin.SaveSetting("CurrentConnectionMode", (int)ccm);
            }

            if (_View.CloseWindowOnEnterEscEnabled != _OriCloseWindowOnEnterEscEnabled)
            {
                SessionManager.Instance.SettingsByLogin.SaveSetting("CloseWindowOnEnterEsc", _View.CloseWindowOnEnterEscEnabled);
                SessionManager.Instance.ShortcutSettingsManager.CloseWindowOnEnterEscEnabled = _View.CloseWindowOnEnterEscEnabled;
                // Enabled assigns fixed key values to the global Ok and Cancel shortcuts, and
                // disabled sets both to null.
                if (_View.CloseWindowOnEnterEscEnabled)
                {
                    SessionManager.Instance.ShortcutSettingsManager.SetGlobal(GlobalShortcut.Ok,
                                                                              13);
                    SessionManager.Instance.ShortcutSettingsManager.SetGlobal(GlobalShortcut.Cancel,
                                                                              27);
                }
                else
                {
                    SessionManager.Instance.ShortcutSettingsManager.SetGlobal(GlobalShortcut.Ok,
                                                                              null);
                    SessionManager.Instance.ShortcutSettingsManager.SetGlobal(GlobalShortcut.Cancel,
                                                                              null);
                }
            }
            return restartNeeded;
        }

        /// <summary>
        /// Takes the view's settings and fills in what only the stored copy knows. If the view
        /// returns neither prefix nor postfix, the character-mode fields come from the copy. In
        /// serial mode, the serial fields always come from the copy. This is how results from the
        /// configuration sub-dialogs reach saving.
        /// </summary>
        private MNBarcodeSettings GetCurrentBarcodeSettings()
        {
            MNBarcodeSettings sett = _View.GetBarcodeSettings();
            if (sett.BarcodePrefix == null && sett.BarcodePostfix == null)
            {
                sett.BarcodePrefix = _BarcodeSettings.BarcodePrefix;
                sett.BarcodePostfix = _BarcodeSettings.BarcodePostfix;
                sett.BarcodeMaxTimeDelta = _BarcodeSettings.BarcodeMaxTimeDelta;
                sett.BarcodeTranslations = _BarcodeSettings.BarcodeTranslations;
            }

            if (sett.BarcodeScannerMode == BarcodeScannerMode.Serial)
            {
                sett.BarcodePrefixSerial = _BarcodeSettings.BarcodePrefixSerial;
                sett.BarcodePostfixSerial = _BarcodeSettings.BarcodePostfixSerial;
                sett.SerialSettings = _BarcodeSettings.SerialSettings;
            }
            return sett;
        }

        /// <summary>
        /// Deinitializes the barcode manager before opening the character-mode setup. OK accepts
        /// only a finished setup, copies its results into _BarcodeSettings and marks readers for
        /// reinitialization. Cancel reinitializes readers from the current copy.
        /// </summary>
        private void OnConfigureCharacterModeButtonClicked()
        {
            BarcodeHelper.DeinitializeBarcodeManager();
            IBarcodeConfigurationView view = MNPlatform.Inst.ViewFactory.CreateBarcodeConfigurationView();
            BarcodeConfigurationController barcodeConfigurationController = null;
            barcodeConfigurationController = new BarcodeConfigurationController(view, false);

            Func<bool> okFunc = () =>
                {
                    if (barcodeConfigurationController.BarcodeConfigStep != BarcodeConfigStep.Finished)
                    {
                        MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.SETTINGS_BARCODE_CONFIG_NOT_FINISHED, null, barcodeConfigurationController);
                        // Returning false keeps the setup dialog open after the error.
                        return false;
                    }

                    _BarcodeSettings.BarcodePrefix = barcodeConfigurationController.BarcodePrefix;
                    _BarcodeSettings.BarcodePostfix = barcodeConfigurationController.BarcodePostfix;
                    _BarcodeSettings.BarcodeMaxTimeDelta = barcodeConfigurationController.BarcodeMaxTimeDelta;
                    _BarcodeSettings.BarcodeTranslations = barcodeConfigurationController.BarcodeTranslations;

                    _BarcodeManagerReinitNeeded = true;
                    return true;
                };
            var buttons = new List<ModalDialogButton>
                {
                    new ModalDialogButtonRound(ModalDialogButtonType.OK, null, okFunc),
                    new ModalDialogButtonRound(ModalDialogButtonType.Cancel, () =>
                    {
                        BarcodeHelper.DeinitializeBarcodeManager();
                        BarcodeHelper.InitializeReaders(_BarcodeSettings);
                    })
                };

            MNPlatform.Inst.ModalDialogHandler.ShowModalDialog(this, null, barcodeConfigurationController, buttons, ModalDialogSize.FullHeight, ModalDialogStyle.AldeLinBlue);
        }

        /// <summary>
        /// Opens the serial setup without deinitializing the manager. If a serial reader is live in
        /// serial mode it is disabled while the dialog is open, and both buttons re-enable it
        /// through closeAction.
        /// </summary>
        private void OnConfigureSerialModeButtonClicked()
        {
            IBarcodeConfigurationView view = MNPlatform.Inst.ViewFactory.CreateBarcodeConfigurationView();
            BarcodeConfigurationController barcodeConfigurationController = null;
            barcodeConfigurationController = new BarcodeConfigurationController(view, true);

            // Evaluated once, before the dialog opens, so closeAction re-enables exactly the
            // reader that was disabled below.
            var isCurrentBarcodeModeSerial = (_BarcodeSettings.BarcodeScannerMode == BarcodeScannerMode.Serial && BarcodeManager.ReaderInstance is BarcodeReaderSerialBase);
            Func<bool> okFunc = () =>
            {
                if (barcodeConfigurationController.BarcodeConfigStep != BarcodeConfigStep.Finished)
                {
                    MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.SETTINGS_BARCODE_CONFIG_NOT_FINISHED, null, barcodeConfigurationController);
                    return false;
                }

                // Results are kept only in the in-dialog copy until OK on the settings dialog
                // saves them.
                _BarcodeSettings.SerialSettings = barcodeConfigurationController.SerialSettings;
                _BarcodeSettings.BarcodePrefixSerial = barcodeConfigurationController.BarcodePrefixSerial;
                _BarcodeSettings.BarcodePostfixSerial = barcodeConfigurationController.BarcodePostfixSerial;

                _BarcodeManagerReinitNeeded = true;
                return true;
            };
            Action closeAction = () =>
            {
                if (isCurrentBarcodeModeSerial)
                {
                    BarcodeManager.ReaderInstance.IsEnabled = true;
                }
            };
            var buttons = new List<ModalDialogButton>
                {
                    new ModalDialogButtonRound(ModalDialogButtonType.OK, closeAction, okFunc),
                    new ModalDialogButtonRound(ModalDialogButtonType.Cancel, closeAction)
                };

            // turning off current serial reader to prevent read to much
            if (isCurrentBarcodeModeSerial)
            {
                BarcodeManager.ReaderInstance.IsEnabled = false;
            }

            MNPlatform.Inst.ModalDialogHandler.ShowModalDialog(this, null, barcodeConfigurationController, buttons, ModalDialogSize.FullHeight, ModalDialogStyle.AldeLinBlue);
        }

        /// <summary>
        /// Drops the close and logout delegates after the base cleanup.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();
            _CloseAction = null;
            _LogoutAction = null;
        }
    }
}
