/*
 * Runs a console diagnostic of a client's connection to a server. It takes a login configuration
 * from application settings or from 20 command-line arguments, checks a server configuration file,
 * pings the server and probes its web service endpoints. Depending on the execution type, it then
 * makes one or more scripted logins, checks the connection in a loop or hosts a test service.
 * Results go through AddToStatistics into the shared Statistics buffer, which Main's finally block
 * writes to a summary file next to a trace log. ExecuteLogin resets LoginStart and
 * LoginSuccassfull, and TraceLoginStatistics reads them together with Trace's byte counters and
 * the size of the login configuration folder, which CleanupDirectory empties between runs.
 */
using AldeLin.Database;
using AldeLin.Login;
using AldeLin.Model.Configuration;
using AldeLin.Model;
using AldeLin.Utils;
using AldeLin.WebService.Parser;
using AldeLin.WebService;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading;
using System.Xml;
using Trace = AldeLin.Utils.Trace;

namespace AldeLin.Diagnostics
{
    /// <summary>
    /// All members are static, and the run is one sequence driven from Main. The helpers share
    /// state through the static fields below rather than through return values.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Summary text built up by AddToStatistics over the whole run. Main's finally writes it to
        /// the Debug listeners and to the summary file, so it also holds the results of a run that
        /// ends in an exception.
        /// </summary>
        private static StringBuilder Statistics = new StringBuilder();
        /// <summary>
        /// Start time of the current login. ExecuteLogin sets it just before the login is invoked,
        /// and TraceLoginStatistics subtracts it from the current time to report the duration.
        /// </summary>
        private static DateTime LoginStart = DateTime.Now;
        /// <summary>
        /// Root of every file the tool touches, under the user's local application data folder. The
        /// Log folder, the login configurations folder and the *.sqlite files deleted by
        /// CleanupDirectory all sit below it or directly in it.
        /// </summary>
        private static DirectoryInfo BaseDirInfo = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\AldeLin");
        /// <summary>
        /// Folder of the current login configuration, whose contents TraceLoginStatistics measures.
        /// CleanupDirectory assigns a fresh DirectoryInfo each time, since a DirectoryInfo caches
        /// its Exists state until refreshed.
        /// </summary>
        private static DirectoryInfo LoginConfigDirInfo;

        /// <summary>
        /// Outcome flag of the latest login. In this class it is only ever set to false, by
        /// ExecuteLogin before each login. TraceLoginStatistics throws "Login failed" unless
        /// something has set it to true by the time the view reports the login finished.
        /// </summary>
        public static bool LoginSuccassfull = false;

        /// <summary>
        /// Selected by exact, case-sensitive name from the ExecutionType setting or from args[11];
        /// an unknown name makes Enum.Parse throw. The MACAddressTest values host a service and
        /// return, and ConnectionTest checks the connection in an endless loop. DemoServerLogin
        /// logs in as a fixed list of demo users, and Online, Offline, OnlineOffline and
        /// AutoOnlineOffline lead to calls of ExecuteLogin.
        /// </summary>
        private enum ExecutionType
        {
            Online,
            Offline,
            OnlineOffline,
            AutoOnlineOffline,
            ConnectionTest,
            MACAddressTestWindows,
            MACAddressTestAndroid,
            MACAddressTestiOS,
            DemoServerLogin
        };

        /// <summary>
        /// First the configuration is loaded, an O365 token is fetched if needed and the gateways
        /// are logged. Then the method either hosts a MAC address test service or runs the checks
        /// and logins. Any exception ends the run in the outer catch, and the finally block
        /// destroys the session and writes the summary, also after the early returns.
        /// </summary>
        private static void Main(string[] args)
        {
            if (!BaseDirInfo.Exists)
                BaseDirInfo.Create();

            DirectoryInfo logDirInfo = new DirectoryInfo(BaseDirInfo.FullName + "\\Log");
            LoginConfigDirInfo = new DirectoryInfo(BaseDirInfo.FullName + "\\LoginConfigurations\\__CurrentLoginConfiguration__");

            // The default summary name starts with a backslash because it is appended directly to
            // the log folder path. A name given in args[0] is appended the same way, so it needs
            // its own leading separator to land inside the Log folder.
            string summaryFileName = "\\log_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss") + "_summary.txt";

            // Any argument at all switches to argument mode. args[0] then names the summary, the
            // count check below demands all 20 arguments, and the final ENTER prompt is skipped.
            if (args.Count() > 0)
                summaryFileName = args[0];

            // The trace log name is the summary name minus "_summary", so both files share one
            // timestamp. A name passed in args[0] without "_summary" gets "_trace" inserted
            // before its extension for the trace log instead.
            string traceFileName = summaryFileName.Replace("_summary", "");
            // Example: for args[0] "\diag.txt" the Replace finds nothing, so the trace log becomes
            // "\diag_trace.txt".
            if (traceFileName == summaryFileName)
                traceFileName = Path.ChangeExtension(summaryFileName, null) + "_trace" + Path.GetExtension(summaryFileName);

            if (!logDirInfo.Exists)
                logDirInfo.Create();

            // Debug output goes to two listeners, the console and the trace file in the Log
            // folder. The Debug.Flush calls later in the run push buffered text into that file.
            Debug.Listeners.Add(new TextWriterTraceListener(System.Console.Out));
            Debug.Listeners.Add(new TextWriterTraceListener(logDirInfo.FullName + traceFileName));

            try
            {
                // Defaults come from the application settings. SavePassword is forced to false
                // here and in the configuration built from arguments below.
                var loginConfig = new LoginConfiguration
                {
                    Username = AldeLin.Diagnostics.Properties.Settings.Default.UserName,
                    Password = AldeLin.Diagnostics.Properties.Settings.Default.Password,
                    Domain = AldeLin.Diagnostics.Properties.Settings.Default.Domain,
                    SSL = AldeLin.Diagnostics.Properties.Settings.Default.SSL,
                    Server = AldeLin.Diagnostics.Properties.Settings.Default.Server,
                    Instance = AldeLin.Diagnostics.Properties.Settings.Default.Instance,
                    Tenant = AldeLin.Diagnostics.Properties.Settings.Default.Tenant,
                    Company = AldeLin.Diagnostics.Properties.Settings.Default.Company,
                    Language = AldeLin.Diagnostics.Properties.Settings.Default.Language,
                    IsO365Auth = AldeLin.Diagnostics.Properties.Settings.Default.IsO365Auth,
                    O365TenantID = AldeLin.Diagnostics.Properties.Settings.Default.O365TenantID,
                    O365AppID = AldeLin.Diagnostics.Properties.Settings.Default.O365AppID,
                    O365RedirectUri = AldeLin.Diagnostics.Properties.Settings.Default.O365RedirectUri,
                    O365AppIDUri = AldeLin.Diagnostics.Properties.Settings.Default.O365AppIDUri,
                    SavePassword = false
                };

                var cleanupDirBeforeStart = AldeLin.Diagnostics.Properties.Settings.Default.CleanupDirBeforeStart;

                Trace.TraceDebug = AldeLin.Diagnostics.Properties.Settings.Default.TraceDebug;
                var testPages = AldeLin.Diagnostics.Properties.Settings.Default.TestPages;
                var executionType = (ExecutionType)Enum.Parse(typeof(ExecutionType), AldeLin.Diagnostics.Properties.Settings.Default.ExecutionType);
                var customSettingsPath = AldeLin.Diagnostics.Properties.Settings.Default.CustomSettingsPath;

                if (args.Count() > 0)
                {
                    // When any argument is given, exactly 20 are required: args[0] is the summary
                    // file name, args[1..9] and args[15..19] fill the
                    // login configuration, and args[10..14] override the run options.
                    // Boolean.Parse and Enum.Parse throw on bad values, which lands in the outer
                    // catch.
                    if (args.Count() != 20)
                        throw new ArgumentException("The argument cound should be 20");

                    Trace.LogInfo("Loading arguments...");

                    loginConfig = new LoginConfiguration
                    {
                        Username = args[1],
                        Password = args[2],
                        Domain = args[3],
                        SSL = Boolean.Parse(args[4]),
                        Server = args[5],
                        Instance = args[6],
                        Tenant = args[7],
                        Company = args[8],
                        Language = args[9],
                        IsO365Auth = Boolean.Parse(args[15]),
                        O365TenantID = args[16],
                        O365AppID = args[17],
                        O365RedirectUri = args[18],
                        O365AppIDUri = args[19],
                        SavePassword = false
                    };

                    cleanupDirBeforeStart = Boolean.Parse(args[10]);
                    executionType = (ExecutionType)Enum.Parse(typeof(ExecutionType), args[11]);
                    Trace.TraceDebug = Boolean.Parse(args[12]);
                    testPages = Boolean.Parse(args[13]);
                    customSettingsPath = args[14];
                }

                // Logs the effective connection fields, after any argument override, so the trace
                // shows which server, instance, tenant and company the later checks target. The
                // password is not logged.
                Trace.LogInfo("Username: " + loginConfig.Username);
                Trace.LogInfo("Domain: " + loginConfig.Domain);
                Trace.LogInfo("SSL: " + loginConfig.SSL.ToString());
                Trace.LogInfo("Server: " + loginConfig.Server);
                Trace.LogInfo("Instance: " + loginConfig.Instance);
                Trace.LogInfo("Tenant: " + loginConfig.Tenant);
                Trace.LogInfo("Company: " + loginConfig.Company);
                Trace.LogInfo("Language: " + loginConfig.Language);
                Trace.LogInfo("O365 TenantID: " + loginConfig.O365TenantID);
                Trace.LogInfo("O365 AppID: " + loginConfig.O365AppID);
                Trace.LogInfo("O365 RedirectUri: " + loginConfig.O365RedirectUri);
                Trace.LogInfo("O365 AppIDUri: " + loginConfig.O365AppIDUri);

                loginConfig.O365PIN = "1234";
                O365AuthResult o365AuthResult = null;

                // With O365 authentication a token is fetched once, and its User becomes
                // O365UserID. The same result is used by CheckWebServices as the Authorization
                // header and by every SessionManager.Create. Without O365, o365AuthResult stays
                // null and the web service probes send a NetworkCredential instead.
                if (loginConfig.IsO365Auth)
                {
                    var adauth = new ADAuthenticatorMock(loginConfig);

                    o365AuthResult = adauth.GetToken(null);

                    loginConfig.O365UserID = o365AuthResult.User;
                }

                // For each network interface, every gateway address is logged with the MAC address
                // that AldeLinFunctionsWindows.GetMacUsingARP returns for it.
                foreach (NetworkInterface f in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (f != null)
                    {
                        foreach (GatewayIPAddressInformation gw in f.GetIPProperties().GatewayAddresses)
                        {
                            Trace.LogInfo("Gateway: " + gw.Address + " - MAC: " + AldeLinFunctionsWindows.GetMacUsingARP(gw.Address.ToString()));
                        }
                    }
                }

                // Installed before any HTTP or SOAP traffic. The callback accepts a server
                // certificate only when no SslPolicyErrors are reported. As a ServicePointManager
                // setting, it applies to every HttpWebRequest the process makes afterwards.
                ServicePointManager.ServerCertificateValidationCallback = delegate(object obj, System.Security.Cryptography.X509Certificates.X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain certChain, SslPolicyErrors policyErrors)
                {
                    return policyErrors == SslPolicyErrors.None;
                };

                // The MAC address test modes only host a service and skip all checks and logins.
                // Their return still passes through the finally block, so a summary file is
                // written.
                if (executionType == ExecutionType.MACAddressTestAndroid)
                {
                    StartMACAddressTestAndroid(loginConfig);
                    return;
                }
                else if (executionType == ExecutionType.MACAddressTestWindows)
                {
                    StartMACAddressTestWindows(loginConfig);
                    return;
                }
                else if (executionType == ExecutionType.MACAddressTestiOS)
                {
                    StartMACAddressTestiOS(loginConfig);
                    return;
                }

                // The configuration file check, the ping and the web service probes run for every
                // mode except the MAC address tests, and before any directory cleanup.
                CheckCustomSettings(customSettingsPath, loginConfig);

                PingServer(loginConfig);

                CheckWebServices(loginConfig, testPages, o365AuthResult);

                // Zeroes Trace's byte counters so that the traffic of the checks above is not
                // counted in the first login's statistics. This includes the session that
                // CheckWebServices creates.
                Trace.ResetCounters();

                // OnlineOffline always starts from an empty login configuration folder. Other
                // modes clean it only when CleanupDirBeforeStart is set.
                if (cleanupDirBeforeStart || executionType == ExecutionType.OnlineOffline)
                    CleanupDirectory();

                // ConnectionTest registers and selects the "Diagnostics" configuration the same
                // way ExecuteLogin does. It then creates a session directly, without going through
                // the login controller.
                if (executionType == ExecutionType.ConnectionTest)
                {
                    new PlatformCreator().Create();

                    loginConfig.ConfigurationName = "Diagnostics";
                    LoginConfigurationManager.Instance.Remove("Diagnostics");
                    LoginConfigurationManager.Instance.Add(loginConfig, "", "Diagnostics");

                    using (ISettingDBManager settingDBManager = MNPlatform.Inst.CreateSettingDBManager())
                        settingDBManager.SaveSetting("LoginConfigSelectedName", "Diagnostics");

                    SessionManager.Create(loginConfig, DatabaseManagerCommon.GetActiveLiveDbType(), o365AuthResult);

                    // There is no exit condition. Each CheckConnection failure is logged and the
                    // loop goes straight on, and the listeners are flushed on every pass so the
                    // trace file grows while the process runs. The code after the loop is reached
                    // only if something escapes the inner try.
                    while (true)
                    {
                        try
                        {
                            SessionManager.Instance.SOAPCaller.CheckConnection(ConnectionStateMonitor.TIME_OUT_SEC);
                            Trace.LogInfo("Connection OK");
                        }
                        catch (Exception e)
                        {
                            Trace.LogError(e);
                        }
                        finally
                        {
                            Debug.Flush();
                        }
                    }
                }


                // Logs in once per demo user, in the listed order, with the same password and
                // other settings. DemoServerLogin retries each user until the login succeeds, so a
                // user whose login keeps failing holds the run at that user.
                if (executionType == ExecutionType.DemoServerLogin)
                {
                    AddToStatistics("DemoServerLogin started");
                    loginConfig.Username = "demo_en";
                    DemoServerLogin(loginConfig);
                    loginConfig.Username = "demo_da";
                    DemoServerLogin(loginConfig);
                    loginConfig.Username = "demo_de";
                    DemoServerLogin(loginConfig);
                    loginConfig.Username = "demo_es";
                    DemoServerLogin(loginConfig);
                    loginConfig.Username = "demo_fr";
                    DemoServerLogin(loginConfig);
                    loginConfig.Username = "demo_hr";
                    DemoServerLogin(loginConfig);
                    loginConfig.Username = "demo_hu";
                    DemoServerLogin(loginConfig);
                    loginConfig.Username = "demo_is";
                    DemoServerLogin(loginConfig);
                    loginConfig.Username = "demo_it";
                    DemoServerLogin(loginConfig);
                    loginConfig.Username = "demo_ja";
                    DemoServerLogin(loginConfig);
                    loginConfig.Username = "demo_nb";
                    DemoServerLogin(loginConfig);
                    loginConfig.Username = "demo_nl";
                    DemoServerLogin(loginConfig);
                    loginConfig.Username = "demo_pl";
                    DemoServerLogin(loginConfig);
                    loginConfig.Username = "demo_pt";
                    DemoServerLogin(loginConfig);
                    loginConfig.Username = "demo_ro";
                    DemoServerLogin(loginConfig);
                    loginConfig.Username = "demo_sk";
                    DemoServerLogin(loginConfig);
                    loginConfig.Username = "demo_sv";
                    DemoServerLogin(loginConfig);
                    loginConfig.Username = "demo_tr";
                    DemoServerLogin(loginConfig);
                    loginConfig.Username = "demo_vi";
                    DemoServerLogin(loginConfig);
                    loginConfig.Username = "demo_zh";
                    DemoServerLogin(loginConfig);
                    AddToStatistics("DemoServerLogin finished");
                    return;
                }

                // OnlineOffline starts as Online, while Online, Offline and AutoOnlineOffline pass
                // through unchanged. The third argument only picks the "first" or "second" label
                // in the statistics. The label is "first" when the folder has just been cleaned.
                ExecuteLogin(loginConfig, executionType == ExecutionType.OnlineOffline ? ExecutionType.Online : executionType, cleanupDirBeforeStart || executionType == ExecutionType.OnlineOffline);

                // OnlineOffline makes four logins in all. It logs in Online on a clean folder,
                // then Online again with what the first login left on disk. After another cleanup
                // it logs in Offline on a clean folder, then Offline again.
                if (executionType == ExecutionType.OnlineOffline)
                {
                    ExecuteLogin(loginConfig, ExecutionType.Online, false);

                    CleanupDirectory();

                    ExecuteLogin(loginConfig, ExecutionType.Offline, true);

                    ExecuteLogin(loginConfig, ExecutionType.Offline, false);
                }

                // The page tests use whichever session SessionManager.Instance holds after the
                // last login.
                if (testPages)
                {
                    TestPages();
                }
            }
            catch (Exception e)
            {
                Trace.LogError(e);
            }
            finally
            {
                // The session is destroyed and pending finalizers run before the one-second pause.
                // Statistics then goes to the listeners and to the summary file. This happens
                // after failures and early returns alike.
                SessionManager.Destroy();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                System.Threading.Thread.Sleep(1000);
                Debug.WriteLine(Statistics.ToString());
                using (StreamWriter w = new StreamWriter(logDirInfo.FullName + summaryFileName))
                {
                    w.Write(Statistics.ToString());
                    w.Flush();
                }

                Debug.Flush();
                
                System.Console.WriteLine();
                System.Console.WriteLine("Log file has been generated to: " + logDirInfo.FullName + traceFileName);
                System.Console.WriteLine("Summary file has been generated to: " + logDirInfo.FullName + summaryFileName);
                System.Console.WriteLine();

                // Waits for ENTER only in an interactive run. With arguments, the process ends
                // without waiting.
                if (args.Count() == 0)
                {
                    System.Console.WriteLine("Press ENTER to continue...");
                    System.Console.ReadLine();
                }
            }
        }

        /// <summary>
        /// Retries forever: each failure, including "Login failed" from TraceLoginStatistics, is
        /// logged and the directory is cleaned before the next try. No monitor Reset here: its
        /// listener reads the session database, which the failed login has closed.
        /// </summary>
        private static void DemoServerLogin(LoginConfiguration loginConfig)
        {
            while (true)
            {
                try
                {
                    CleanupDirectory();
                    ExecuteLogin(loginConfig, ExecutionType.AutoOnlineOffline, true);
                    break;
                }
                catch (Exception ex)
                {
                    Trace.LogError(ex);
                    continue;
                }
            }
        }

        /// <summary>
        /// Rebuilds the platform, replaces and selects the "Diagnostics" configuration, and stores
        /// the connection mode settings. It then drives a login through LoginController and blocks
        /// until the view's _Finished handle is signalled. TraceLoginStatistics then records the
        /// result and throws if the login did not succeed, so callers see a failed login as an
        /// exception.
        /// </summary>
        private static void ExecuteLogin(LoginConfiguration loginConfig, ExecutionType executionType, bool first)
        {
            AddToStatistics(executionType.ToString() + (first ? " first" : " second") + " login - user: " + loginConfig.Username);

            new PlatformCreator().Create();

            loginConfig.ConfigurationName = "Diagnostics";
            // Any earlier "Diagnostics" entry is removed before the new one is added, and that
            // name is then saved as the selected configuration.
            LoginConfigurationManager.Instance.Remove("Diagnostics");
            LoginConfigurationManager.Instance.Add(loginConfig, "", "Diagnostics");

            using (ISettingDBManager settingDBManager = MNPlatform.Inst.CreateSettingDBManager())
                settingDBManager.SaveSetting("LoginConfigSelectedName", "Diagnostics");

            // The stored general mode is always OnlineOffline; only the current mode varies with
            // executionType.
            ConnectionMode connMode = ConnectionMode.OnlineOffline;

            CurrentConnectionMode currentConnMode = CurrentConnectionMode.Online;

            switch (executionType)
            {
                case ExecutionType.Online:
                    currentConnMode = CurrentConnectionMode.Online;
                    break;
                case ExecutionType.Offline:
                    currentConnMode = CurrentConnectionMode.Offline;
                    break;
                case ExecutionType.AutoOnlineOffline:
                    currentConnMode = CurrentConnectionMode.AutoOnlineOffline;
                    break;
                // ConnectionTest, DemoServerLogin, OnlineOffline and the MAC test types have no
                // matching mode and throw here. Main maps OnlineOffline to Online before calling.
                default:
                    throw new Exception("Invalid ExecutionType: " + executionType.ToString());
            }

            using (var loginSettingDbManager = LoginConfigurationHelper.GetLoginSettingDatabaseManager(loginConfig))
            {
                // Written where LoginController reads them (the profile's folder until its first login
                // moves it to the current one); a server mode that differs still wins.
                loginSettingDbManager.SaveSetting("GeneralSetting_ConnModeSetByClient", true);
                loginSettingDbManager.SaveSetting("CurrentConnectionMode", (int)currentConnMode);
                loginSettingDbManager.SaveSetting("GeneralSetting_ConnMode", (int)connMode);
            }

            var loginView = new LoginViewMock();

            LoginController loginController = new LoginController(loginView, null);

            // LoginStart and the success flag are reset right before the login starts, so the
            // duration and the outcome belong to this attempt only.
            LoginStart = DateTime.Now;
            LoginSuccassfull = false;
            // Starts the login through the view's _DelLogin delegate with the password. WaitOne
            // below has no timeout, so it blocks until the view signals the end.
            loginView._DelLogin.Invoke(loginConfig.Password, null);

            loginView._Finished.WaitOne();

            TraceLoginStatistics();
        }

        /// <summary>
        /// Leaves an empty login configuration folder and no *.sqlite files directly in the base
        /// folder. The session is destroyed first so it is not using those files while they are
        /// deleted.
        /// </summary>
        private static void CleanupDirectory()
        {
            Trace.LogInfo("Cleaning up directory...");

            SessionManager.Destroy();

            // Lets the finalizers of objects released by the destroyed session run before the
            // folder is deleted.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            LoginConfigDirInfo = new DirectoryInfo(BaseDirInfo.FullName + "\\LoginConfigurations\\__CurrentLoginConfiguration__");

            // Delete(true) removes the folder with all its contents, and the folder is then
            // recreated empty for the next login.
            if (LoginConfigDirInfo.Exists)
                LoginConfigDirInfo.Delete(true);

            LoginConfigDirInfo.Create();

            // GetFiles without a search option lists only the base folder itself, so *.sqlite
            // files in its subfolders are not touched by this step.
            Array.ForEach(
                BaseDirInfo.GetFiles("*.sqlite"),
                fileInfo => fileInfo.Delete()
            );

            Thread.Sleep(1000);
        }

        /// <summary>
        /// Compares a server-side appSettings file with the login configuration. Each value found
        /// is added to the summary without separators, and each mismatch adds a line to sb. Keys
        /// that are absent are skipped without any message.
        /// </summary>
        private static void CheckCustomSettings(string customSettingsPath, LoginConfiguration loginConfig)
        {
            if (customSettingsPath == "")
                return;

            AddToStatistics("Checking CustomSettings.config : " + customSettingsPath);

            XmlDocument doc = new XmlDocument();
            doc.Load(customSettingsPath);

            StringBuilder sb = new StringBuilder();

            XmlNode node = doc.SelectSingleNode("//appSettings/add[@key=\"SOAPServicesEnabled\"]");

            if (node != null)
            {
                AddToStatistics("SOAP Services enabled: " + node.Attributes["value"].InnerText, false);

                if (node.Attributes["value"].InnerText.ToUpper() == "FALSE")
                    sb.AppendLine(" - The SOAPServicesEnabled setting of the service is disabled!");
            }

            // Where two key names are accepted, the union XPath returns the first matching element
            // in document order. If both keys are present, only the earlier one is checked.
            node = doc.SelectSingleNode("//appSettings/add[@key=\"ClientServicesCredentialType\"]|//appSettings/add[@key=\"ClientCredentialType\"]");

            if (node != null)
            {
                AddToStatistics("Credential Type: " + node.Attributes["value"].InnerText, false);
            }

            node = doc.SelectSingleNode("//appSettings/add[@key=\"ServerInstance\"]");
            if (node != null)
            {
                AddToStatistics("Instance name: " + node.Attributes["value"].InnerText, false);

                // Instance names are compared case-insensitively through ToUpper.
                if (node.Attributes["value"].InnerText.ToUpper() != loginConfig.Instance.ToUpper())
                    sb.AppendLine(" - The specified instance name is different than the ServerInstance setting of the service!");
            }

            node = doc.SelectSingleNode("//appSettings/add[@key=\"SOAPServicesPort\"]|//appSettings/add[@key=\"WebServicePort\"]");
            if (node != null)
            {
                AddToStatistics("Port: " + node.Attributes["value"].InnerText, false);

                // With no ":" in the server address, the client is assumed to use port 80. With
                // one, the port after the ":" is compared.
                if (loginConfig.Server.Contains(":"))
                {
                    // Example: Server "srv:7047" with the value "7047" passes, since the address
                    // ends with ":7047". Server "srv" with "7047" is reported, because only "80"
                    // matches an address without a port.
                    if (!loginConfig.Server.EndsWith(":" + node.Attributes["value"].InnerText))
                        sb.AppendLine(" - The specified port is different than the SOAPServicesPort setting of the service!");
                }
                else
                {
                    if (node.Attributes["value"].InnerText != "80")
                        sb.AppendLine(" - The specified port is different than the SOAPServicesPort setting of the service!");
                }
            }

            node = doc.SelectSingleNode("//appSettings/add[@key=\"SOAPServicesSSLEnabled\"]|//appSettings/add[@key=\"WebServiceSSLEnabled\"]");
            if (node != null)
            {
                AddToStatistics("SSL enabled: " + node.Attributes["value"].InnerText, false);

                // bool.ToString gives "True" or "False", so after ToUpper the setting must read
                // TRUE or FALSE, in any letter case, to match.
                if (node.Attributes["value"].InnerText.ToUpper() != loginConfig.SSL.ToString().ToUpper())
                    sb.AppendLine(" - The Use SSL setting is different than the SOAPServicesSSLEnabled setting of the service!");
            }

            node = doc.SelectSingleNode("//appSettings/add[@key=\"ServicesUseNTLMAuthentication\"]|//appSettings/add[@key=\"WebServicesUseNTLMAuthentication\"]");
            if (node != null)
            {
                AddToStatistics("NTLM enabled: " + node.Attributes["value"].InnerText, false);

                if (node.Attributes["value"].InnerText.ToUpper() == "FALSE")
                    sb.AppendLine(" - The ServicesUseNTLMAuthentication has to be set to TRUE!");
            }

            Trace.LogInfo("------------------------------------------------");

            // All mismatches go to the summary as one block under a single heading, after all the
            // values.
            if (sb.ToString() != "")
            {
                AddToStatistics("Detected errors:");
                AddToStatistics(sb.ToString());
            }
        }

        /// <summary>
        /// Reads every configured page through ReadMultiple and records either a success line with
        /// its record count or a failure line. One page failing does not stop the others.
        /// </summary>
        private static void TestPages()
        {
            AddToStatistics("Testing pages...");

            foreach (Page page in SessionManager.Instance.Configuration.Pages)
            {
                try
                {
                    Trace.LogInfo("Testing page " + page.Name + " ");

                    string lastKey = null;
                    // Card and OfflineCard pages fetch a single record and stop after the first
                    // call. Other pages are read in chunks of 1000.
                    int downloadAmount = page.Type == PageType.Card || page.Type == PageType.OfflineCard ? 1 : 1000;
                    int downloadedAmount = 0;
                    while (true)
                    {

                        IList<DataItem> data = DataParser.Parse(SessionManager.Instance.SOAPCaller.GetReadMultiple(page.Name, downloadAmount, lastKey, null), page);

                        downloadedAmount += data.Count;

                        // A short chunk ends the loop. Example: 2500 records take three calls
                        // (1000, 1000, 500) for a total of 2500. 2000 records also take three
                        // calls, the last one returning 0.
                        if (data.Count < downloadAmount || downloadAmount == 1)
                            break;

                        // The last record's Key is passed as the bookmark for the next call, so
                        // each chunk continues after the previous one.
                        lastKey = data.Last().Key;

                        Trace.LogInfo("Downloaded " + page.Name + " record count: " + downloadedAmount);
                    }

                    AddToStatistics("Testing page succeeded: " + page.Name + " - record count: " + downloadedAmount, false);
                }

                catch (Exception e)
                {
                    AddToStatistics("Testing page FAILED: " + page.Name, false);
                    Trace.LogError(e);
                }
            }
        }


        /// <summary>
        /// Probes the service listing and the entry codeunit with plain HTTP GET requests. It then
        /// creates a session and reads the license info through SOAP, and with testPages reads one
        /// record of each page in the listing. Each probe catches its own exception, so a failure
        /// is recorded and the next probe still runs. The session created here stays open when the
        /// method returns.
        /// </summary>
        private static void CheckWebServices(LoginConfiguration loginConfig, bool testPages, O365AuthResult o365AuthResult)
        {
            var instanceEdited = (loginConfig.SSL ? "https://" : "http://") + Uri.EscapeUriString(loginConfig.Server) + "/" + Uri.EscapeUriString(loginConfig.Instance) + "/WS/";
            string wsServicesAddress = instanceEdited + "Services";

            Trace.LogInfo("Reading web services... " + wsServicesAddress);
            HttpWebRequest wsServicesRequest = (HttpWebRequest)WebRequest.Create(wsServicesAddress);

            // Sends Windows-style credentials unless O365 is used. With O365, the token string is
            // placed as it is in the Authorization header.
            if (!loginConfig.IsO365Auth)
            {
                wsServicesRequest.Credentials = new NetworkCredential(loginConfig.Username, loginConfig.Password, loginConfig.Domain);
            }
            else
            {
                wsServicesRequest.Headers[HttpRequestHeader.Authorization] = o365AuthResult.Token;
            }
            wsServicesRequest.Method = "GET";

            string wsServicesResponse = null;

            try
            {
                HttpWebResponse wsServicesResponse2 = (HttpWebResponse)wsServicesRequest.GetResponse();
                // The body is kept in wsServicesResponse for the page scan at the end. If the
                // request fails, it stays null and that scan is skipped.
                wsServicesResponse = new StreamReader(wsServicesResponse2.GetResponseStream()).ReadToEnd();
                AddToStatistics("Reading web services... StatusCode: " + wsServicesResponse2.StatusCode +
                                " - Contains AldeLinFunctions entry codeunit? " + wsServicesResponse.Contains("Codeunit/AldeLinFunctions"));
                Trace.LogDebug("Reading web services... Response: " + wsServicesResponse);
                wsServicesResponse2.Close();
            }
            catch (Exception e)
            {
                AddToStatistics("Reading web services... FAILED");
                Trace.LogError(e);
            }

            string wsEntryCU = instanceEdited + Uri.EscapeUriString(loginConfig.Company) + "/Codeunit/AldeLinFunctions";

            // The tenant uses EscapeDataString, so characters such as "&" or "=" are escaped
            // inside the query string. The path parts use EscapeUriString, which leaves reserved
            // characters as they are.
            if (!string.IsNullOrEmpty(loginConfig.Tenant))
                wsEntryCU += string.Format("?Tenant={0}", Uri.EscapeDataString(loginConfig.Tenant));

            Trace.LogInfo("Reading AldeLin entry codeunit... " + wsEntryCU);
            HttpWebRequest wsEntryCURequest = (HttpWebRequest)WebRequest.Create(wsEntryCU);

            if (!loginConfig.IsO365Auth)
            {
                wsEntryCURequest.Credentials = new NetworkCredential(loginConfig.Username, loginConfig.Password, loginConfig.Domain);
            }
            else
            {
                wsEntryCURequest.Headers[HttpRequestHeader.Authorization] = o365AuthResult.Token;
            }
            wsEntryCURequest.Method = "GET";

            try
            {
                HttpWebResponse wsEntryCUResponse = (HttpWebResponse)wsEntryCURequest.GetResponse();
                string wsEntryCUContent = new StreamReader(wsEntryCUResponse.GetResponseStream()).ReadToEnd();
                AddToStatistics("Reading AldeLin entry codeunit... StatusCode: " + wsEntryCUResponse.StatusCode +
                                " - Contains InitializeConfiguration method? " + wsEntryCUContent.Contains("InitializeConfiguration"));
                Trace.LogDebug("Reading AldeLin entry codeunit... Response: " + wsEntryCUContent);
                wsEntryCUResponse.Close();
            }
            catch (Exception e)
            {
                AddToStatistics("Reading AldeLin entry codeunit... FAILED");
                Trace.LogError(e);
            }


            // Registers and selects the "Diagnostics" configuration, as ExecuteLogin does, before
            // the session for the SOAP calls below is created.
            new PlatformCreator().Create();

            loginConfig.ConfigurationName = "Diagnostics";
            LoginConfigurationManager.Instance.Remove("Diagnostics");
            LoginConfigurationManager.Instance.Add(loginConfig, "", "Diagnostics");

            using (ISettingDBManager settingDBManager = MNPlatform.Inst.CreateSettingDBManager())
                settingDBManager.SaveSetting("LoginConfigSelectedName", "Diagnostics");

            SessionManager.Create(loginConfig, DatabaseManagerCommon.GetActiveLiveDbType(), o365AuthResult);
            try
            {
                Trace.LogInfo("Reading AldeLin license info... " + wsEntryCU);
                // The license info is the first SOAP call through the new session. If it fails,
                // the failure is recorded and the page scan below can still run.
                Model.AldeLinConfiguration.AldeLinLicenseInfo licenseInfo = SessionManager.Instance.SOAPCaller.GetLicenseInfo();
                AddToStatistics("Reading AldeLin license info... SUCCESS - NAV version: " + licenseInfo.NAVVersion +
                                " - Add-on version: " + licenseInfo.AddonVersion +
                                " - Serial No: " + licenseInfo.SerialNo +
                                " - License Key: " + licenseInfo.LicenseKey);
            }
            catch (Exception e)
            {
                AddToStatistics("Reading AldeLin license info... FAILED");
                Trace.LogError(e);
            }


            // The page scan runs only if the listing was read and mentions the entry codeunit, and
            // testPages is set.
            if (wsServicesResponse != null && wsServicesResponse.Contains("Codeunit/AldeLinFunctions"))
            {

                if (testPages)
                {

                    MatchCollection mc = Regex.Matches(wsServicesResponse, "<contractRef ref=\"([^\"]*)\"");

                    foreach (Match m in mc)
                    {
                        string contractRef = m.Groups[1].ToString();

                        if (contractRef.StartsWith(instanceEdited + "Page/"))
                        {
                            string pageName = contractRef.Substring(contractRef.LastIndexOf('/') + 1);

                            try
                            {
                                Trace.LogInfo("Reading page " + pageName + "...");
                                // Reading one record shows whether the page can be read; the
                                // returned data is not used.
                                SessionManager.Instance.SOAPCaller.GetReadMultiple(pageName, 1, null, null);
                                AddToStatistics("Reading page " + pageName + "... SUCCEEDED");
                            }
                            catch (Exception e)
                            {
                                AddToStatistics("Reading page " + pageName + "... FAILED");
                                Trace.LogError(e);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pings the host part of the server address once and records the reply status. An
        /// exception, such as one for a name that cannot be resolved, is recorded as PING FAILED
        /// instead of ending the run.
        /// </summary>
        private static void PingServer(LoginConfiguration loginConfig)
        {
            try
            {
                Trace.LogInfo("Pinging server address");
                Ping ping = new Ping();
                PingOptions pingOptions = new PingOptions();

                pingOptions.DontFragment = true;

                // The payload is 32 ASCII bytes with DontFragment set, and the timeout is 120 ms.
                string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
                byte[] buffer = Encoding.ASCII.GetBytes(data);
                int timeout = 120;

                // The address is cut at the last ":" when that colon is past position 0. So
                // "srv:7047" pings "srv", and "srv" is used whole.
                PingReply reply = ping.Send(loginConfig.Server.Substring(0, loginConfig.Server.LastIndexOf(":") > 0 ? loginConfig.Server.LastIndexOf(":") : loginConfig.Server.Length), timeout, buffer, pingOptions);

                AddToStatistics("Ping result : " + reply.Status);
            }
            catch (Exception e)
            {
                AddToStatistics("PING FAILED");
                AldeLin.Utils.Trace.LogError(e);
            }
        }

        /// <summary>
        /// Writes the statistics of the login that just finished, then resets Trace's byte counters
        /// so the next login starts from zero. The "Login failed" exception is thrown after the
        /// report, so a failed login still has its statistics in the summary.
        /// </summary>
        private static void TraceLoginStatistics()
        {
            AddToStatistics("------------------------------------------------", false);
            AddToStatistics("Login duration :               " + (DateTime.Now - LoginStart).ToString(), false);
            AddToStatistics("Total bytes sent :             " + Trace._BytesSent + " bytes", false);
            AddToStatistics("Total bytes received :         " + Trace._BytesReceived + " bytes", false);
            AddToStatistics("------------------------------------------------", false);
            // The patterns passed to DirSize are regular expressions matched anywhere in each
            // file's full path, not file masks. So ".*" counts every file, and ".*\.xml" counts
            // any path that contains ".xml".
            AddToStatistics("Total size on disk :           " + DirSize(LoginConfigDirInfo, @".*").ToString() + " bytes", false);
            AddToStatistics("Config XML size on disk :      " + DirSize(LoginConfigDirInfo, @".*\.xml").ToString() + " bytes", false);
            AddToStatistics("Config image size on disk :    " + DirSize(LoginConfigDirInfo, @"FunctionImage_.*\.png|PageImage_.*\.png").ToString() + " bytes", false);
            AddToStatistics("SQLite DB size on disk :       2 x " + DirSize(LoginConfigDirInfo, @"AldeLin.sqlite").ToString() + " bytes", false);

            AddToStatistics("------------------------------------------------", false);

            Trace.ResetCounters();

            if (!LoginSuccassfull)
            {
                throw new Exception("Login failed");
            }
        }

        /// <summary>
        /// Sums the lengths of the files whose full path matches pattern, in dir and all its
        /// subfolders. A failing read is retried: counter counts attempts, so the exception is
        /// rethrown after the fifth failure (counter 4), with a one-second wait after each of the
        /// first four. Each subfolder call has its own retries, and a subfolder that still fails
        /// makes this level retry as a whole.
        /// </summary>
        static long DirSize(DirectoryInfo dir, string pattern) {
            int counter = 0;
            while (true) {
                try {
                    // Add file sizes.
                    var fis = dir.GetFiles();
                    var fisMatched = fis.Where(fi => Regex.IsMatch(fi.FullName, pattern));
                    long size = fisMatched.Sum(fi => fi.Length);

                    // Add subdirectory sizes.
                    var dis = dir.GetDirectories();
                    size += dis.Sum(di => DirSize(di, pattern));

                    return size;
                }
                catch (Exception) {

                    if (counter == 4)
                        throw;

                    System.Threading.Thread.Sleep(1000);
                }
                finally {
                    counter++;
                }

            }
        }

        /// <summary>
        /// The single-argument form frames the line with separator lines in both outputs.
        /// </summary>
        private static void AddToStatistics(string line)
        {
            AddToStatistics(line, true);
        }

        /// <summary>
        /// Each line goes both to the trace through Trace.LogInfo and to Statistics. The summary
        /// file therefore gets this text without the trace's other entries.
        /// </summary>
        private static void AddToStatistics(string line, bool appendSeparator)
        {
            if (appendSeparator) Trace.LogInfo("------------------------------------------------");
            Trace.LogInfo(line);
            if (appendSeparator) Trace.LogInfo("------------------------------------------------");

            if (appendSeparator) Statistics.AppendLine("------------------------------------------------");
            Statistics.AppendLine(line);
            if (appendSeparator) Statistics.AppendLine("------------------------------------------------");
        }

        /// <summary>
        /// Logs in as userName by creating a session for the "Diagnostics" configuration and
        /// calling GetLicenseInfo. Success or failure is only logged, never thrown, and the session
        /// is left in place. loginConfig.Username is overwritten, so the caller's configuration
        /// keeps that user afterwards.
        /// </summary>
        private static void EatupFullUsers(LoginConfiguration loginConfig, string userName, O365AuthResult o365AuthResult)
        {
            loginConfig.Username = userName;

            new PlatformCreator().Create();

            loginConfig.ConfigurationName = "Diagnostics";
            LoginConfigurationManager.Instance.Remove("Diagnostics");
            LoginConfigurationManager.Instance.Add(loginConfig, "", "Diagnostics");

            using (ISettingDBManager settingDBManager = MNPlatform.Inst.CreateSettingDBManager())
                settingDBManager.SaveSetting("LoginConfigSelectedName", "Diagnostics");

            SessionManager.Create(loginConfig, DatabaseManagerCommon.GetActiveLiveDbType(), o365AuthResult);

            try
            {
                try
                {
                    SessionManager.Instance.SOAPCaller.GetLicenseInfo();
                    Trace.LogInfo("Logged in with " + loginConfig.Username);
                }
                catch (Exception)
                {
                    Trace.LogInfo("Login FAILED with " + loginConfig.Username);
                }
            }
            finally
            {
                Debug.Flush();
            }
        }

        /// <summary>
        /// Hosts AldeLinFunctionsAndroid at the same address the client would call, so a device can
        /// be pointed at this machine. The service runs until ENTER is pressed. Unlike the other
        /// URIs here, the server part is not escaped.
        /// </summary>
        private static void StartMACAddressTestAndroid(LoginConfiguration loginConfig)
        {
            string mNServiceUri = string.Format("{0}://{1}/{2}/WS/{3}/Codeunit/AldeLinFunctions",
                loginConfig.SSL ? "https" : "http",
                loginConfig.Server,
                Uri.EscapeUriString(loginConfig.Instance),
                Uri.EscapeUriString(loginConfig.Company));

            ServiceHost serviceHost = new ServiceHost(typeof(AldeLinFunctionsAndroid), new Uri(mNServiceUri));
            serviceHost.Open();
            AldeLin.Utils.Trace.LogInfo(string.Format("Service for Android is running under {0}... Press ENTER to STOP", serviceHost.BaseAddresses[0].AbsoluteUri));
            Console.ReadLine();
            serviceHost.Close();
        }

        /// <summary>
        /// Hosts AldeLinFunctionsWindows the same way StartMACAddressTestAndroid hosts its type.
        /// Main also uses this type's GetMacUsingARP to log the gateway MAC addresses.
        /// </summary>
        private static void StartMACAddressTestWindows(LoginConfiguration loginConfig)
        {
            string mNServiceUri = string.Format("{0}://{1}/{2}/WS/{3}/Codeunit/AldeLinFunctions",
                loginConfig.SSL ? "https" : "http",
                loginConfig.Server,
                Uri.EscapeUriString(loginConfig.Instance),
                Uri.EscapeUriString(loginConfig.Company));

            // BaseAddresses[0] in the log line below is the single Uri given to this constructor.
            ServiceHost serviceHost = new ServiceHost(typeof(AldeLinFunctionsWindows), new Uri(mNServiceUri));
            serviceHost.Open();
            AldeLin.Utils.Trace.LogInfo(string.Format("Service for Windows is running under {0}... Press ENTER to STOP", serviceHost.BaseAddresses[0].AbsoluteUri));
            Console.ReadLine();
            serviceHost.Close();
        }

        /// <summary>
        /// Hosts AldeLinFunctionsiOS in the same way as the two methods above. Console.ReadLine
        /// blocks the run until ENTER; Close then stops the service, and Main's finally writes the
        /// summary.
        /// </summary>
        private static void StartMACAddressTestiOS(LoginConfiguration loginConfig)
        {
            string mNServiceUri = string.Format("{0}://{1}/{2}/WS/{3}/Codeunit/AldeLinFunctions",
                loginConfig.SSL ? "https" : "http",
                loginConfig.Server,
                Uri.EscapeUriString(loginConfig.Instance),
                Uri.EscapeUriString(loginConfig.Company));

            ServiceHost serviceHost = new ServiceHost(typeof(AldeLinFunctionsiOS), new Uri(mNServiceUri));
            serviceHost.Open();
            AldeLin.Utils.Trace.LogInfo(string.Format("Service for iOS is running under {0}... Press ENTER to STOP", serviceHost.BaseAddresses[0].AbsoluteUri));
            Console.ReadLine();
            serviceHost.Close();
        }
    }
}
