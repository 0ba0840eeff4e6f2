/*
 * Shows the saved printers in a list view and handles the view's select and delete callbacks. The
 * constructor passes OnPrinterSelected and OnPrinterDeleted to the view, then loads the list from
 * the session's printer manager. Selecting a printer opens a full-height modal settings dialog,
 * and that dialog's controller receives this controller. Deleting asks a yes/no question, removes
 * the printer by name and reloads the list.
 */
using AldeLin.Resources.Strings;
using AldeLin.Utils;
using AldeLin.Utils.Modal;
using AldeLin.ViewModelController;
using AldeLin.Printer;
using System.Collections.Generic;
using AldeLin.Settings;


namespace AldeLin.Settings.PrinterSettings
{
    public class PrinterListController : ControllerBase
    {
        private IPrinterListView _View;
        private IProgressView _ProgressView;

        private List<PrinterSetting> _SavedPrinters;
        public PrinterListController(IPrinterListView view, IProgressView progressview)
            : base(view)
        {
            _View = view;
            _ProgressView = progressview;

            view.Init(OnPrinterSelected, OnPrinterDeleted);

            RefreshPrinterNames();
        }

        public void RefreshPrinterNames()
        {
            // The list is re-read from the manager on each refresh, so the view always gets the
            // manager's current list.
            _SavedPrinters = SessionManager.Instance.PrinterManager.Printers;

            _View.SetSavedPrinters(_SavedPrinters);
        }

        public void OnPrinterSelected(PrinterSetting printer)
        {
            IPrinterSettingsView view = MNPlatform.Inst.ViewFactory.CreatePrinterSettingsView();
            PrinterSettingsController ctrl = new PrinterSettingsController(view, this);
            view.Init();
            ctrl.SetConfiguration(printer);
            // The title joins the localized label and the printer name: a label "Printer settings"
            // and a printer named "P1" give "Printer settings: P1".
            MNPlatform.Inst.ModalDialogHandler.ShowModalDialog(this, string.Format("{0}: {1}", Strings.PRINT_PRINTER_SETTINGS, printer.Name), ctrl, ctrl.GetButtons(), ModalDialogSize.FullHeight, ModalDialogStyle.AldeLinBlue, null, false);
        }

        public void OnPrinterDeleted(PrinterSetting printer, object owner)
        {
            MNPlatform.Inst.MessageBoxHelper.ShowYesNoQuestion(Strings.WARNING_TITLE, Strings.DELETE_QUESTION, (yes) =>
                {
                    if (yes)
                    {
                        // Only a "yes" answer removes the printer and refreshes the view; a "no"
                        // leaves both as they were.
                        SessionManager.Instance.PrinterManager.Remove(printer.Name);
                        this.RefreshPrinterNames();
                    }
                }, owner);
        }
    }
}
