/*
 * Persists per-login configuration as named settings through an ILoginSettingDatabaseManager.
 * Theme colors are stored one setting per color under ThemeManager.SETTING_PREFIX. A
 * GeneralSetting is flattened into keys that all begin with "GeneralSetting" and rebuilt from
 * them. Both writers clear their whole key prefix first, so keys not written again disappear.
 * LoadGeneralSetting must use the same key names as SaveGeneralSetting, or a stored value is
 * silently not found.
 */
using System;
using System.Collections.Generic;
using AldeLin.Model.Configuration;
using AldeLin.Utils;

namespace AldeLin.Database
{
    public class LoginSettingDatabaseHelper
	{
		#region Private Members
        
        private ILoginSettingDatabaseManager _LoginSettingDBManager;
		
		#endregion

		#region Constructor

		public LoginSettingDatabaseHelper(ILoginSettingDatabaseManager iLoginSettingDatabesManager)
		{
			_LoginSettingDBManager = iLoginSettingDatabesManager;
		}

		#endregion

		#region Methods

        /// <summary>
        /// Replaces all theme colors. After initializing the manager, every prefixed setting is
        /// deleted and each color is saved under the prefix plus its Name, using
        /// ThemeManager.GetColorvalue. A null list leaves no theme settings stored.
        /// </summary>
        public void InsertThemeColors(List<MNThemeColor> colors)
		{
			_LoginSettingDBManager.Initialize();
			
            _LoginSettingDBManager.ClearSettingStartsWith(ThemeManager.SETTING_PREFIX);
            if (colors != null)
            {
                foreach (MNThemeColor color in colors)
                {
                    _LoginSettingDBManager.SaveSetting(ThemeManager.SETTING_PREFIX + color.Name, ThemeManager.GetColorvalue(color));
                }
            }
        
            // Runs after the writes in every case, including a null list, so ThemeManager.Instance
            // is rebuilt from SessionManager.Instance.SettingsByLogin once the new colors are
            // saved.
            ThemeManager.Instance.Initialize(SessionManager.Instance.SettingsByLogin); 
		}

        /// <summary>
        /// generalSetting and its GPS must be non-null, because their members are read without
        /// checks. BackgroundSyncClientType is stored as its enum name and ConnectionMode as its
        /// integer value, the forms LoadGeneralSetting reads back.
        /// </summary>
        public void SaveGeneralSetting(GeneralSetting generalSetting)
        {
            // Clearing first drops any older "GeneralSetting..." keys that this method no longer
            // writes.
            _LoginSettingDBManager.ClearSettingStartsWith("GeneralSetting");

            _LoginSettingDBManager.SaveSetting("GeneralSetting_OfflineAdminEnabled", generalSetting.OfflineAdminEnabled);
            _LoginSettingDBManager.SaveSetting("GeneralSetting_GPS_MinimumDistance", generalSetting.GPS.MinimumDistance);
            _LoginSettingDBManager.SaveSetting("GeneralSetting_GPS_MinimumTimeInterval", generalSetting.GPS.MinimumTimeInterval);
            _LoginSettingDBManager.SaveSetting("GeneralSetting_GPS_UploadInterval", generalSetting.GPS.UploadInterval);
            _LoginSettingDBManager.SaveSetting("GeneralSetting_BGSync_Client_Type", generalSetting.BackgroundSyncClientType.ToString());
            _LoginSettingDBManager.SaveSetting("GeneralSetting_BGSync_Interval", generalSetting.BackgroundSyncronizationInterval);
            
            _LoginSettingDBManager.SaveSetting("GeneralSetting_ConnMonitoringSetByClient", generalSetting.IsConnectionStateMonitoringSetByClient);
            _LoginSettingDBManager.SaveSetting("GeneralSetting_ConnMonitoringInterval", generalSetting.ConnectionStateMonitoringInterval);

            _LoginSettingDBManager.SaveSetting("GeneralSetting_ConnModeSetByClient", generalSetting.IsConnectionModeSetByClient);
            _LoginSettingDBManager.SaveSetting("GeneralSetting_ConnMode", (int)generalSetting.ConnectionMode);
        }


        /// <summary>
        /// A fresh GPSSetting is always created, so GPS is never null in the result.
        /// </summary>
        public GeneralSetting LoadGeneralSetting()
        {
            GeneralSetting generalSetting = new GeneralSetting();

            generalSetting.OfflineAdminEnabled = _LoginSettingDBManager.LoadSettingBool("GeneralSetting_OfflineAdminEnabled");
            
            generalSetting.GPS = new AldeLin.Model.Configuration.GPSSetting();
            generalSetting.GPS.MinimumDistance = _LoginSettingDBManager.LoadSettingInt("GeneralSetting_GPS_MinimumDistance");
            generalSetting.GPS.MinimumTimeInterval = _LoginSettingDBManager.LoadSettingInt("GeneralSetting_GPS_MinimumTimeInterval");
            generalSetting.GPS.UploadInterval = _LoginSettingDBManager.LoadSettingInt("GeneralSetting_GPS_UploadInterval");
            generalSetting.BackgroundSyncronizationInterval = _LoginSettingDBManager.LoadSettingInt("GeneralSetting_BGSync_Interval");
            string bgSyncClType = _LoginSettingDBManager.LoadSetting("GeneralSetting_BGSync_Client_Type");
            // The client type is parsed case-insensitively, and only when stored; otherwise the
            // property keeps its default. Enum.Parse throws ArgumentException for a name that is
            // not a member.
            if (!string.IsNullOrEmpty(bgSyncClType))
                generalSetting.BackgroundSyncClientType = (BackgroundSyncClientType)Enum.Parse(typeof(BackgroundSyncClientType), bgSyncClType, true);

            // The raw string is read first to tell a missing key from a stored false; a missing
            // key means true.
            string connSetByClientSetting = _LoginSettingDBManager.LoadSetting("GeneralSetting_ConnMonitoringSetByClient");
            if (string.IsNullOrEmpty(connSetByClientSetting))
            {
                generalSetting.IsConnectionStateMonitoringSetByClient = true;
            }
            else
            {
                generalSetting.IsConnectionStateMonitoringSetByClient = _LoginSettingDBManager.LoadSettingBool("GeneralSetting_ConnMonitoringSetByClient");
            }
            
            generalSetting.ConnectionStateMonitoringInterval = _LoginSettingDBManager.LoadSettingInt("GeneralSetting_ConnMonitoringInterval");

            string modeSetByClientSetting = _LoginSettingDBManager.LoadSetting("GeneralSetting_ConnModeSetByClient");
            // Without the SetByClient key, both values fall back to true and OnlineOffline.
            // ConnMode is only read when that key exists, since SaveGeneralSetting writes both
            // keys together.
            if (string.IsNullOrEmpty(modeSetByClientSetting))
            {
                generalSetting.IsConnectionModeSetByClient = true;
                generalSetting.ConnectionMode = ConnectionMode.OnlineOffline;
            }
            else
            {
                generalSetting.IsConnectionModeSetByClient = _LoginSettingDBManager.LoadSettingBool("GeneralSetting_ConnModeSetByClient");
                // The stored integer is cast as is; a number outside the enum is not rejected.
                generalSetting.ConnectionMode = (ConnectionMode)_LoginSettingDBManager.LoadSettingInt("GeneralSetting_ConnMode");
            }

            return generalSetting;
        }
		#endregion
    }
}
