/*
 * Holds general client settings: offline admin, GPS, background sync, connection monitoring and
 * mode, and whether passwords may be saved.
 */
namespace AldeLin.Model.Configuration
{
    public class GeneralSetting
    {
        public bool OfflineAdminEnabled { get; set; }
        public GPSSetting GPS { get; set; }
        public BackgroundSyncClientType BackgroundSyncClientType { get; set; }
        public int BackgroundSyncronizationInterval { get; set; }

		public bool IsConnectionStateMonitoringSetByClient { get; set; }
        public int ConnectionStateMonitoringInterval { get; set; }
        public bool IsConnectionModeSetByClient { get; set; }
        public ConnectionMode ConnectionMode { get; set; }
        /// <summary>
        /// Nullable, unlike ConnectionMode, so an unset value can be told apart from a set one.
        /// </summary>
        public ConnectionMode? ConnectionModeNAV { get; set; }
        public bool SavePasswordEnabled { get; set; }

        /// <summary>
        /// Until set otherwise, the client chooses the connection mode and monitoring, the mode
        /// starts as OnlineOffline and saving passwords is allowed.
        /// </summary>
        public GeneralSetting()
        {
            IsConnectionModeSetByClient = true;
            IsConnectionStateMonitoringSetByClient = true;
            ConnectionMode = ConnectionMode.OnlineOffline;
            SavePasswordEnabled = true;
        }
    }
}
