// The console host's screens of settings, about, help and shortcuts (see Screens.cs).
using System;
using System.Collections.Generic;
using AldeLin.About;
using AldeLin.Information;
using AldeLin.Resources.Strings;
using AldeLin.Settings;
using AldeLin.Settings.PrinterSettings;
using AldeLin.Shortcut;

namespace ConsoleHost
{
    static partial class Screens
    {
        /// <summary>
        /// Builds a radio-style entry that shows "(*) label" when chosen and "( ) label" otherwise.
        /// Tapping it runs choose, which only sets that option's own flag to true; nothing here
        /// clears the other options of the group.
        /// </summary>
        static void Choice(Screen screen, string label, bool chosen, Action choose)
        {
            screen.Entry("(" + (chosen ? "*" : " ") + ") " + label, choose);
        }

        /// <summary>
        /// Rows are added in a fixed order, and several rows appear only when a view flag is true.
        /// The position of every later entry therefore depends on those flags, such as
        /// IsBGSyncClientType or IsHIDConfigurationEnabled.
        /// </summary>
        static void Show(SettingsViewModel view, Screen screen)
        {
            screen.Check(Strings.SETTINGS_PLAY_SOUND_ON_MODIFICATION, view.PlaySoundOnModificationEnabled, v => view.PlaySoundOnModificationEnabled = v);
            screen.Check(Strings.SETTINGS_USE_LOCATION, view.UseYourLocationEnabled, v => view.UseYourLocationEnabled = v);
            screen.Check(Strings.SETTINGS_CLOSE_WINDOW_ON_ENTER_ESC, view.CloseWindowOnEnterEscEnabled, v => view.CloseWindowOnEnterEscEnabled = v);
            // The flag is set before ShortcutSettingsCommand runs, so the command sees the new
            // value.
            screen.Check(Strings.SETTINGS_ENABLE_SHORTCUT, view.ShortcutsEnabled, v =>
            {
                view.ShortcutsEnabled = v;
                view.ShortcutSettingsCommand.Execute(null);
            });
            if (view.IsBGSyncClientType)
                screen.Check(Strings.BACKGROUND_SYNC_ENABLED, view.BGSyncEnabled, v => view.BGSyncEnabled = v);
            if (view.IsBGSyncIntervalEnabled)
                screen.Ask(Strings.BACKGROUND_SYNC_INTERVAL, view.BGSyncInterval.ToString(), v => view.BGSyncInterval = int.Parse(v));
            screen.Ask(Strings.CHANGELOG_CLEANUP_INTERVAL, view.ChangeLogCleanUpInterval.ToString(), v => view.ChangeLogCleanUpInterval = int.Parse(v));
            if (view.IsConnectionModeAutoOnlineOfflineEnabled)
                screen.Check(Strings.CONNECTION_MODE_AUTO_ONLINE_OFFLINE, view.IsConnectionModeAutoOnlineOfflineSet, v =>
                {
                    view.IsConnectionModeAutoOnlineOfflineSet = v;
                    view.AutoOnlineOfflineCommand.Execute(null);
                });
            // No value is typed here: each tap moves to the next interval text and wraps at the
            // end. With three texts and index 2, (2 + 1) % 3 gives 0.
            if (view.ConnectionMonitoringIntervalSettingEnabled)
                screen.Entry(Strings.CONN_MONITORING_INTERVAL + ": " + view.ConnectionMonitoringIntervalTexts[view.ConnectionMonitoringIntervalIndex],
                    () => view.ConnectionMonitoringIntervalIndex = (view.ConnectionMonitoringIntervalIndex + 1) % view.ConnectionMonitoringIntervalTexts.Count);
            // Barcode scanner mode is shown as a heading line followed by three choices, each
            // bound to its own flag.
            screen.Line(Strings.SETTINGS_BARCODE_SCANNER_MODE);
            Choice(screen, Strings.SETTINGS_BARCODE_SCANNER_MODE_OFF, view.IsBarcodingTurnedOff, () => view.IsBarcodingTurnedOff = true);
            Choice(screen, Strings.SETTINGS_CAMERA_TEXT, view.IsCameraBarcodingSet, () => view.IsCameraBarcodingSet = true);
            Choice(screen, Strings.SETTINGS_BARCODE_SCANNER_MODE_CHARACTER_MODE, view.IsHIDBarcodingSet, () => view.IsHIDBarcodingSet = true);
            if (view.IsHIDConfigurationEnabled)
                screen.Entry(Strings.SETTINGS_BARCODE_CONFIGURE, () => view.ConfigureCharacterModeButtonCommand.Execute(null));
            // The focus-behaviour group, with its heading and three choices, appears only when
            // BarcodeFocusBehaviorOffEnabled is true.
            if (view.BarcodeFocusBehaviorOffEnabled)
            {
                screen.Line(Strings.SETTINGS_BARCODE_BEHAVIOR_MODE);
                Choice(screen, Strings.SETTINGS_BARCODE_SCANNER_MODE_OFF, view.BarcodeFocusBehaviorOff, () => view.BarcodeFocusBehaviorOff = true);
                Choice(screen, Strings.SETTINGS_AUTO_NEXT_BARCODE_FIELD, view.BarcodeFocusBehaviorNextFieldAfterScan, () => view.BarcodeFocusBehaviorNextFieldAfterScan = true);
                Choice(screen, Strings.SETTINGS_BARCODE_BEHAVIOR_MODE_SMART_SCANNING, view.BarcodeFocusBehaviorSmartScanning, () => view.BarcodeFocusBehaviorSmartScanning = true);
            }
            screen.Entry(Strings.PRINT_PRINTER_CONFIGURATION, () => view.PrinterConfigurationCommand.Execute(null));
            screen.Entry(Strings.QUESTION_DIALOG_RESET, () => view.ResetDialogPreferencesCommand.Execute(null));
            screen.Entry(Strings.DELETE_CACHEABLE_IMAGES, () => view.DeleteCacheableImagesCommand.Execute(null));
            screen.Entry(Strings.DELETE_FLOW_FILTERS, () => view.DeleteFlowFiltersCommand.Execute(null));
            screen.Entry(Strings.EXPORT_APP_DATA, () => view.ExportAppDataCommand.Execute(null));
        }

        /// <summary>
        /// Each printer gets two entries: one selects it and one deletes it, and both hand the
        /// printer object to the command.
        /// </summary>
        static void Show(PrinterListViewModel view, Screen screen)
        {
            foreach (var printer in view.Printers)
            {
                // The label shows "ip:port" when IpAddress is set and falls back to FriendlyName
                // otherwise.
                screen.Entry(printer.Name + " | " + (printer.IpAddress != null ? printer.IpAddress + ":" + printer.PortNumber : printer.FriendlyName), () => view.PrinterSelectedCommand.Execute(printer));
                screen.Entry("  " + Strings.MENU_BLOB_DELETE + " " + printer.Name, () => view.PrinterDeletedCommand.Execute(printer));
            }
            // The empty notice follows EmptyListTextVisible, not the count of Printers.
            if (view.EmptyListTextVisible)
                screen.Line("(" + Strings.PRINT_NO_SAVED_PRINTER + ")");
        }

        static void Show(PrinterSettingsViewModel view, Screen screen)
        {
            screen.Ask(Strings.PRINT_NAME, view.PrinterName, v => view.PrinterName = v);
            // Each connection type becomes one choice, and the choice whose index equals
            // ConnectionTypeSelectedIndex is marked.
            for (int i = 0; i < view.ConnectionTypeTexts.Count; i++)
            {
                // The lambda captures the copy index, not the loop variable i. Capturing i would
                // give every entry the value left after the loop ends, which equals Count.
                int index = i;
                Choice(screen, view.ConnectionTypeTexts[i], view.ConnectionTypeSelectedIndex == i, () => view.ConnectionTypeSelectedIndex = index);
            }
            if (view.NetworkVisible)
            {
                screen.Ask(Strings.PRINT_IP, view.Ip, v => view.Ip = v);
                screen.Ask(Strings.PRINT_PORT, view.Port.ToString(), v => view.Port = int.Parse(v));
                // The network branch returns early, so the Bluetooth device list and the search
                // entry are shown only when NetworkVisible is false.
                return;
            }
            // A null DiscoveredPrinters is treated as an empty list. A device is marked when it
            // equals SelectedPrinter.
            foreach (var device in view.DiscoveredPrinters ?? new List<AldeLin.Printer.BluetoothDevice>())
                Choice(screen, device.FriendlyName + " " + device.Address, view.SelectedPrinter == device, () => view.SelectedPrinter = device);
            screen.Entry(Strings.PRINT_SEARCH, () => view.OnBluetoothDiscoverClicked.Execute(null));
        }

        /// <summary>
        /// A keyboard-wedge scanner types a barcode between its prefix (STX) and postfix (Enter): the word scan, then the
        /// barcode (in double quotes where it begins or ends with a space).
        /// </summary>
        static void Show(BarcodeConfigurationViewModel view, Screen screen)
        {
            screen.Lines(view.LabelText);
            // When the text box is read-only, the scanned barcode is shown as a plain line;
            // otherwise it is an entry that asks for a new value.
            if (view.IsBarcodeTextboxReadonly)
                screen.Line(Strings.SETTINGS_BARCODE_CONFIG_SCANNED_BARCODE + " " + view.BarcodeText);
            else
                screen.Ask(Strings.SETTINGS_BARCODE_CONFIG_SCANNED_BARCODE, view.BarcodeText, v => view.BarcodeText = v);
            screen.Entry("<" + view.ButtonText + ">", () => view.BarcodeScannedContinueCommand.Execute(null));
            // Typing the word "scan" prompts for a barcode and hands the text, together with the
            // view, to Devices.Scan.
            screen.Words["scan"] = () => Program.Ask("Barcode", text => Devices.Scan(view, text));
        }

        static void Show(AboutViewModel view, Screen screen)
        {
            // The version, schema version and device id are shown as plain lines; only the licence
            // entry can be tapped.
            screen.Line(Strings.ABOUT_APP_VERSION + " " + view.Version);
            screen.Line(Strings.ABOUT_SCHEMA_VERSION + " " + view.SchemaVersion);
            screen.Line(Strings.DEVICE_ID + " " + view.DeviceId);
            screen.Entry(Strings.ABOUT_LICENCE_BUTTON, () => view.OpenSourceLicenceCommand.Execute(null));
        }

        static void Show(OpenSourceLicenseViewModel view, Screen screen)
        {
            screen.Lines(view.Licences);
        }

        static void Show(AboutThisPageViewModel view, Screen screen)
        {
            screen.Line(Strings.ABOUT_OBJECT_ID + " " + view.PageID);
            screen.Line(Strings.ABOUT_SERVICENAME + " " + view.ServiceName);
            screen.Line(Strings.ABOUT_WEBSERVICE_URL + " " + view.WebServiceURL);
            screen.Line(Strings.LOGIN_USERNAME + " " + view.UserName);
            // The domain line is shown only when DomainIsVisible is true.
            if (view.DomainIsVisible)
                screen.Line(Strings.LOGIN_DOMAIN + " " + view.Domain);
        }

        static void Show(InformationViewModel view, Screen screen)
        {
            screen.Line(Strings.ATTENTION_PRE);
            screen.Line(Strings.ATTENTION_QUESTION);
            screen.Line(Strings.ATTENTION_MEDIUM);
            // Only the "do not show again" box can be tapped; the three lines above are fixed
            // texts.
            screen.Check(Strings.ATTENTION_DO_NOT_SHOW_AGAIN, view.IsChecked, v => view.IsChecked = v);
        }

        static void Show(HelpView view, Screen screen)
        {
            foreach (var text in view.Texts)
                screen.Line(text);
        }

        static void Show(ButtonPressView view, Screen screen)
        {
            screen.Line(Strings.MENU_SHORTCUT + ": " + view.ShortcutName);
        }

        /// <summary>Each shortcut with its key code; an entry assigns a key (the next dialog) or removes the key it has.</summary>
        static void Show(ShortcutView view, Screen screen)
        {
            // Global shortcuts come first under a fixed title, then local ones under
            // view.LocalTitle. A group's heading is printed only when the group has items.
            foreach (var group in new[] { Tuple.Create(Strings.SHORTCUT_TITLE_GLOBAL, view.Globals), Tuple.Create(view.LocalTitle, view.Locals) })
            {
                if (group.Item2.Count > 0)
                    screen.Line(group.Item1);
                foreach (var item in group.Item2)
                    if (item.IsEditable)
                        screen.Entry(item.VisibleValue + ": " + item.ShortcutKey, () => view.Clicked(item));
                    else
                        screen.Line(item.VisibleValue + ": " + item.ShortcutKey);
            }
        }
    }
}
