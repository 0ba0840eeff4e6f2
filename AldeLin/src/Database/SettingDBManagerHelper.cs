/*
 * Stores and reads named settings as strings through an ISettingDBManagerHelper, with int, ulong,
 * bool and DateTime overloads layered on the string SaveSetting and LoadSetting. Saving is an
 * upsert: Update runs first and Insert only when it returns false. Loads and deletes build SQL
 * text from the manager's TableName and the setting name with its apostrophes doubled. The string
 * save, load and both clear methods take one per-instance lock, so calls on the same helper do not
 * interleave.
 */
using System;
using GalaSoft.MvvmLight.Messaging;
using System.Linq; 

namespace AldeLin.Database
{
	public class SettingDBManagerHelper 
	{
		#region Private Consts
        /// <summary>
        /// Used only when a stored date value contains a space; SaveSetting(DateTime) writes tick
        /// counts.
        /// </summary>
        const string TIME_FORMAT = "yyyy.MM.dd HH:mm:ss";

        static private byte[] iv = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        static private byte[] key = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
		#endregion

		#region Private Members

        private ISettingDBManagerHelper _SettingDbManager;
        
        /// <summary>
        /// Monitor locks are re-entrant, so SaveSetting(DateTime) can call ClearSetting or
        /// SaveSetting(string) while already holding this one.
        /// </summary>
        private Object _Lock = new Object();
		#endregion

		#region Constructor

		public SettingDBManagerHelper(ISettingDBManagerHelper settingDbManager)
		{
            _SettingDbManager = settingDbManager;
		}

		#endregion

		#region Private Methods

        /// <summary>
        /// Turns each "''" back into "'", undoing Encrypt; null and empty pass through.
        /// </summary>
        private string Decrypt(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            return value.Replace("''", "'");
        }

        /// <summary>
        /// Doubles every apostrophe; null and empty pass through.
        /// </summary>
        private string Encrypt(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            return value.Replace("'", "''");
        }
		#endregion
		
		#region Methods

		public void SaveSetting(string name, string value)
		{
            lock (_Lock)
            {
                string val = Encrypt(value);
                if (!_SettingDbManager.Update(name, val))
                {
                    _SettingDbManager.Insert(name, val);
                }
            }
		}

		public string LoadSetting(string name)
		{
            lock (_Lock)
            {
                string val = _SettingDbManager.Select(GetLoadSelectSql(name));
                // A null from Select is returned as null. The typed loaders treat it like an empty
                // string and return their default.
                if (val == null) return null;
                return Decrypt(val); 
            }
		}

        /// <summary>
        /// DateTime.MinValue deletes the setting, which matches LoadSettingDateTime returning
        /// MinValue for a missing one. Other values are stored as UTC ticks; ToUniversalTime treats
        /// an Unspecified kind as local time.
        /// </summary>
        public void SaveSetting(string name, DateTime value)
        {
            lock (_Lock) {
                if (value == DateTime.MinValue)
                    ClearSetting(name);
                else
                    SaveSetting(name, value.ToUniversalTime().Ticks.ToString());
            }
        }
                
        public void SaveSetting(string name, int value)
        {
            SaveSetting(name, value.ToString());
        }

        public void SaveSetting(string name, ulong value)
        {
            SaveSetting(name, value.ToString());
        }

        public void SaveSetting(string name, bool value)
        {
            SaveSetting(name, value.ToString());
        }

        /// <summary>
        /// A missing or empty value gives defaultValue; any other text goes to int.Parse, which
        /// throws on non-numeric input.
        /// </summary>
        public int LoadSettingInt(string name, int defaultValue)
        {
            string result = LoadSetting(name);
            if (!string.IsNullOrEmpty(result))
            {
                return int.Parse(result);
            }
            else return defaultValue;
        }

        /// <summary>
        /// -1 is returned when the setting is missing or empty.
        /// </summary>
        public int LoadSettingInt(string name)
        {
            return LoadSettingInt(name, -1); 
        }

        /// <summary>
        /// 0 is returned when the setting is missing or empty.
        /// </summary>
        public ulong LoadSettingULong(string name)
        {
            return LoadSettingULong(name, 0); 
        }

        public ulong LoadSettingULong(string name, ulong defaultValue)
        {
            string result = LoadSetting(name);
            if (!string.IsNullOrEmpty(result)) {

                return ulong.Parse(result);
            } else return defaultValue;
        }

        public bool LoadSettingBool(string name)
        {
            return LoadSettingBool(name,false);
        }

        public bool LoadSettingBool(string name, bool defaultValue)
        {
            string result = LoadSetting(name);
            if (!string.IsNullOrEmpty(result))
            {
                // bool.Parse accepts "True" and "False" in any case, as bool.ToString writes them,
                // and throws on other text.
                return bool.Parse(result);
            }
            else return defaultValue;
        }

        public DateTime LoadSettingDateTime(string name)
        {
            string result = LoadSetting(name);
            if (string.IsNullOrEmpty(result))
                return DateTime.MinValue;
            // A space marks a value in TIME_FORMAT text, which the manager converts. Otherwise the
            // text is a tick count read back as a UTC DateTime; for example, "0" gives a value
            // equal to DateTime.MinValue.
            if (result.Contains(" "))
                return _SettingDbManager.StringToDate(result, TIME_FORMAT);
            else
			    return new DateTime(long.Parse(result), DateTimeKind.Utc);
        }        

        public void ClearSetting(string name)
        {
            lock (_Lock) {

                _SettingDbManager.RunSql(GetClearDeleteSql(name));
            }
        }

        public void ClearSettingStartsWith(string name)
        {
            lock (_Lock) {

                _SettingDbManager.RunSql(GetClearStartsWithDeleteSql(name));
            }
        }

        /// <summary>
        /// Doubling apostrophes keeps the name inside its quoted SQL literal; null is returned
        /// unchanged.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }

        private string GetLoadSelectSql(string name)
        {
            return string.Format("SELECT Value FROM {0} WHERE Name = '{1}'", _SettingDbManager.TableName, EscapeSqlLiteral(name));
        }

        private string GetClearDeleteSql(string name)
        {
            return string.Format("DELETE FROM {0} WHERE Name='{1}'", _SettingDbManager.TableName, EscapeSqlLiteral(name));
        }

        private string GetClearStartsWithDeleteSql(string name)
        {
            // string.Format treats only braces specially, so "%%" reaches SQL as is and acts like
            // one "%", matching every name that starts with the prefix. Under LIKE, an "_" in the
            // prefix also matches any single character.
            return string.Format("DELETE FROM {0} WHERE Name LIKE '{1}%%'", _SettingDbManager.TableName, EscapeSqlLiteral(name));
        }

		#endregion		
	}
}
