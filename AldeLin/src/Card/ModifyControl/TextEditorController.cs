/*
 * Puts scanned barcodes, from the camera or a scanning device, into a text editor view, truncated
 * to the view's data length.
 */
using AldeLin.Barcode;

namespace AldeLin.Card.ModifyControl
{
    public class TextEditorController : AldeLin.ViewModelController.ControllerBase, IBarcodeListener
    {
        private ITextEditorView _View;
        public TextEditorController(ITextEditorView view)
            : base(view)
        {
            _View = view;
        }
        public override bool HasTextInput
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Camera and device scans are handled the same way; the device's original characters are
        /// not used.
        /// </summary>
        void IBarcodeListener.OnBarcodeScannedByCamera(string barcode)
        {
            _View.Text = ApplyDataLengthOnBarcodedValue(barcode, _View.DataLength);
        }

        void IBarcodeListener.OnBarcodeScannedByDevice(string barcode, string originalCharacters)
        {
            _View.Text = ApplyDataLengthOnBarcodedValue(barcode, _View.DataLength);
        }

        /// <summary>
        /// A maxDataLength of 0 or less means no limit. Example: "1234567890" with a limit of 6
        /// gives "123456".
        /// </summary>
        private static string ApplyDataLengthOnBarcodedValue(string barcodedValue, int maxDataLength)
        {
            if (barcodedValue.Length > maxDataLength && maxDataLength > 0)
            {
                // If data is too long, cut it
                return barcodedValue.Substring(0, maxDataLength);
            }
            return barcodedValue;
        }
    }
}
