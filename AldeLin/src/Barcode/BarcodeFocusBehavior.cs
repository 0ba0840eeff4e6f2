/*
 * Barcode focus behaviours; Off is the zero value and so the default.
 */
namespace AldeLin.Barcode
{
    public enum BarcodeFocusBehavior
    {
        Off,
        NextFieldAfterScan,
        SmartScanning
    }
}
