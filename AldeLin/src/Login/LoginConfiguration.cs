/*
 * Holds one server profile's connection and sign-in data as plain settable properties. Copies go
 * through the full constructor, IsConnectedToDemo checks the server against the helper's demo
 * profile, and GetId builds a file-name-safe key from the connection parts. Settings storage for a
 * profile comes from LoginConfigurationHelper, which is handed this instance.
 */
using AldeLin.Database;
using AldeLin.Utils;

namespace AldeLin.Login
{
    /// <summary>
    /// One server profile. Equals compares the connection data (not the password, language,
    /// save-password flag, PIN or user id), and the name only when withName is true.
    /// </summary>
    public class LoginConfiguration
    {
        public string ConfigurationName { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
        public bool SSL { get; set; }
        public string Server { get; set; }
        public string Instance { get; set; }
        public string Tenant { get; set; }
        public string Company { get; set; }
        public string Language { get; set; }
        public bool SavePassword { get; set; }
        public bool IsO365Auth { get; set; }
        public string O365TenantID { get; set; }
        public string O365AppID { get; set; }
        public string O365RedirectUri { get; set; }
        public string O365AppIDUri { get; set; }
        public string O365PIN { get; set; }
        public string O365UserID { get; set; }

        public LoginConfiguration()
        {
        }

        /// <summary>
        /// Every property passes through the full constructor, so a new property has to be added
        /// both here and there, or copies will silently drop it.
        /// </summary>
        public LoginConfiguration(LoginConfiguration c)
            : this(c.ConfigurationName, c.Username, c.Language, c.Server, c.Domain, c.Company, c.Tenant, c.Instance, c.SSL, c.Password,
                   c.SavePassword, c.IsO365Auth, c.O365TenantID, c.O365AppID, c.O365RedirectUri, c.O365AppIDUri, c.O365PIN, c.O365UserID)
        {
        }

        public LoginConfiguration(string configurationName, string username, string language, string server, string domain, string company,
            string tenant, string instance, bool ssl, string password, bool savePassword, bool isO365Auth, string o365TenantID,
            string o365AppID, string o365RedirectUri, string o365AppIDUri, string o365PIN, string o365UserID)
        {
            ConfigurationName = configurationName;
            Username = username;
            Language = language;
            Server = server;
            Domain = domain;
            Company = company;
            Tenant = tenant;
            Instance = instance;
            SSL = ssl;
            Password = password;
            SavePassword = savePassword;
            IsO365Auth = isO365Auth;
            O365TenantID = o365TenantID;
            O365AppID = o365AppID;
            O365RedirectUri = o365RedirectUri;
            O365AppIDUri = o365AppIDUri;
            O365PIN = o365PIN;
            O365UserID = o365UserID;
        }

        public bool IsConnectedToDemo
        {
            // Only Server is compared, so a profile that points at the demo server with any
            // instance or company still counts as demo.
            get { return Server == LoginConfigurationHelper.GetDemoServerConfig().Server; }
        }

        public bool Equals(LoginConfiguration other, bool withName = false)
        {
            // A null other gives false. Strings are compared with ==, so a null field and an empty
            // field count as different.
            return other != null && (!withName || ConfigurationName == other.ConfigurationName) && Username == other.Username &&
                Domain == other.Domain && SSL == other.SSL && Server == other.Server && Instance == other.Instance && Tenant == other.Tenant &&
                Company == other.Company && IsO365Auth == other.IsO365Auth && O365TenantID == other.O365TenantID;
        }

        /// <summary>
        /// Usable as part of a file name, e.g. "srv_7047_Inst_CRONUS_john" (older file layouts).
        /// </summary>
        public string GetId(bool withTenant)
        {
            // For example, Server "srv", Instance "BC", Company "CRONUS", Username "john", and
            // withTenant true with Tenant "t1" give "srv_BC_CRONUS_john_t1". A null part becomes
            // empty, as in "srv__CRONUS_john", and a null Tenant still adds a trailing "_".
            string id = string.Format("{0}_{1}_{2}_{3}", Server, Instance, Company, Username) + (withTenant ? "_" + Tenant : "");
            // The platform's invalid file name characters are passed to ReplaceCharacters along
            // with '_'.
            return id.ReplaceCharacters(MNPlatform.Inst.SystemFileHelper.GetInvalidFileNameChars(), '_');
        }

        public ILoginSettingDatabaseManager GetLoginSettingDatabaseManager()
        {
            return LoginConfigurationHelper.GetLoginSettingDatabaseManager(this);
        }
    }
}
