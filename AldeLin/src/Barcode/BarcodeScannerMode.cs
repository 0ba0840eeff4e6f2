/*
 * Scanner input sources; Off is the zero default, and NotSet is declared last.
 */
namespace AldeLin.Barcode
{
    public enum BarcodeScannerMode
    {
        Off,
        DeviceSpecific,
        CharacterMode,
        Camera,
        SocketMobile,
        Serial,
        NotSet
    }
}
