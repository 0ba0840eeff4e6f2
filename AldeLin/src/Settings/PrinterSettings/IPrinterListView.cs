/*
 * Declares a view listing saved PrinterSetting entries, reporting a selected entry, and a deleted
 * entry together with an object.
 */
using System.Collections.Generic;
using AldeLin.Printer;

namespace AldeLin.Settings.PrinterSettings
{
    public interface IPrinterListView : IViewBase
    {
        void Init(System.Action<PrinterSetting> printerSelectedAction, System.Action<PrinterSetting, object> printerDeletedAction);
        void SetSavedPrinters(List<PrinterSetting> PrinterNames);
    }

}
