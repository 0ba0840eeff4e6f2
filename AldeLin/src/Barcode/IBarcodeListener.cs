/*
 * Two scan callbacks; the device one also carries the original characters.
 */
namespace AldeLin.Barcode
{
    public interface IBarcodeListener
    {
        void OnBarcodeScannedByCamera(string barcode);
        void OnBarcodeScannedByDevice(string barcode, string originalCharacters);
    }
}
