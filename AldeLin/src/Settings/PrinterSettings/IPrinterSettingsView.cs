/*
 * Declares the printer settings editor: it shows a PrinterSetting, returns the current one, wires
 * a Bluetooth discovery click, and holds the list of discovered devices.
 */
using System.Collections.Generic;
using AldeLin.Printer;

namespace AldeLin.Settings.PrinterSettings
{
    public interface IPrinterSettingsView : IProgressView, IViewBase
    {
        void Init();

        void BluetoothDiscoverButtonClicked(System.Action bluetoothDiscoverClicked);
        PrinterSetting GetCurrentSetting();

        List<BluetoothDevice> DiscoveredPrinters { get; set; }

        void SetConfiguration(PrinterSetting printerConfig);
    }
}
