/*
 * Wraps the license data object together with device, user, server, instance, company and tenant
 * strings for one license context.
 */
namespace AldeLin.Model.AldeLinConfiguration
{
    public class LicenseInfo
    {
        public AldeLinLicenseInfo AldeLinLicenseInfo { get; set; }
        public string DeviceID { get; set; }
        public string UserID { get; set; }
        public string Server { get; set; }
        public string Instance { get; set; }
        public string Company { get; set; }
        public string Tenant { get; set; }
    }
}
