/*
 * Starts background synchronization with an interval chosen from the general client type and the
 * per-login settings. If background sync is enabled for this login and a last sync time was
 * stored, it then resumes from that time and clears the stored value.
 */
using AldeLin.Model.Configuration;
using AldeLin.Utils;

namespace AldeLin.Synchronization
{
    public static class BackgroundSynchronizerHelper
    {
        public static void Start()
        {
            // Stays 0 when the client type matches none of the branches below, and that 0 is
            // passed to Start as is.
            var interval = 0;

            BackgroundSyncClientType bsct = SessionManager.Instance.GeneralSetting.BackgroundSyncClientType;
            // The per-login interval (default 5) applies for OnByAutoOnlineOffline, or for
            // ByClient only when the user's BGSyncEnabled flag is set.
            if (bsct == BackgroundSyncClientType.OnByAutoOnlineOffline 
                || (bsct == BackgroundSyncClientType.ByClient && SessionManager.Instance.SettingsByLogin.LoadSettingBool("BGSyncEnabled", false)))
            {
                interval = SessionManager.Instance.SettingsByLogin.LoadSettingInt("BGSyncInterval", 5);
            }
            else if (bsct == BackgroundSyncClientType.On)
            {
                interval = SessionManager.Instance.GeneralSetting.BackgroundSyncronizationInterval;
            }
            
            BackgroundSynchronizer.Instance.Start(interval);

            var lastBackgroundSyncTime = SessionManager.Instance.SettingsByLogin.LoadSettingDateTime("LastBackgroundSyncTime");
            if (SessionManager.Instance.SettingsByLogin.LoadSettingBool("BGSyncEnabled", false) &&
                lastBackgroundSyncTime != System.DateTime.MinValue)
            {
                BackgroundSynchronizer.Instance.StartFromRestore(lastBackgroundSyncTime);
                // Resetting the stored time to DateTime.MinValue makes the check above fail on the
                // next Start, so a given stored time is restored only once.
                SessionManager.Instance.SettingsByLogin.SaveSetting("LastBackgroundSyncTime", System.DateTime.MinValue);
            }
        }
    }
}
