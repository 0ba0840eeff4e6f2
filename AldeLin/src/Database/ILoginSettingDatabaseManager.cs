/*
 * Declares a login-level settings store that is separate from the per-database facade. It holds
 * named settings with typed and defaulted loaders, user info, theme colors, GPS positions and a
 * GeneralSetting object, and it has file path helpers. Initialize and GetFilePath take an
 * inCurrent flag, while GetOldFilePath takes none.
 */
using System;
using System.Collections.Generic;
using AldeLin.Model.Configuration;
using AldeLin.GPSTracking;
using AldeLin.Utils;

namespace AldeLin.Database
{
    public interface ILoginSettingDatabaseManager : IDisposable
    {
        void Initialize();
        void Initialize(bool inCurrent);
        String GetOldFilePath();
        String GetFilePath(bool inCurrent);
        String LoadSetting(String name);
        String LoadSetting(String name, String defaultValue);
        void SaveSetting(String name, String value);
        void SaveSetting(String name, DateTime value);
        void SaveSetting(String name, int value);
        void SaveSetting(String name, bool value);
        int LoadSettingInt(String name);
        int LoadSettingInt(String name, int defaultValue);
        bool LoadSettingBool(String name);
        bool LoadSettingBool(String name, bool defaultValue);
        DateTime LoadSettingDateTime(String name);

        /// <summary>
        /// Clears settings by a name prefix that is passed in as rememberId.
        /// </summary>
        void ClearSettingStartsWith(string rememberId);

        void InsertUserInfo(Dictionary<String, String> userInfos);
        void DeleteAllUserInfo();
        Dictionary<string, string> GetUserInfo();
        void InsertThemeColors(List<MNThemeColor> colors);
        void InsertGPSTrackingPosition(GPSTrackingPosition pos);
        IList<GPSTrackingPosition> GetGPSTrackingPositions(DateTime to);
        void DeleteGPSTrackingPositions(DateTime to);
        GPSTrackingPosition GetLastGPSLocation();
        void SaveGeneralSetting(GeneralSetting generalSetting);
        GeneralSetting LoadGeneralSetting();
        void CloseDb();
        /// <summary>
        /// keepConnection lets the caller close the database while asking to keep its connection;
        /// the parameterless form makes no such request.
        /// </summary>
        void CloseDb(bool keepConnection);

        
    }
}
