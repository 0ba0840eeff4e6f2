/*
 * Static helpers for login configurations. They supply default and demo values and map the UI
 * culture to the language code the configurations use. They also validate fields, gathering every
 * problem into one error box. The rest work with the LOGIN_CONFIG_SAVED_NAME setting, which marks
 * the current configuration. That setting decides whether a configuration's files are in the
 * shared current-config directory or in its own directory from LoginConfigurationManager, so
 * deleting, path lookup and choosing the settings database all branch on it.
 */
using AldeLin.Utils;
using AldeLin.Resources.Strings;
using System.Text;
using AldeLin.Card.FieldValues;
using System;
using System.Globalization;
using AldeLin.Database;

namespace AldeLin.Login
{
    public static class LoginConfigurationHelper
    {
        public static string DefaultUsername
        {
            get
            {
                return "apollo";
            }
        }

        /// <summary>
        /// Returns DefaultUsername while it has its present value. Otherwise it builds a demo name
        /// from the language code, so "DE" would give "demo_de".
        /// </summary>
        public static string GetDefaultUsername()
        {
            if (DefaultUsername == "apollo")
            {
                return DefaultUsername;
            }
            else
            {
                return String.Format("demo_{0}", Login.LoginConfigurationHelper.GetCurrentLanguage().ToLower());
            }
        }

        /// <summary>
        /// Reserved name that GetConfiguration handles itself instead of looking it up in
        /// LoginConfigurationManager.
        /// </summary>
        public static string DemoServerLoginConfigName
        {
            get
            {
                return "<Demo server>";
            }
        }
        
        /// <summary>
        /// Builds a new demo configuration on each call, using the current default username and
        /// language.
        /// </summary>
        public static LoginConfiguration GetDemoServerConfig()
        {
            return new LoginConfiguration(DemoServerLoginConfigName, GetDefaultUsername(), GetCurrentLanguage(),
                    "10.168.1.136:7047", "lanvarel", "CRONUS Rt", "", "MNClientDev", false, "<password>", true, false, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
        }
        
        /// <summary>
        /// The demo name is resolved here, and every other name goes to LoginConfigurationManager.
        /// </summary>
        public static LoginConfiguration GetConfiguration(string name)
        {
            if (name == Login.LoginConfigurationHelper.DemoServerLoginConfigName)
            {
                return GetDemoServerConfig();
            }
            else
            {
                return LoginConfigurationManager.Instance.Get(name);
            }
        }      

        /// <summary>
        /// Takes the two-letter ISO name of the current UI culture and logs it before mapping it.
        /// </summary>
        public static string GetCurrentLanguage()
        {
            string language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            Trace.LogInfo(language);
            return GetCurrentLanguage(language);
        }

        /// <summary>
        /// Lower-cases the input and matches prefixes in a fixed order, returning an upper-case
        /// code. Some codes differ from the input: "ja" gives "JP" and "nb" gives "NO". Anything
        /// unmatched, including "en" and the empty string, gives "EN". A null input throws at
        /// ToLower.
        /// </summary>
        public static string GetCurrentLanguage(string language)
        {
            language = language.ToLower();
            if (language.StartsWith("cs"))
            {
                return "CS";
            }

            if (language.StartsWith("da"))
            {
                return "DA";
            }

            if (language.StartsWith("de"))
            {
                return "DE";
            }

            if (language.StartsWith("es"))
            {
                return "ES";
            }

            if (language.StartsWith("fr"))
            {
                return "FR";
            }

            if (language.StartsWith("hr"))
            {
                return "HR";
            }

            if (language.StartsWith("hu"))
            {
                return "HU";
            }

            if (language.StartsWith("is"))
            {
                return "IS";
            }

            if (language.StartsWith("it"))
            {
                return "IT";
            }

            if (language.StartsWith("ja"))
            {
                return "JP";
            }

            if (language.StartsWith("nb"))
            {
                return "NO";
            }

            if (language.StartsWith("nl"))
            {
                return "NL";
            }

            if (language.StartsWith("pl"))
            {
                return "PL";
            }

            if (language.StartsWith("pt"))
            {
                return "PT";
            }

            if (language.StartsWith("ro"))
            {
                return "RO";
            }

            if (language.StartsWith("sk"))
            {
                return "SK";
            }

            if (language.StartsWith("sv"))
            {
                return "SV";
            }

            if (language.StartsWith("vi"))
            {
                return "VI";
            }

            if (language.StartsWith("zh"))
            {
                return "ZH";
            }

            if (language.StartsWith("tr"))
            {
                return "TR";
            }

            return "EN";
        }

        /// <summary>
        /// Collects every problem instead of stopping at the first, shows all of them in one error
        /// box and returns false. It returns true when nothing is reported. Username and password
        /// are required only without O365, and the password only when checkPassword is set. Server,
        /// instance and company are always required, and the O365 fields and PIN only with O365.
        /// </summary>
        public static bool CheckLoginConfigurationFields(LoginConfiguration config, bool checkPassword, object owner)
        {
            StringBuilder message = new StringBuilder();
            if (!config.IsO365Auth)
            {
                if (config.Username.Length == 0)
                {
                    AppendErrorMessage(message, Strings.ERROR_LOGIN_USERNAME_MANDATORY);
                }

                if (checkPassword)
                {
                    if (config.Password.Length == 0)
                    {
                        AppendErrorMessage(message, Strings.ERROR_LOGIN_PASSWORD_MANDATORY);
                    }
                }
            }

            if (config.Server.Length == 0)
            {
                AppendErrorMessage(message, Strings.ERROR_LOGIN_SERVER_MANDATORY);
            }

            if (config.Instance.Length == 0)
            {
                AppendErrorMessage(message, Strings.ERROR_LOGIN_INSTANCE_MANDATORY);
            }

            if (config.Company.Length == 0)
            {
                AppendErrorMessage(message, Strings.ERROR_LOGIN_COMPANY_MANDATORY);
            }
            
            if(config.IsO365Auth)
            {
                if (string.IsNullOrEmpty(config.O365AppID))
                {
                    AppendErrorMessage(message, Strings.ERROR_LOGIN_O365_APP_ID_MANDATORY);
                }

                if (string.IsNullOrEmpty(config.O365AppIDUri))
                {
                    AppendErrorMessage(message, Strings.ERROR_LOGIN_O365_APP_ID_URI_MANDATORY);
                }

                if (string.IsNullOrEmpty(config.O365RedirectUri))
                {
                    AppendErrorMessage(message, Strings.ERROR_LOGIN_O365_REDIRECT_URI_MANDATORY);
                }

                if(string.IsNullOrEmpty(config.O365TenantID))
                {
                    AppendErrorMessage(message, Strings.ERROR_LOGIN_O365_TENANT_ID_MANDATORY);
                }

                CheckO365PIN(config, message);
            }

            if (message.Length > 0)
            {
                MNPlatform.Inst.MessageBoxHelper.ShowError(message.ToString(), null, owner);
                return false;
            }

            return true;
        }

        /// <summary>
        /// A PIN must be 4 to 10 characters long and be accepted by IntegerFieldValue.SetReal. The
        /// length failure is thrown as a FormatException, so both failures share one message. For
        /// example, "123" fails on length, while "12345" passes to SetReal.
        /// </summary>
        private static void CheckO365PIN(LoginConfiguration config, StringBuilder message)
        {
            if (string.IsNullOrEmpty(config.O365PIN))
            {
                AppendErrorMessage(message, Strings.ERROR_LOGIN_O365_PIN_MANDATORY);
                return;
            }

            try
            {
                if (config.O365PIN.Length < 4 || config.O365PIN.Length > 10)
                {
                    throw new FormatException();
                }

                new IntegerFieldValue().SetReal(config.O365PIN, false);
            }
            catch (FormatException)
            {
                AppendErrorMessage(message, Strings.ERROR_O365_PIN);
            }
        }

        /// <summary>
        /// Puts a newline between messages but none before the first.
        /// </summary>
        private static void AppendErrorMessage(StringBuilder message, string error)
        {
            if (message.Length > 0)
            {
                message.Append("\n");
            }

            message.Append(error);
        }        

        /// <summary>
        /// The per-configuration settings database depends on whether the configuration is the
        /// current one.
        /// </summary>
        public static ILoginSettingDatabaseManager GetLoginSettingDatabaseManager(LoginConfiguration config)
        {
            return MNPlatform.Inst.CreateLoginSettingDBManager(config, IsCurrentLoginConfig(config));
        }

        /// <summary>
        /// Opens a settings database just for this one comparison.
        /// </summary>
        public static bool IsCurrentLoginConfig(LoginConfiguration config)
        {
            using (ISettingDBManager db = MNPlatform.Inst.CreateSettingDBManager())
            {
                return IsCurrentLoginConfig(config, db);
            }
        }

        /// <summary>
        /// A configuration is current when its name equals the stored LOGIN_CONFIG_SAVED_NAME.
        /// </summary>
        public static bool IsCurrentLoginConfig(LoginConfiguration config, ISettingDBManager db)
        {
            return config.ConfigurationName == db.LoadSetting("LOGIN_CONFIG_SAVED_NAME");
        }

        /// <summary>
        /// Reads LoginConfigSelectedName, a different setting from the saved current name. The
        /// result can be the demo configuration.
        /// </summary>
        public static LoginConfiguration GetSelectedConfiguration()
        {
            using (ISettingDBManager db = MNPlatform.Inst.CreateSettingDBManager())
            {
                return GetSelectedConfiguration(db);
            }
        }

        private static LoginConfiguration GetSelectedConfiguration(ISettingDBManager db)
        {
            return LoginConfigurationHelper.GetConfiguration(db.LoadSetting("LoginConfigSelectedName"));  
        }

        /// <summary>
        /// For the current configuration, all files in the shared current-config directory are
        /// deleted. Any other configuration has its own directory deleted. Callers must run this
        /// before clearing the saved name, or the current configuration's files are looked for in
        /// the wrong place.
        /// </summary>
        public static void DeleteConfigFiles(LoginConfiguration config, ISettingDBManager db)
        {
            if (LoginConfigurationHelper.IsCurrentLoginConfig(config, db))
            {
                MNPlatform.Inst.SystemFileHelper.DeleteAllFiles(MNPlatform.Inst.FileHelper.GetCurrentConfigDirectory());
            }
            else
            {
                LoginConfigurationManager.Instance.DeleteDirectory(config.ConfigurationName);
            }

        }  

        /// <summary>
        /// Uses the same rule as DeleteConfigFiles to choose between the shared directory and the
        /// configuration's own directory.
        /// </summary>
        public static string GetLoginConfigDirectoryPath(LoginConfiguration config, ISettingDBManager db)
        {
            if (LoginConfigurationHelper.IsCurrentLoginConfig(config, db))
            {
                return MNPlatform.Inst.FileHelper.GetCurrentConfigDirectory();
            }
            else
            {
                return LoginConfigurationManager.GetDirectoryPath(config);
            }
        }

        /// <summary>
        /// Makes sure every stored configuration has its directory, creating only the ones that are
        /// missing.
        /// </summary>
        public static void CreateLoginconfigDirectories()
        {
            using (ISettingDBManager db = MNPlatform.Inst.CreateSettingDBManager())
            {
                foreach (string name in LoginConfigurationManager.Instance.GetSortedNames())
                {
                    LoginConfiguration config = LoginConfigurationManager.Instance.Get(name);
                    string path = LoginConfigurationHelper.GetLoginConfigDirectoryPath(config, db);
                    if (!MNPlatform.Inst.SystemFileHelper.IsDirecoryExists(path))
                    {
                        MNPlatform.Inst.SystemFileHelper.CreateDirectory(path);
                    }
                }
            }
        }

        /// <summary>
        /// For example, company "Shop" and username "admin" give "Shop (admin)".
        /// </summary>
        public static string CreateDefaultName(LoginConfiguration loginConfig)
        {
            return String.Format("{0} ({1})", loginConfig.Company, loginConfig.Username);
        }
    }
}
