/*
 * Binds a list of printer settings to a view and forwards the view's select and delete commands to
 * the callbacks supplied through Init. SetSavedPrinters copies the given list into a new
 * observable collection and assigns it to Printers once. That one assignment raises change notices
 * for the list and for the empty-list flag. Destroy drops both callbacks.
 */
using System;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight.Command;
using AldeLin.Common.ViewModelController;
using System.Collections.Generic;

using AldeLin.ViewModelController;
using AldeLin.Utils;
using AldeLin.Resources.Strings;
using AldeLin.Printer;


namespace AldeLin.Settings.PrinterSettings
{
    public class PrinterListViewModel : MNViewModelBase, IPrinterListView
    {
        private Action<PrinterSetting> _OnPrinterSelectedAction;
        private Action<PrinterSetting, object> _OnPrinterDeletedAction;

        public RelayCommand<PrinterSetting> PrinterSelectedCommand { get; set; }
        public RelayCommand<PrinterSetting> PrinterDeletedCommand { get; set; }

        private ObservableCollection<PrinterSetting> _Printers;
        public ObservableCollection<PrinterSetting> Printers
        {
            get { return _Printers; }
            // EmptyListTextVisible is computed from this collection, so it is re-announced
            // whenever the collection is replaced.
            set { _Printers = value; RaisePropertyChanged("Printers"); RaisePropertyChanged("EmptyListTextVisible"); }
        }
        /// <summary>
        /// Recomputed on every read: true exactly when the bound collection holds no items.
        /// </summary>
        public bool EmptyListTextVisible { get { if (_Printers.Count == 0) return true; else return false; } }

        public PrinterListViewModel()
        {
            PrinterSelectedCommand = new RelayCommand<PrinterSetting>(OnPrinterSelectedCommand);
            PrinterDeletedCommand = new RelayCommand<PrinterSetting>(OnPrinterDeletedCommand);
        }

        public void Init(Action<PrinterSetting> printerSelectedAction, Action<PrinterSetting, object> printerDeletedAction)
        {
            _OnPrinterSelectedAction = printerSelectedAction;
            _OnPrinterDeletedAction = printerDeletedAction;
        }

        public void SetSavedPrinters(List<PrinterSetting> printers)
        {
            // Filling a new collection and assigning it once raises one Printers change instead of
            // one per added item.
            var tmp = new ObservableCollection<PrinterSetting>();
            foreach (var p in printers)
            {
                tmp.Add(p);
            }
            Printers = tmp;
        }

        private void OnPrinterSelectedCommand(PrinterSetting printer)
        {
            _OnPrinterSelectedAction(printer);
        }
        private void OnPrinterDeletedCommand(PrinterSetting printer)
        {
            // The view model passes itself as the owner, which the controller passes on to its
            // yes/no message box.
            _OnPrinterDeletedAction(printer, this);
        }


        public override void Destroy()
        {
            _OnPrinterDeletedAction = null;
            _OnPrinterSelectedAction = null;
            
            base.Destroy();
        }
    }
}
