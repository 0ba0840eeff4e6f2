/*
 * Tests how the connection mode is settled. The first test saves general settings through one
 * login-settings manager and reads them back through a new one. It also checks the client-chosen
 * defaults before any save, and that the GeneralSetting_Old entry is gone afterwards. The second
 * test replaces the shared test server with its own ErpServer process and rewrites its config.xml
 * with a different LoginMode before each login. It then logs in through ConfigurationDownloader to
 * see which mode the server imposes and which settings follow, and that a forced, conflicting
 * client mode fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using AldeLin.Database;
using AldeLin.Login;
using AldeLin.Model.Configuration;
using AldeLin.Utils;
using Xunit;

namespace AldeLin.Tests
{
    public class ConnectionModeTests
    {
        [Fact]
        public void GeneralSettingsAreKeptPerLoginAndDefaultToAModeTheClientChooses()
        {
            using (new TestHost())
            {
                var login = new LoginConfiguration { ConfigurationName = "T" };
                using (var settings = MNPlatform.Inst.CreateLoginSettingDBManager(login, true))
                {
                    // Before anything is saved, the defaults leave both choices to the client,
                    // with OnlineOffline as the mode.
                    var never = settings.LoadGeneralSetting();
                    Assert.True(never.IsConnectionModeSetByClient && never.IsConnectionStateMonitoringSetByClient);
                    Assert.Equal(ConnectionMode.OnlineOffline, never.ConnectionMode);
                    // Saved first so the check at the end can show that SaveGeneralSetting removes
                    // this key.
                    settings.SaveSetting("GeneralSetting_Old", "x");
                    settings.SaveGeneralSetting(new GeneralSetting
                    {
                        GPS = new GPSSetting { MinimumDistance = 5, MinimumTimeInterval = 6, UploadInterval = 7 }, OfflineAdminEnabled = true,
                        BackgroundSyncClientType = BackgroundSyncClientType.OnByAutoOnlineOffline, BackgroundSyncronizationInterval = 15,
                        IsConnectionStateMonitoringSetByClient = false, ConnectionStateMonitoringInterval = 20,
                        IsConnectionModeSetByClient = false, ConnectionMode = ConnectionMode.StrictAutoOnlineOffline
                    });
                }
                // A second manager for the same login reads back what the first saved, so these
                // values outlive the first manager.
                using (var settings = MNPlatform.Inst.CreateLoginSettingDBManager(login, true))
                {
                    var s = settings.LoadGeneralSetting();
                    Assert.Equal("True:5:6:7:OnByAutoOnlineOffline:15:False:20:False:StrictAutoOnlineOffline", string.Join(":", s.OfflineAdminEnabled, s.GPS.MinimumDistance, s.GPS.MinimumTimeInterval,
                        s.GPS.UploadInterval, s.BackgroundSyncClientType, s.BackgroundSyncronizationInterval, s.IsConnectionStateMonitoringSetByClient, s.ConnectionStateMonitoringInterval,
                        s.IsConnectionModeSetByClient, s.ConnectionMode));
                    Assert.Null(settings.LoadSetting("GeneralSetting_Old"));
                }
            }
        }

        [Fact]
        public void TheServersLoginModeDecidesTheModeUnlessTheClientForcesItsOwn()
        {
            using (var run = new DiagnosticsRun())
            using (var host = new TestHost())
            {
                // The shared server is stopped so the test's own ErpServer can listen on the same
                // port and read the same data folder, whose config.xml the test rewrites.
                run.StopServer();
                string data = run.ServerData;
                string config = File.ReadAllText(Path.Combine(data, "config.xml"));
                var listening = new ManualResetEvent(false);
                using (Process server = run.Start("ErpServer.exe", run.Port.ToString(), data))
                {
                    server.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.Contains("listening")) listening.Set(); };
                    server.BeginOutputReadLine();
                    listening.WaitOne(10000);
                    // The login view mock is looked up by name in DatabaseManager's assembly and
                    // created by reflection.
                    var view = (IProgressView)Activator.CreateInstance(typeof(DatabaseManager).Assembly.GetType("AldeLin.Diagnostics.LoginViewMock"));
                    Func<string, CurrentConnectionMode, bool, CurrentConnectionMode> login = (loginMode, requested, forced) =>
                    {
                        // Each login starts from the original config and adds one GeneralSetting
                        // with the given LoginMode before <UserInfo />, so modes from earlier
                        // logins never pile up.
                        File.WriteAllText(Path.Combine(data, "config.xml"), config.Replace("<UserInfo />", "<GeneralSetting><GPS /><LoginMode>" + loginMode + "</LoginMode></GeneralSetting><UserInfo />"));
                        CurrentConnectionMode mode;
                        bool cancelled;
                        new ConfigurationDownloader(view, host.Login(run.Port, "diag", "diag-pass"), null).Login(
                            new LoginInfo(requested == CurrentConnectionMode.Online ? LoginGoal.LoginOnline : LoginGoal.LoginOffline, requested, true, ConnectionMode.OnlineOffline, forced, false), out mode, out cancelled);
                        return mode;
                    };
                    try
                    {
                        // By Client keeps the mode the client asked for, and no server connection
                        // mode is recorded.
                        Assert.Equal(CurrentConnectionMode.Offline, login("By Client", CurrentConnectionMode.Offline, false));
                        Assert.Null(SessionManager.Instance.GeneralSetting.ConnectionModeNAV);
                        // A server mode overrides the requested one when the client does not force
                        // its own.
                        Assert.Equal(CurrentConnectionMode.Offline, login("Offline", CurrentConnectionMode.Online, false));
                        Assert.Equal(CurrentConnectionMode.AutoOnlineOffline, login("Auto Online/Offline", CurrentConnectionMode.Online, false));
                        // The auto mode also switches background sync to OnByAutoOnlineOffline and
                        // stores a monitoring interval of 10.
                        Assert.Equal(BackgroundSyncClientType.OnByAutoOnlineOffline, SessionManager.Instance.GeneralSetting.BackgroundSyncClientType);
                        Assert.Equal(10, SessionManager.Instance.SettingsByLogin.LoadSettingInt("ConnMonitoringInterval"));
                        // With forced set, a server mode that differs from the request makes the
                        // login throw with this message.
                        Assert.Contains("Other connection mode received from server: Offline", Record.Exception(() => login("Offline", CurrentConnectionMode.Online, true)).ToString());
                    }
                    finally
                    {
                        // The server is killed in finally so a failed assertion does not leave it
                        // running.
                        server.Kill();
                    }
                }
            }
        }
    }
}
