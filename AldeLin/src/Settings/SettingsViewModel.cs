/*
 * Holds the settings screen's state for data binding and routes its buttons to callbacks that a
 * controller registers through the Set...Clicked and Set...Changed methods. Init copies flags, the
 * connection settings object and the barcode settings into fields, and several read-only
 * properties then read directly from the stored connection object. Scanner mode and focus behavior
 * are each kept in a single enum field that is exposed as a group of boolean radio-style
 * properties. The scanner-mode and NFC setters push the current mode and NFC pair to the
 * barcode-mode callback. GetBarcodeSettings packs the current selections into a new settings
 * object.
 */
using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using AldeLin.Resources.Strings;
using AldeLin.ViewModelController;
using AldeLin.Barcode;
using AldeLin.Printer;


namespace AldeLin.Settings
{
    public class SettingsViewModel : ProgressViewModelBase, ISettingsView
    {
        /// <summary>
        /// Button callbacks supplied by the controller; every command handler checks its callback
        /// for null, so a button whose callback was never set does nothing.
        /// </summary>
        private Action<object> _ResetDialogClicked;
        private Action<object> _DeleteCacheableImagesClicked;
        private Action<object> _DeleteFlowFiltersClicked;
        private Action<object> _PrinterConfigurationClicked;
        private Action<object> _ShortCutsClicked;
        /// <summary>
        /// Unlike the button callbacks, this is called without a null check by NfcEnabled and the
        /// three scanner-mode setters, so SetBarcodeModeChanged must run before any of them.
        /// </summary>
        private Action<BarcodeScannerMode, bool> _BarcodeModeChanged;
        private Action _ConfigureCharacterModeButtonClicked;
        private Action _ExportAppDataClicked;
        private Action<Boolean> _AutoOnlineOfflineClicked;

        public BarcodeSettingParam BarcodingInfo { get; private set; }
        /// <summary>
        /// Stored by Init and read by IsBGSyncClientType, IsBGSyncIntervalEnabled,
        /// ConnectionMonitoringIntervalSettingEnabled and IsConnectionModeAutoOnlineOfflineEnabled,
        /// so those properties need Init to have run first.
        /// </summary>
        private ConnectionSettingParam _ConnectionSettingParam;

        private bool _BGSyncEnabled;
        private int _BGSyncInterval;
        private int _ChangeLogCleanUpInterval;
        public bool IsBGSyncClientType { get { return _ConnectionSettingParam.BackgroundSyncEnabled; } }
        /// <summary>
        /// Interval editing needs both the user's on switch and the connection setting's
        /// permission: with BGSyncEnabled true but BackgroundSyncIntervalEnabled false, the result
        /// is false.
        /// </summary>
        public bool IsBGSyncIntervalEnabled { get { return BGSyncEnabled && _ConnectionSettingParam.BackgroundSyncIntervalEnabled; } }
        public bool BGSyncEnabled
        {
            get { return _BGSyncEnabled; }
            set
            {
                _BGSyncEnabled = value;
                RaisePropertyChanged("BGSyncEnabled");
                // IsBGSyncIntervalEnabled depends on this value, so bindings are also told to
                // re-read it.
                RaisePropertyChanged("IsBGSyncIntervalEnabled");
            }
        }

        public int BGSyncInterval
        {
            get { return _BGSyncInterval; }
            set
            {
                _BGSyncInterval = value;
                RaisePropertyChanged("BGSyncInterval");
            }
        }
        public int ChangeLogCleanUpInterval
        {
            get { return _ChangeLogCleanUpInterval; }
            set
            {
                _ChangeLogCleanUpInterval = value;
                RaisePropertyChanged("ChangeLogCleanUpInterval");
            }
        }

        private bool _NfcEnabled;
        public bool NfcEnabled
        {
            get { return _NfcEnabled; }
            set
            {
                _NfcEnabled = value;
                // The callback receives the stored scanner mode together with the new NFC flag, so
                // changing NFC leaves the mode as it is.
                _BarcodeModeChanged(_BarcodeScannerMode, _NfcEnabled);
                RaisePropertyChanged("NfcEnabled");
            }
        }

        private BarcodeFocusBehavior _BarcodeFocusBehavior;
        /// <summary>
        /// The three focus-behavior booleans act as radio buttons over _BarcodeFocusBehavior.
        /// Assigning false is ignored, so the selection changes only when another option is set to
        /// true.
        /// </summary>
        public bool BarcodeFocusBehaviorOff
        {
            get { return (_BarcodeFocusBehavior == BarcodeFocusBehavior.Off); }
            set
            {
                // After the enum changes, the other two options are re-announced so their bound
                // controls show as unselected.
                if (value)
                {
                    // Set Done
                    _BarcodeFocusBehavior = BarcodeFocusBehavior.Off;
                    // Unselect others
                    RaisePropertyChanged("BarcodeFocusBehaviorNextFieldAfterScan");
                    RaisePropertyChanged("BarcodeFocusBehaviorSmartScanning");
                }
            }
        }

        public bool BarcodeFocusBehaviorNextFieldAfterScan
        {
            get { return (_BarcodeFocusBehavior == BarcodeFocusBehavior.NextFieldAfterScan); }
            set
            {
                if (value)
                {
                    // Set Done
                    _BarcodeFocusBehavior = BarcodeFocusBehavior.NextFieldAfterScan;
                    // Unselect others
                    RaisePropertyChanged("BarcodeFocusBehaviorOff");
                    RaisePropertyChanged("BarcodeFocusBehaviorSmartScanning");
                }
            }
        }

        public bool BarcodeFocusBehaviorSmartScanning
        {
            get { return (_BarcodeFocusBehavior == BarcodeFocusBehavior.SmartScanning); }
            set
            {
                if (value)
                {
                    // Set Done
                    _BarcodeFocusBehavior = BarcodeFocusBehavior.SmartScanning;
                    // Unselect others
                    RaisePropertyChanged("BarcodeFocusBehaviorOff");
                    RaisePropertyChanged("BarcodeFocusBehaviorNextFieldAfterScan");
                }
            }
        }

        /// <summary>
        /// Availability flags for each focus option, set through EnableFocusBehavior; they control
        /// whether an option can be picked, not which option is selected.
        /// </summary>
        private bool _BarcodeFocusBehaviorOffEnabled;
        public bool BarcodeFocusBehaviorOffEnabled
        {
            get { return _BarcodeFocusBehaviorOffEnabled; }
            set
            {
                _BarcodeFocusBehaviorOffEnabled = value;
                RaisePropertyChanged("BarcodeFocusBehaviorOffEnabled");
            }
        }

        private bool _BarcodeFocusBehaviorNextFieldAfterScanEnabled;
        public bool BarcodeFocusBehaviorNextFieldAfterScanEnabled
        {
            get { return _BarcodeFocusBehaviorNextFieldAfterScanEnabled; }
            set
            {
                _BarcodeFocusBehaviorNextFieldAfterScanEnabled = value;
                RaisePropertyChanged("BarcodeFocusBehaviorNextFieldAfterScanEnabled");
            }
        }

        private bool _BarcodeFocusBehaviorSmartScanningEnabled;
        public bool BarcodeFocusBehaviorSmartScanningEnabled
        {
            get { return _BarcodeFocusBehaviorSmartScanningEnabled; }
            set
            {
                _BarcodeFocusBehaviorSmartScanningEnabled = value;
                RaisePropertyChanged("BarcodeFocusBehaviorSmartScanningEnabled");
            }
        }

        private BarcodeScannerMode _BarcodeScannerMode;
        /// <summary>
        /// True for any mode other than Camera and CharacterMode, so every other mode value reads
        /// as turned off; setting it to true stores Off.
        /// </summary>
        public bool IsBarcodingTurnedOff
        {
            get { return (_BarcodeScannerMode != BarcodeScannerMode.Camera && _BarcodeScannerMode != BarcodeScannerMode.CharacterMode); }
            set
            {
                if (value)
                {
                    // Set Done.
                    _BarcodeScannerMode = BarcodeScannerMode.Off;

                    // The new mode is reported with the current NFC flag before the sibling
                    // options are refreshed.
                    _BarcodeModeChanged(_BarcodeScannerMode, _NfcEnabled);

                    // Unselect others.
                    RaisePropertyChanged("IsHIDBarcodingSet");
                    RaisePropertyChanged("IsCameraBarcodingSet");
                }
            }
        }
        public bool IsCameraBarcodingSet
        {
            get { return (_BarcodeScannerMode == BarcodeScannerMode.Camera); }
            set
            {
                if (value)
                {
                    // Set Done.
                    _BarcodeScannerMode = BarcodeScannerMode.Camera;

                    _BarcodeModeChanged(_BarcodeScannerMode, _NfcEnabled);

                    // Unselect others.
                    RaisePropertyChanged("IsBarcodingTurnedOff");
                    RaisePropertyChanged("IsHIDBarcodingSet");
                }
            }
        }
        /// <summary>
        /// The HID option maps to BarcodeScannerMode.CharacterMode.
        /// </summary>
        public bool IsHIDBarcodingSet
        {
            get { return (_BarcodeScannerMode == BarcodeScannerMode.CharacterMode); }
            set
            {
                if (value)
                {
                    // Set Done.
                    _BarcodeScannerMode = BarcodeScannerMode.CharacterMode;

                    _BarcodeModeChanged(_BarcodeScannerMode, _NfcEnabled);

                    // Unselect others.
                    RaisePropertyChanged("IsBarcodingTurnedOff");
                    RaisePropertyChanged("IsCameraBarcodingSet");
                    // Unlike the other two mode setters, this one also re-announces its own name.
                    RaisePropertyChanged("IsHIDBarcodingSet");
                }
            }
        }

        private bool _IsHIDConfigurationEnabled;
        public bool IsHIDConfigurationEnabled
        {
            get { return _IsHIDConfigurationEnabled; }
            set
            {
                // Returns early when the value is unchanged, so no extra change notice is raised.
                if(_IsHIDConfigurationEnabled == value)
                {
                    return;
                }

                _IsHIDConfigurationEnabled = value;
                RaisePropertyChanged("IsHIDConfigurationEnabled");
            }
        }

        private bool _PlaySoundOnModificationEnabled;
        private bool _CloseWindowOnEnterEscEnabled;
        private bool _UseYourLocationEnabled;
        private bool _ShortcutsEnabled;
        public bool ShowToastMessagesEnabled { get { return false; } }
        public bool DisableVirtualKeyboardEnabled { get { return false; } }

        /// <summary>
        /// All commands are created here; each forwards to a handler that calls its callback only
        /// after the matching setter has supplied one.
        /// </summary>
        public SettingsViewModel()
        {
            ResetDialogPreferencesCommand = new RelayCommand(OnResetDialogPreferencesCommand);
            DeleteCacheableImagesCommand = new RelayCommand(OnDeleteCacheableImagesCommand);
            DeleteFlowFiltersCommand = new RelayCommand(OnDeleteFlowFiltersCommand);
            ConfigureCharacterModeButtonCommand = new RelayCommand(OnConfigureCharacterModeButtonCommand);
            ShortcutSettingsCommand = new RelayCommand(OnShortcutSettingsCommand);
            PrinterConfigurationCommand = new RelayCommand(OnPrinterConfigurationCommand);
            ExportAppDataCommand = new RelayCommand(OnExportAppDataCommand);
            AutoOnlineOfflineCommand = new RelayCommand(OnAutoOnlineOfflineCommand);

        }

        /// <summary>
        /// Must run before the read-only connection properties are read. Barcode state and the auto
        /// online/offline flag are written directly to fields, so no change notice and no
        /// barcode-mode callback fires for them here.
        /// </summary>
        public void Init(BarcodeSettingParam barcodingInfo, Boolean showToastMessages, Boolean playSoundOnModification, 
            Boolean useYourLocation, Boolean disableVirtualKeyboard, int photoWidth, int photoHeight
            , bool closeWindowOnEnterEscEnabled, bool shortcutEnabled, ConnectionSettingParam connectionSettings)
        {
            PlaySoundOnModificationEnabled = playSoundOnModification;
            UseYourLocationEnabled = useYourLocation;
            CloseWindowOnEnterEscEnabled = closeWindowOnEnterEscEnabled;
            _ConnectionSettingParam = connectionSettings;
            // These go through the properties, so bindings are notified. BGSyncEnabled also
            // re-announces IsBGSyncIntervalEnabled, which reads the connection object stored on
            // the line above, so that assignment has to come first.
            BGSyncEnabled = connectionSettings.BackgroundSyncOn;
            BGSyncInterval = connectionSettings.BackgroundSyncInterval;
            ChangeLogCleanUpInterval = connectionSettings.ChangeLogCleanUpInterval;
            ShortcutsEnabled = shortcutEnabled;

            BarcodingInfo = barcodingInfo;
            _NfcEnabled = BarcodingInfo.Settings.IsNfcEnabled;
            _BarcodeScannerMode = BarcodingInfo.Settings.BarcodeScannerMode;
            _BarcodeFocusBehavior = BarcodingInfo.Settings.FocusBehavior;
                        
            _IsConnectionModeAutoOnlineOfflineSet = connectionSettings.AutoOnlineOfflineOn;
        }

        /// <summary>
        /// The list is assigned before the index, so the list the index points into is already in
        /// place when the index notice is raised.
        /// </summary>
        public void SetConnMonitoringListAndIndex(List<String> connectionMonitoringIntervalTexts, int index)
        {
            ConnectionMonitoringIntervalTexts = connectionMonitoringIntervalTexts;
            ConnectionMonitoringIntervalIndex = index;
        }

        public RelayCommand ResetDialogPreferencesCommand { get; set; }
        /// <summary>
        /// Passes the view model as the callback's object argument, as the other
        /// Action&lt;object&gt; button handlers also do.
        /// </summary>
        private void OnResetDialogPreferencesCommand()
        {
            if (_ResetDialogClicked != null)
            {
                _ResetDialogClicked(this);
            }
        }
        public void SetResetDialogPrefButtonClicked(Action<object> del)
        {
            _ResetDialogClicked = del;
        }

        public RelayCommand DeleteCacheableImagesCommand { get; set; }
        private void OnDeleteCacheableImagesCommand()
        {
            if (_DeleteCacheableImagesClicked != null)
            {
                _DeleteCacheableImagesClicked(this);
            }
        }
        public void SetDeleteCacheableImagesButtonClicked(Action<object> del)
        {
            _DeleteCacheableImagesClicked = del;
        }

        public RelayCommand DeleteFlowFiltersCommand { get; set; }

        private void OnDeleteFlowFiltersCommand()
        {
            if (_DeleteFlowFiltersClicked != null)
            {
                _DeleteFlowFiltersClicked(this);
            }
        }
        public void SetDeleteFlowFiltersButtonClicked(Action<object> del)
        {
            _DeleteFlowFiltersClicked = del;
        }

        public RelayCommand ExportAppDataCommand { get; set; }
        /// <summary>
        /// The export callback takes no argument, unlike the object-taking button handlers.
        /// </summary>
        private void OnExportAppDataCommand()
        {
            if (_ExportAppDataClicked != null)
            {
                _ExportAppDataClicked();
            }
        }
        public void SetExportAppDataButtonClicked(Action exp)
        {
            _ExportAppDataClicked = exp;
        }


        public RelayCommand PrinterConfigurationCommand { get; set; }
        private void OnPrinterConfigurationCommand()
        {
            if (_PrinterConfigurationClicked != null)
            {
                _PrinterConfigurationClicked(this);
            }
        }
        /// <summary>
        /// Stores the callback run by PrinterConfigurationCommand, which receives this view model.
        /// </summary>
        public void SetConfigurePrinterButtonClicked(Action<object> zpl)
        {
            _PrinterConfigurationClicked = zpl;    
        }
        /// <summary>
        /// Builds a new object from the current selections; later changes to the view model do not
        /// alter the returned object.
        /// </summary>
        public MNBarcodeSettings GetBarcodeSettings()
        {
            return new MNBarcodeSettings
            {
                FocusBehavior = _BarcodeFocusBehavior,
                BarcodeScannerMode = _BarcodeScannerMode,
                IsNfcEnabled = _NfcEnabled
            };
        }

        public bool PlaySoundOnModificationEnabled
        {
            get { return _PlaySoundOnModificationEnabled; }
            set
            {
                _PlaySoundOnModificationEnabled = value;
                RaisePropertyChanged("PlaySoundOnModificationEnabled");
            }
        }

        public bool CloseWindowOnEnterEscEnabled
        {
            get { return _CloseWindowOnEnterEscEnabled; }
            set
            {
                _CloseWindowOnEnterEscEnabled = value;
                RaisePropertyChanged("CloseWindowOnEnterEscEnabled");
            }
        }

        public bool UseYourLocationEnabled
        {
            get { return _UseYourLocationEnabled; }
            set
            {
                _UseYourLocationEnabled = value;
                RaisePropertyChanged("UseYourLocationEnabled");
            }
        }

        public void SetBarcodeScannerMode(BarcodeScannerMode barcodeScannerMode, bool nfcEnabled)
        {
            // Only the NFC flag is applied here. Because it goes through NfcEnabled, the
            // barcode-mode callback fires with the scanner mode that is already stored.
            NfcEnabled = nfcEnabled;
        }

        public void SetBarcodeModeChanged(Action<BarcodeScannerMode, bool> barcodeModeChanged)
        {
            _BarcodeModeChanged = barcodeModeChanged;
        }

        public void SetConfigureCharacterModeEnabled(Boolean isEnabled)
        {
            // Goes through the property, so an unchanged value raises no notice.
            IsHIDConfigurationEnabled = isEnabled;
        }

        public void SetNextBarcodeFieldSelectButtonClicked(Action nextBarcodeFieldSelectButtonClicked)
        {
        }

        public void SetStartScanSelectButtonClicked(Action startScanSelectButtonClicked)
        {
        }

        public RelayCommand ConfigureCharacterModeButtonCommand { get; set; }

        private void OnConfigureCharacterModeButtonCommand()
        {
            if (_ConfigureCharacterModeButtonClicked != null)
            {
                _ConfigureCharacterModeButtonClicked();
            }
        }

        public void SetConfigureCharacterModeButtonClicked(Action configureCharacterModeButtonClicked)
        {
            _ConfigureCharacterModeButtonClicked = configureCharacterModeButtonClicked;
        }

        public void SetConfigureSerialModeButtonClicked(Action configureSerialModeButtonClicked)
        {
        }

        public void SetConfigureSerialModeEnabled(Boolean isEnabled)
        {
        }

        public RelayCommand ShortcutSettingsCommand { get; set; }

        private void OnShortcutSettingsCommand()
        {
            if (_ShortCutsClicked != null)
            {
                _ShortCutsClicked(this);
            }
        }

        /// <summary>
        /// Stores the callback run by ShortcutSettingsCommand, which receives this view model.
        /// </summary>
        public void SetShortcutsChanged(Action<object> enable)
        {
            _ShortCutsClicked = enable;
        }

        public bool ShortcutsEnabled
        {
            get { return _ShortcutsEnabled; }
            set
            {
                _ShortcutsEnabled = value;
                RaisePropertyChanged("ShortcutsEnabled");
            }
        }

        public RelayCommand AutoOnlineOfflineCommand { get; set; }
        /// <summary>
        /// Reports the flag's current value, as last set through the property or by Init; the
        /// command does not change the flag itself.
        /// </summary>
        private void OnAutoOnlineOfflineCommand()
        {
            if (_AutoOnlineOfflineClicked != null)
            {
                _AutoOnlineOfflineClicked(_IsConnectionModeAutoOnlineOfflineSet);
            }
        }

        public void SetAutoOnlineOfflineChanged(Action<Boolean> changed)
        {
            _AutoOnlineOfflineClicked = changed;
        }

        public void SetDeleteStartScanButtonClicked(Action deleteM3BarcodeButtonClicked)
        {
        }

        public void SetDeleteNextBarcodeButtonClicked(Action deleteNextBarcodeButtonClicked)
        {
        }

        public void SetNextBarcodeFieldKeyText(String keyText)
        {
        }

        public void SetStartBarcodeKeyText(String keyText)
        {
        }

        public int PictureSizeHeight { get { return 0; } }
        public int PictureSizeWidth { get { return 0; } }

        /// <summary>
        /// Marks one focus option as available or unavailable; a value outside the three handled
        /// cases changes nothing.
        /// </summary>
        public void EnableFocusBehavior(BarcodeFocusBehavior behavior, Boolean enabled)
        {
            switch (behavior)
            {
                case BarcodeFocusBehavior.Off:
                    BarcodeFocusBehaviorOffEnabled = enabled;
                    break;
                case BarcodeFocusBehavior.NextFieldAfterScan:
                    BarcodeFocusBehaviorNextFieldAfterScanEnabled = enabled;
                    break;
                case BarcodeFocusBehavior.SmartScanning:
                    BarcodeFocusBehaviorSmartScanningEnabled = enabled;
                    break;
            }
        }

        /// <summary>
        /// Selects without the true/false guard of the boolean setters. It then raises notices for
        /// all three options, so every bound option refreshes. A value outside the three handled
        /// cases leaves the selection unchanged but still raises the notices.
        /// </summary>
        public void SetFocusBehavior(BarcodeFocusBehavior behavior)
        {
            switch (behavior)
            {
                case BarcodeFocusBehavior.Off:
                    _BarcodeFocusBehavior = BarcodeFocusBehavior.Off;
                    break;
                case BarcodeFocusBehavior.NextFieldAfterScan:
                    _BarcodeFocusBehavior = BarcodeFocusBehavior.NextFieldAfterScan;
                    break;
                case BarcodeFocusBehavior.SmartScanning:
                    _BarcodeFocusBehavior = BarcodeFocusBehavior.SmartScanning;
                    break;
            }
            RaisePropertyChanged("BarcodeFocusBehaviorOff");
            RaisePropertyChanged("BarcodeFocusBehaviorNextFieldAfterScan");
            RaisePropertyChanged("BarcodeFocusBehaviorSmartScanning");
        }


        /// <summary>
        /// Read from the stored connection object, so this is valid only after Init.
        /// </summary>
        public bool ConnectionMonitoringIntervalSettingEnabled { get { return _ConnectionSettingParam.ConnectionStateEnabled; } }
        private IList<string> _ConnectionMonitoringIntervalTexts;
        public IList<string> ConnectionMonitoringIntervalTexts
        {
            get
            {
                return _ConnectionMonitoringIntervalTexts;
            }
            set
            {
                _ConnectionMonitoringIntervalTexts = value;
                RaisePropertyChanged("ConnectionMonitoringIntervalTexts");
                // A second binding name for the picker items is also raised, so controls bound
                // under either name refresh.
                RaisePropertyChanged("ConnectionMonitoringIntervalListPickerItems");
            }
        }
        private int _ConnectionMonitoringIntervalIndex;

        public int ConnectionMonitoringIntervalIndex
        {
            get { return _ConnectionMonitoringIntervalIndex; }
            set
            {
                _ConnectionMonitoringIntervalIndex = value;
                RaisePropertyChanged("ConnectionMonitoringIntervalIndex");
            }
        }

        /// <summary>
        /// Read from the stored connection object; the on/off state itself is kept separately in
        /// _IsConnectionModeAutoOnlineOfflineSet.
        /// </summary>
        public bool IsConnectionModeAutoOnlineOfflineEnabled { get { return _ConnectionSettingParam.AutoOnlineOfflineEnabled; } }

        private bool _IsConnectionModeAutoOnlineOfflineSet;
        public bool IsConnectionModeAutoOnlineOfflineSet
        {
            get { return _IsConnectionModeAutoOnlineOfflineSet; }
            set
            {
                _IsConnectionModeAutoOnlineOfflineSet = value;
                RaisePropertyChanged("IsConnectionModeAutoOnlineOfflineSet");
            }
        }

        public void SetConfigureZplButtonClicked(Action<object> configureZplButtonClicked)
        {
        }

        /// <summary>
        /// Base cleanup runs first. Commands and controller callbacks are then cleared, so later
        /// view events no longer reach the controller.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();

            ResetDialogPreferencesCommand = null;
            DeleteCacheableImagesCommand = null;
            DeleteFlowFiltersCommand = null;
            ConfigureCharacterModeButtonCommand = null;
            ShortcutSettingsCommand = null;
            PrinterConfigurationCommand = null;
            ExportAppDataCommand = null;
            AutoOnlineOfflineCommand = null;

            _ResetDialogClicked = null;
            _DeleteCacheableImagesClicked = null;
            _DeleteFlowFiltersClicked = null;
            _ShortCutsClicked = null;
            _PrinterConfigurationClicked = null;
            _ExportAppDataClicked = null;
            _AutoOnlineOfflineClicked = null;
            _BarcodeModeChanged = null;
        }

        
    }
}
