/*
 * Maps the GeneralSetting part of the init-config response onto a GeneralSetting object: the
 * offline admin flag, GPS thresholds, background sync type and interval, connection status
 * monitoring, login connection mode and password saving. Absent values fall back to defaults, and
 * -1 stands for any GPS value that was not sent. An auto online/offline connection mode also
 * adjusts the background sync type and may store a default monitoring interval in the per-login
 * settings through SessionManager, so parsing has that side effect. Any failure, including a null
 * input element, becomes an InvalidSOAPException.
 */
namespace AldeLin.WebService.Parser
{
    using AldeLin.Model.Configuration;
    using AldeLin.Utils;
    using AldeLin.WebService.Exceptions;
    using System;
    using System.Xml.Linq;

    public class GeneralSettingParser
    {
        private static string NAMESPACE = "urn:microsoft-dynamics-nav/xmlports/AldeLinInitConfig";
        private static string TAG_GENERAL_SETTING = "GeneralSetting";
        private static string TAG_OFFLINE_ADMIN = "OfflineAdminEnabled";
        private static string TAG_GPS = "GPS";
        private static string TAG_MIN_DISTANCE = "MinDistance";
        private static string TAG_MIN_TIME_INTERVAL = "MinTimeInterval";
        private static string TAG_UPLOAD_INTERVAL = "UploadInterval";
        private static string TAG_BACKGROUND_SYNC_CLIENT_TYPE = "BackgroundSynchronization";
        private static string TAG_BACKGROUND_SYNC_INTERVAL = "BackgroundSynchronizationFreqMin";
        private static string TAG_CONNECTION_STATUS_MONITORING = "ConnectionStatusMonitoring";
        private static string CONNECTION_STATUS_MONITORING_BY_CLIENT = "By Client";
        private static string TAG_CONNECTION_MODE = "LoginMode";
        private static string CONNECTION_MODE_BY_CLIENT = "By Client";

        private static string TAG_SAVE_PASSWORD_ENABLED = "SavePasswordEnabled";

        public static GeneralSetting Parse(XElement soap)
        {
            // Each GPS value starts at -1 and keeps it when its child element is missing.
            GeneralSetting settings = new GeneralSetting();
            settings.GPS = new GPSSetting();
            settings.GPS.MinimumDistance = -1;
            settings.GPS.MinimumTimeInterval = -1;
            settings.GPS.UploadInterval = -1;

            try
            {
                XElement generalSetting = soap.Element(XName.Get(TAG_GENERAL_SETTING, NAMESPACE));
                // With no GeneralSetting element, the returned object keeps the GPS -1 values and
                // the constructor defaults.
                if (generalSetting == null)
                {
                    return settings;
                }

                bool? offlineAdmin = (bool?)generalSetting.Element(XName.Get(TAG_OFFLINE_ADMIN, NAMESPACE));
                // A missing OfflineAdminEnabled means false; a value that is present but not a
                // valid boolean throws and is wrapped.
                settings.OfflineAdminEnabled = offlineAdmin ?? false;

                XElement GPSSetting = generalSetting.Element(XName.Get(TAG_GPS, NAMESPACE));
                // An absent GPS element is read as an empty one, so the GPS values keep -1 and the
                // background sync, connection and save-password settings that follow are still read.
                if (GPSSetting == null)
                {
                    GPSSetting = new XElement(XName.Get(TAG_GPS, NAMESPACE));
                }

                // Each GPS value is overwritten only when its element exists; non-numeric text
                // throws.
                int? minDistance = (int?)GPSSetting.Element(XName.Get(TAG_MIN_DISTANCE, NAMESPACE));
                if (minDistance != null)
                {
                    settings.GPS.MinimumDistance = (int)minDistance;                    
                }

                int? minTimeInterval = (int?)GPSSetting.Element(XName.Get(TAG_MIN_TIME_INTERVAL, NAMESPACE));
                if (minTimeInterval != null)
                {
                    settings.GPS.MinimumTimeInterval = (int)minTimeInterval;
                }

                int? uploadInterval = (int?)GPSSetting.Element(XName.Get(TAG_UPLOAD_INTERVAL, NAMESPACE));
                if (uploadInterval != null)
                {
                    settings.GPS.UploadInterval = (int)uploadInterval;
                }

                string backgroundSyncClientTypeStr = (string)generalSetting.Element(XName.Get(TAG_BACKGROUND_SYNC_CLIENT_TYPE, NAMESPACE));
                if (!String.IsNullOrEmpty(backgroundSyncClientTypeStr))
                {
                    // Spaces are removed and case is ignored before matching an enum member name,
                    // so "By Client" becomes "ByClient" and matches
                    // BackgroundSyncClientType.ByClient; an unknown name throws ArgumentException.
                    settings.BackgroundSyncClientType =
                        (BackgroundSyncClientType)Enum.Parse(typeof(BackgroundSyncClientType), backgroundSyncClientTypeStr.Replace(" ", ""), true);
                }


                // The string is read only to reject an empty element, which the int? cast below
                // would fail to convert; the value itself is then read again as int?.
                string backgroundSyncIntervalStr = (string)generalSetting.Element(XName.Get(TAG_BACKGROUND_SYNC_INTERVAL, NAMESPACE));
                if (!String.IsNullOrEmpty(backgroundSyncIntervalStr))
                {
                    int? backgroundSyncIntervalValue = (int?)generalSetting.Element(XName.Get(TAG_BACKGROUND_SYNC_INTERVAL, NAMESPACE));
                    if (backgroundSyncIntervalValue != null)
                    {
                        settings.BackgroundSyncronizationInterval = (int)backgroundSyncIntervalValue;
                    }
                }

                string connectionStatusMonitoringStr = (string)generalSetting.Element(XName.Get(TAG_CONNECTION_STATUS_MONITORING, NAMESPACE));
                if (!String.IsNullOrEmpty(connectionStatusMonitoringStr))
                {
                    // Only the exact text "By Client" leaves monitoring to the client, and the
                    // comparison is case-sensitive. Any other text is passed through
                    // StringHelper.GetNumber and int.Parse, which throws if the result is not an
                    // integer.
                    if (connectionStatusMonitoringStr != CONNECTION_STATUS_MONITORING_BY_CLIENT)
                    {
                        settings.IsConnectionStateMonitoringSetByClient = false;
                        settings.ConnectionStateMonitoringInterval = int.Parse(StringHelper.GetNumber(connectionStatusMonitoringStr));
                    }
                }

                String connectionModeStr = (string)generalSetting.Element(XName.Get(TAG_CONNECTION_MODE, NAMESPACE));
                if (!String.IsNullOrEmpty(connectionModeStr))
                {
                    if (connectionModeStr != CONNECTION_MODE_BY_CLIENT)
                    {
                        settings.IsConnectionModeSetByClient = false;
                        // Spaces and slashes are stripped before the case-insensitive enum match,
                        // so text such as "Auto Online/Offline" is matched as "AutoOnlineOffline".
                        settings.ConnectionModeNAV = (ConnectionMode)Enum.Parse(typeof(ConnectionMode), connectionModeStr.Replace(" ", "").Replace("/", ""), true);
                        // This step needs BackgroundSyncClientType to have been parsed already:
                        // only a ByClient value is switched to OnByAutoOnlineOffline, so any other
                        // type sent by the server is kept.
                        if (ConnectionModeHelper.IsConnectionModeAutoOnlineOffline(settings.ConnectionModeNAV.Value))
                        {
                            if (settings.BackgroundSyncClientType == BackgroundSyncClientType.ByClient)
                            {
                                settings.BackgroundSyncClientType = BackgroundSyncClientType.OnByAutoOnlineOffline;
                            }

                            if (settings.IsConnectionStateMonitoringSetByClient)
                            {
                                // When monitoring is left to the client and the stored per-login
                                // interval is 0 or less, 10 is saved there as the default.
                                if (SessionManager.Instance.SettingsByLogin.LoadSettingInt("ConnMonitoringInterval") <= 0)
                                {
                                    SessionManager.Instance.SettingsByLogin.SaveSetting("ConnMonitoringInterval", 10);
                                }
                            }
                        }
                    }
                }

                bool? savePasswordEnabled = (bool?)generalSetting.Element(XName.Get(TAG_SAVE_PASSWORD_ENABLED, NAMESPACE));
                // Unlike the offline admin flag, a missing SavePasswordEnabled defaults to true.
                settings.SavePasswordEnabled = savePasswordEnabled ?? true;

                return settings;
            }
            catch (Exception ex)
            {
                throw new InvalidSOAPException(ex);
            }
        }
    }


}
