/*
 * Declares the barcode configuration screen: a continue callback, the current BarcodeConfigStep,
 * settable texts and textbox state, a serial flag, and read-only SerialSettings taken from the
 * view.
 */
using System;
using AldeLin.Barcode;

namespace AldeLin.Settings
{
    public interface IBarcodeConfigurationView : IViewBase
    {
        void SetBarcodeScannedContinueClicked(Action barcodeScannedContinueClicked);
        void SetBarcodeConfigStep(BarcodeConfigStep step);

        string BarcodeText { get; set; }
        string LabelText { get; set; }
        string ButtonText { get; set; }
        bool IsBarcodeTextboxFocused { get; set; }
        bool IsBarcodeTextboxReadonly { get; set; }
        bool IsSerial { get; set; }

        SerialSettings SerialSettings { get; }
    }
}
