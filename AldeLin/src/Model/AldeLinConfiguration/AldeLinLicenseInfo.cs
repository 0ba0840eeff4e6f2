/*
 * Holds license strings (serial numbers, license keys, the active device number and version texts)
 * as a plain data object with no validation.
 */
namespace AldeLin.Model.AldeLinConfiguration
{
    public class AldeLinLicenseInfo
    {
        public string SerialNo { get; set; }
        public string ActiveDeviceNo { get; set; }
        public string LicenseKey { get; set; }
        public string PartnerSerialNo { get; set; }
        public string PartnerLicenseKey { get; set; }
        public string AddonVersion { get; set; }
        public string NAVVersion { get; set; }
    }
}
