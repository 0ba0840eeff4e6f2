namespace AldeLin.Settings
{
    /// <summary>
    /// Carries the connection and background sync options into the settings screen. The *Enabled
    /// flags decide whether a setting is offered at all; the *On flags and the intervals hold its
    /// current value.
    /// </summary>
    public class ConnectionSettingParam
    {
        /// <summary>
        /// BackgroundSyncEnabled
        /// </summary>
        public bool BackgroundSyncEnabled { get; set; }
        /// <summary>
        /// BackgroundSyncOn
        /// </summary>
        public bool BackgroundSyncOn { get; set; }
        /// <summary>
        /// BackgroundSyncIntervalEnabled
        /// </summary>
        public bool BackgroundSyncIntervalEnabled { get; set; }
        /// <summary>
        /// BackgroundSyncInterval
        /// </summary>
        public int BackgroundSyncInterval { get; set; }
        /// <summary>
        /// AutoOnlineOfflineEnabled
        /// </summary>
        public bool AutoOnlineOfflineEnabled { get; set; }
        /// <summary>
        /// AutoOnlineOfflineOn
        /// </summary>
        public bool AutoOnlineOfflineOn { get; set; }
        /// <summary>
        /// ConnectionStateEnabled
        /// </summary>
        public bool ConnectionStateEnabled { get; set; }
        /// <summary>
        /// ChangeLogCleanUpInterval
        /// </summary>
        public int ChangeLogCleanUpInterval { get; set; }
    }
}
