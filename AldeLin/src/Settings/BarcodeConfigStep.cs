/*
 * Lists barcode configuration steps, from serial setup through character-group scans and custom
 * correction to Finished.
 */
namespace AldeLin.Settings
{
    public enum BarcodeConfigStep
    {
        InitSerial,
        ScanSerial,
        ScanBarcodeNumbers,
        ScanBarcodeLowerCase,
        ScanBarcodeUpperCase,
        ScanBarcodeSpecial,
        ScanBarcodeCustom,
        CorrectBarcodeCustom,
        Finished
    }
}
