/*
 * Declares the settings screen. Init fills it with barcode, toast, sound, location, keyboard,
 * photo size, close-on-enter/escape, shortcut and connection values. The controller wires buttons
 * and change events through the Set...Clicked and Set...Changed methods. The current choices are
 * read back through the get-only properties.
 */
using System;
using System.Collections.Generic;
using AldeLin.Barcode;
using AldeLin.ViewModelController;

namespace AldeLin.Settings
{
	public interface ISettingsView : IProgressView
	{
		void Init(BarcodeSettingParam barcodingInfo, bool showToastMessages, bool playSoundOnModification, bool useYourLocation, bool disableVirtualKeyboard, int photoWidth, int photoHeight, bool closeWindowOnEnterEsc, bool shortcutsEnabled, ConnectionSettingParam connectionSettings);
		MNBarcodeSettings GetBarcodeSettings();

        bool ShowToastMessagesEnabled { get; }

        /// <summary>
        /// This pushes the mode and NFC state into the view; SetBarcodeModeChanged receives the
        /// same pair of types back when they change.
        /// </summary>
        void SetBarcodeScannerMode(BarcodeScannerMode barcodeScannerMode, bool nfcEnabled);

        void SetConfigureCharacterModeEnabled(bool isEnabled);

        void SetConfigureSerialModeEnabled(bool isEnabled);

        /// <summary>
        /// EnableFocusBehavior toggles whether one behaviour is offered, and SetFocusBehavior
        /// selects the current one.
        /// </summary>
        void EnableFocusBehavior(BarcodeFocusBehavior behavior, bool enabled);
        void SetFocusBehavior(BarcodeFocusBehavior behavior);

		void SetConfigureCharacterModeButtonClicked (Action configureCharacterModeButtonClicked);

		void SetConfigureSerialModeButtonClicked (Action configureSerialModeButtonClicked);

        void SetResetDialogPrefButtonClicked(Action<object> resetDialogPrefButtonClicked);

        void SetDeleteFlowFiltersButtonClicked(Action<object> deleteFlowFiltersButtonClicked);

		void SetExportAppDataButtonClicked (Action exportAppDataButtonClicked);

        void SetDeleteCacheableImagesButtonClicked(Action<object> clicked);

        void SetBarcodeModeChanged(Action<BarcodeScannerMode, bool> barcodeModeChanged);

		void SetConfigurePrinterButtonClicked (Action<object> configurePrinterButtonClicked);

		bool PlaySoundOnModificationEnabled { get; }

		bool DisableVirtualKeyboardEnabled { get; }

		bool UseYourLocationEnabled { get; }

		int PictureSizeHeight { get; }

		int PictureSizeWidth { get; }

		bool CloseWindowOnEnterEscEnabled { get; }

		void SetShortcutsChanged(Action<object> shortcutChanged);

		void SetAutoOnlineOfflineChanged(Action<bool> changed);

        /// <summary>
        /// The index is a position in connectionMonitoringIntervalTexts, so list and index must
        /// stay aligned; for example, index 1 picks the second text.
        /// ConnectionMonitoringIntervalIndex reads the chosen position back.
        /// </summary>
        void SetConnMonitoringListAndIndex(List<string> connectionMonitoringIntervalTexts, int index);

		bool ShortcutsEnabled { get; set; }

		bool BGSyncEnabled { get; }

		int BGSyncInterval { get; }

		int ChangeLogCleanUpInterval { get; }

		bool NfcEnabled { get; }

		int ConnectionMonitoringIntervalIndex { get; }

		bool IsConnectionModeAutoOnlineOfflineSet { get; }

	}

}
