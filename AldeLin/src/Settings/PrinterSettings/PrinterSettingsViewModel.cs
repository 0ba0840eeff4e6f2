/*
 * Holds the state of a printer-settings form and turns it into a PrinterSetting and back.
 * SetConfiguration fills the form from a stored setting. The view edits the bound properties, and
 * GetCurrentSetting reads them into a new setting, choosing TCP or Bluetooth from the selected
 * connection index. Discovery is not done here: the view registers a callback with
 * BluetoothDiscoverButtonClicked, the discover command runs it, and the caller then supplies
 * DiscoveredPrinters. Index 0 of ConnectionTypeTexts is Bluetooth and index 1 is network, matching
 * the checks in GetCurrentSetting and ConnectionTypeSelectedIndex.
 */
using System;
using System.Collections.Generic;
using AldeLin.Printer;
using AldeLin.Resources.Strings;
using AldeLin.ViewModelController;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace AldeLin.Settings.PrinterSettings
{
    public class PrinterSettingsViewModel : ProgressViewModelBase, IPrinterSettingsView
    {
        /// <summary>
        /// Callback run by OnBluetoothDiscoverClicked; it stays null until
        /// BluetoothDiscoverButtonClicked is called, so that call must come before the command can
        /// run.
        /// </summary>
        private Action _BluetoothDiscoverAction;
        private BluetoothDevice _SelectedPrinter;
        private List<BluetoothDevice> _DiscoveredPrinters;
        private int _ConnectionTypeSelectedIndex;
        public bool _NetworkVisible = false;

        public RelayCommand OnBluetoothDiscoverClicked { get; set; }

        public PrinterSettingsViewModel()
            : base()
        {
            OnBluetoothDiscoverClicked = new RelayCommand(OnBluetoothDiscoverCommand);

            // Order matters: position 0 is Bluetooth and position 1 is network, the same indexes
            // that ConnectionTypeSelectedIndex and GetCurrentSetting test.
            List<string> cont = new System.Collections.Generic.List<string>();
            cont.Add(Strings.PRINT_BLUETOOTH);
            cont.Add(Strings.PRINT_NETWORK);
            ConnectionTypeTexts = cont;
            // Default port for network printers until SetConfiguration loads a stored one.
            Port = 9100;
        }

        public void Init()
        {

        }

        public void BluetoothDiscoverButtonClicked(Action bluetoothDiscoverClicked)
        {
            _BluetoothDiscoverAction = bluetoothDiscoverClicked;
        }

        private void OnBluetoothDiscoverCommand()
        {
            _BluetoothDiscoverAction.Invoke();
        }

        /// <summary>
        /// Index 1 gives a TCP setting built from Ip and Port; any other index gives Bluetooth.
        /// With no selected printer, the Bluetooth setting carries only a name, and its PortName
        /// and FriendlyName stay unset.
        /// </summary>
        public PrinterSetting GetCurrentSetting()
        {
            if (this.ConnectionTypeSelectedIndex==1)
            {
                return new PrinterSetting { Name = this.PrinterName
                , IpAddress = this.Ip
                , Type=PrinterSetting.PrinterType.Tcp
                , PortNumber = this.Port};
            }
            else
            {
                if (SelectedPrinter == null)
                {
                    return new PrinterSetting
                    {
                        Name = this.PrinterName,
                        Type = PrinterSetting.PrinterType.Bluetooth
                    };
                }
                else
                {
                    return new PrinterSetting
                    {
                        Name = this.PrinterName,
                        PortName = SelectedPrinter.Address,
                        Type = PrinterSetting.PrinterType.Bluetooth,
                        FriendlyName = SelectedPrinter.FriendlyName
                    };
                }

               
            }
        }
         public BluetoothDevice SelectedPrinter
        {
            get { return _SelectedPrinter; }
            set
            {
                _SelectedPrinter = value;
                RaisePropertyChanged("SelectedPrinter");
            }
        }

        public string PrinterName { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }
        public List<BluetoothDevice> DiscoveredPrinters
        {
            get { return _DiscoveredPrinters; }
            set
            {
                _DiscoveredPrinters = value;
                RaisePropertyChanged("DiscoveredPrinters");
            }
        }


        /// <summary>
        /// For Bluetooth, the stored address and friendly name become a one-item DiscoveredPrinters
        /// list and that entry is selected, so the saved printer shows without a new discovery; the
        /// connection index is left as it was. Otherwise index 1 is set, which also makes the
        /// network fields visible.
        /// </summary>
        public void SetConfiguration(PrinterSetting printerConfig)
        {
            this.PrinterName = printerConfig.Name;
            if (printerConfig.Type == PrinterSetting.PrinterType.Bluetooth)
            {
                DiscoveredPrinters = new List<BluetoothDevice>();
                DiscoveredPrinters.Add(new BluetoothDevice { Address = printerConfig.PortName, FriendlyName = printerConfig.FriendlyName });
                this.SelectedPrinter = DiscoveredPrinters[0];
            }
            else
            {
                ConnectionTypeSelectedIndex = 1;
                this.Ip = printerConfig.IpAddress;
                this.Port = printerConfig.PortNumber;
            }
        }

        public IList<string> ConnectionTypeTexts { get; private set; }

        public int ConnectionTypeSelectedIndex
        {
            get { return _ConnectionTypeSelectedIndex; }
            set
            {
                _ConnectionTypeSelectedIndex = value;

                // Only index 0 hides the network fields; every other index shows them.
                if (_ConnectionTypeSelectedIndex == 0)
                    //bluetooth
                {
                    this.NetworkVisible = false;
                }
                else 
                {
                    this.NetworkVisible = true;
                }
            }
        }

        public bool NetworkVisible
        {
            get { return _NetworkVisible; }
            set
            {
                _NetworkVisible = value;
                RaisePropertyChanged("NetworkVisible");
            }
        }


        /// <summary>
        /// Drops the callback and the command before the base teardown, so the registered view
        /// callback can no longer be run through this view model.
        /// </summary>
        public override void Destroy()
        {
            _BluetoothDiscoverAction = null;
            OnBluetoothDiscoverClicked = null;

            base.Destroy();
        }
    }
}
