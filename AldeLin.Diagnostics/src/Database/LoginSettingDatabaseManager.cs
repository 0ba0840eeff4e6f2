/*
 * Gives one login configuration its own SQLite settings file and exposes the settings, user info,
 * theme colors, general settings and GPS positions stored in it. Initialize opens the connection,
 * builds the setting, user-info and GPS managers on that single connection and creates their
 * tables. The settings and user-info methods call Initialize first, so the file opens lazily on
 * first use. Every public operation runs under _Lock. CloseDb disposes the managers, clears the
 * initialized flag and closes the connection, so a later Initialize reopens the file, possibly at
 * the other location.
 */
using AldeLin.Database;
using AldeLin.GPSTracking;
using AldeLin.Login;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Utils;
using SQLite;
using System;
using System.Collections.Generic;

namespace AldeLin.Database
{
    public class LoginSettingDatabaseManager : TraceDBManagerBase, ILoginSettingDatabaseManager
    {
        #region locals
        /// <summary>
        /// Serializes all access to the shared connection and the three managers, including opening
        /// and closing them.
        /// </summary>
        Object _Lock = new object();
        LoginConfiguration _LoginConfiguration;
        /// <summary>
        /// Chooses where the file is opened: the current-config directory, or this login
        /// configuration's own directory.
        /// </summary>
        bool _IsCurrentConfig;
        private const string FILE_NAME = "_MN_AppSettings.sqlite";

        SettingDBManager _SettingDBManager;
        UserInfoDBManager _UserInfoDBManager;
        GPSTrackingDbManager _GPSTrackingDbManager;
        /// <summary>
        /// True once the connection is open and the tables exist; CloseManagers resets it so the
        /// next Initialize reopens the file.
        /// </summary>
        private bool _Initialized;

        #endregion

        #region Creation 

        public LoginSettingDatabaseManager(LoginConfiguration loginConfig, bool isCurrentConfig)
        {
            _LoginConfiguration = loginConfig;
            _IsCurrentConfig = isCurrentConfig;
        }

        public string GetOldFilePath()
        {
            // Unlike GetFilePath, this builds a bare file name from the configuration id, with no
            // directory.
            return "appsettings_" + _LoginConfiguration.GetId(true) + ".sqlite";
        }

        /// <summary>
        /// Both locations use the same file name and differ only in directory: the shared
        /// current-config directory, or the one LoginConfigurationManager derives for this
        /// configuration.
        /// </summary>
        public string GetFilePath(bool inCurrent)
        {
            if (inCurrent)
                return MNPlatform.Inst.SystemFileHelper.CombinePath(MNPlatform.Inst.FileHelper.GetCurrentConfigDirectory(), FILE_NAME);

            return MNPlatform.Inst.SystemFileHelper.CombinePath(LoginConfigurationManager.GetDirectoryPath(_LoginConfiguration), FILE_NAME);
        }

        public void Initialize()
        {
            Initialize(_IsCurrentConfig);
        }

        public void Initialize(bool inCurrent)
        {
            // The flag is stored even when already initialized, so a call with a different
            // location only takes effect after CloseDb has reset _Initialized.
            _IsCurrentConfig = inCurrent;
            if (_Initialized)
                return;

            string path = GetFilePath(_IsCurrentConfig);
            // The path is made absolute before the connection opens; _Connection is held by the
            // base class and shared with the managers below.
            OpenConnection(MNPlatform.Inst.SystemFileHelper.GetFullPath(path));

            _SettingDBManager = new SettingDBManager(_Connection);
            _UserInfoDBManager = new UserInfoDBManager(_Connection);
            _GPSTrackingDbManager = new GPSTrackingDbManager(_Connection);

            // The three managers share one connection, so their create statements are gathered
            // into one list and run through a single helper call.
            var sql = new List<string>();
            sql.AddRange(_SettingDBManager.GetCreateSQLs(null));
            sql.AddRange(_UserInfoDBManager.GetCreateSQLs(null));
            sql.AddRange(_GPSTrackingDbManager.GetCreateSQLs(null));

            var helper = new DatabaseHelper(_Connection);
            helper.CreateTables(sql.ToArray());

            // This is set only after the tables are created, so an exception while opening leaves
            // the manager uninitialized and the next call tries again.
            _Initialized = true;
        }
        #endregion

        #region LoadSetting, SaveSetting
        public string LoadSetting(string name)
        {
            lock (_Lock)
            {
                Initialize();

                string ret = _SettingDBManager.LoadSetting(name);
                return ret;
            }
        }

        public string LoadSetting(string name, string defaultValue)
        {
            lock (_Lock)
            {
                // Taking the lock again inside this method is allowed because C# locks are
                // reentrant for the same thread. An empty stored value is treated like a missing
                // one, so a stored "" returns defaultValue.
                string ret = LoadSetting(name);


                if (string.IsNullOrEmpty(ret))
                    return defaultValue;

                return ret;
            }
        }

        public void SaveSetting(string name, string value)
        {
            lock (_Lock)
            {
                Initialize();
                _SettingDBManager.SaveSetting(name, value);
            }
        }

        private void ClearSetting(string name)
        {
            lock (_Lock)
            {
                Initialize();

                _SettingDBManager.ClearSetting(name);
            }
        }

        public void SaveSetting(string name, DateTime value)
        {
            lock (_Lock)
            {
                {
                    Initialize();
                    _SettingDBManager.SaveSetting(name, value);
                }
            }
        }

        public void SaveSetting(string name, int value)
        {
            lock (_Lock)
            {
                {
                    Initialize();

                    _SettingDBManager.SaveSetting(name, value);
                }
            }
        }

        public void SaveSetting(string name, bool value)
        {
            lock (_Lock)
            {
                Initialize();
                _SettingDBManager.SaveSetting(name, value);
            }
        }

        public int LoadSettingInt(string name)
        {
            lock (_Lock)
            {
                Initialize();

                int ret = _SettingDBManager.LoadSettingInt(name);
                return ret;
            }
        }

        public int LoadSettingInt(string name, int defaultValue)
        {
            lock (_Lock)
            {
                Initialize();

                // Here the default is applied by the setting manager, not by the empty-string
                // check used in the string overload.
                int ret = _SettingDBManager.LoadSettingInt(name, defaultValue);
                return ret;
            }
        }

        public bool LoadSettingBool(string name)
        {
            lock (_Lock)
            {
                Initialize();

                bool ret = _SettingDBManager.LoadSettingBool(name);
                return ret;
            }
        }


        public bool LoadSettingBool(string name, bool defaultValue)
        {
            lock (_Lock)
            {
                Initialize();

                bool ret = _SettingDBManager.LoadSettingBool(name, defaultValue);
                return ret;
            }
        }

        public DateTime LoadSettingDateTime(string name)
        {
            lock (_Lock)
            {
                Initialize();

                DateTime ret = _SettingDBManager.LoadSettingDateTime(name);
                return ret;
            }
        }

        public void ClearSettingStartsWith(string rememberId)
        {
            lock (_Lock)
            {
                Initialize();
                _SettingDBManager.ClearSettingStartsWith(rememberId);
            }
        }
        #endregion

        #region UserInfo

        public void InsertUserInfo(Dictionary<string, string> userInfos)
        {
            lock (_Lock)
            {
                Initialize();

                _UserInfoDBManager.Insert(userInfos);
            }
        }

        public void DeleteAllUserInfo()
        {
            lock (_Lock)
            {
                Initialize();

                _UserInfoDBManager.DeleteAll();
            }
        }

        public Dictionary<string, string> GetUserInfo()
        {
            lock (_Lock)
            {
                Initialize();

                return _UserInfoDBManager.Get();
            }
        }

        #endregion

        #region Theme Color

        /// <summary>
        /// Insert Theme Color and Color Rules into database file
        /// </summary>
        public void InsertThemeColors(List<MNThemeColor> colors)
        {
            lock (_Lock)
            {
                // The helper receives this manager and runs while _Lock is held; this method does
                // not call Initialize itself.
                var helper = new LoginSettingDatabaseHelper(this);
                helper.InsertThemeColors(colors);
            }
        }

        #endregion

        #region General Settings

        public void SaveGeneralSetting(GeneralSetting generalSetting)
        {
            lock (_Lock)
            {
                var helper = new LoginSettingDatabaseHelper(this);
                helper.SaveGeneralSetting(generalSetting);
            }
        }

        public GeneralSetting LoadGeneralSetting()
        {
            lock (_Lock)
            {
                var helper = new LoginSettingDatabaseHelper(this);
                return helper.LoadGeneralSetting();
            }
        }
        #endregion
        #region GPS Tracking
        /// <summary>
        /// Unlike the settings and user-info methods, the GPS methods do not call Initialize. An
        /// earlier call must already have opened the database, since _GPSTrackingDbManager is only
        /// assigned there.
        /// </summary>
        public void InsertGPSTrackingPosition(GPSTrackingPosition pos)
        {
            lock (_Lock)
            {
                _GPSTrackingDbManager.InsertPosition(pos);
            }
        }

        public IList<GPSTrackingPosition> GetGPSTrackingPositions(DateTime to)
        {
            lock (_Lock)
            {
                return _GPSTrackingDbManager.GetPositions(to);
            }
        }

        public void DeleteGPSTrackingPositions(DateTime to)
        {
            lock (_Lock)
            {
                _GPSTrackingDbManager.DeletePositions(to);
            }
        }

        public GPSTrackingPosition GetLastGPSLocation()
        {
            lock (_Lock)
            {
                return _GPSTrackingDbManager.GetLastPosition();
            }
        }

        #endregion
        #region Close Db
        /// <summary>
        /// Disposes each manager that exists and nulls its field, returning true if at least one
        /// was disposed. With none open it returns false but still clears _Initialized.
        /// </summary>
        bool CloseManagers()
        {
            bool ret = false;

            if (_SettingDBManager != null)
            {
                _SettingDBManager.Dispose();
                _SettingDBManager = null;
                ret = true;
            }

            if (_UserInfoDBManager != null)
            {
                _UserInfoDBManager.Dispose();
                _UserInfoDBManager = null;
                ret = true;
            }

            if (_GPSTrackingDbManager != null)
            {
                _GPSTrackingDbManager.Dispose();
                _GPSTrackingDbManager = null;
                ret = true;
            }

            _Initialized = false;
            return ret;
        }

        public void CloseDb()
        {
            CloseDb(keepConnection: false);
        }

        /// <summary>
        /// The close runs under _Lock so it cannot interleave with a read or write; any error is
        /// logged and then rethrown to the caller.
        /// </summary>
        public void CloseDb(bool keepConnection)
        {
            try
            {
                lock (_Lock)
                {
                    CloseManagers();
                    CloseConnection();
                }
            }
            catch (Exception ex)
            {

                Trace.LogError(ex);
                throw;
            }
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            // The managers are released first, and then the base class disposes.
            CloseManagers();

            base.Dispose(disposing);
        }

    }
}
