/*
 * Stores named settings as text in a Setting table with Name as primary key. All the public Load
 * and Save overloads forward to a SettingDBManagerHelper. That helper calls back through the
 * explicit ISettingDBManagerHelper members for the actual update, insert, raw SQL and single-value
 * select, and through DateToString and StringToDate for date text. The manager either opens its
 * own file and creates the table, or shares a connection whose tables the caller creates.
 */
namespace AldeLin.Database
{
    using AldeLin.Utils;
    using SQLite;
    using System;
    using System.Linq;

    public class SettingDBManager : SimpleDBManagerBase, ISettingDBManagerTransaction<object>, ISettingDBManager, ISettingDBManagerHelper
    {
        #region Init

        public string TableName { get { return "Setting"; } }

        /// <summary>
        /// Because it opens a private file, this constructor must create the table itself before
        /// the helper is built.
        /// </summary>
        protected SettingDBManager(string fileName)
            : base(fileName)
        {
            var helper = new DatabaseHelper(_Connection);

            helper.CreateTables(GetCreateSQLs(null));

            _Helper = new SettingDBManagerHelper(this);
        }

        /// <summary>
        /// With a shared connection no table is created here; the owner, such as
        /// LoginSettingDatabaseManager, runs GetCreateSQLs before use.
        /// </summary>
        public SettingDBManager(SQLiteConnection connection)
            : base(connection)
        {
            _Helper = new SettingDBManagerHelper(this);
        }


        public static ISettingDBManager Create()
        {
            // The relative name is resolved to a full path by the platform file helper, giving a
            // file separate from the per-login settings file.
            return new SettingDBManager(MNPlatform.Inst.SystemFileHelper.GetFullPath("appsettings.sqlite"));
        }

        #endregion

        private SettingDBManagerHelper _Helper;

        #region Create SQLs
        public string[] GetCreateSQLs(string dbTypePostFix)
        {
            // IF NOT EXISTS keeps existing rows when this statement runs again each time the file
            // is opened.
            return new string[] { "CREATE TABLE IF NOT EXISTS [Setting] ([Name] TEXT, [Value] TEXT, PRIMARY KEY ([Name]))" };
        }
        #endregion

        #region GetTableName
        public string[] GetTableNames(string dbTypePostFix)
        {
            return new string[] { "Setting" };
        }
        #endregion

        #region LoadSetting, SaveSetting
        public string LoadSetting(string name)
        {
            return _Helper.LoadSetting(name);
        }

        public void SaveSetting(string name, string value)
        {
            _Helper.SaveSetting(name, value);
        }

        public void ClearSetting(string name)
        {
            _Helper.ClearSetting(name);
        }

        public void ClearSettingStartsWith(string name)
        {
            _Helper.ClearSettingStartsWith(name);
        }

        public void SaveSetting(string name, DateTime value)
        {
            _Helper.SaveSetting(name, value);
        }

        public void SaveSetting(string name, int value)
        {
            _Helper.SaveSetting(name, value);
        }

        public void SaveSetting(string name, ulong value)
        {
            _Helper.SaveSetting(name, value);
        }

        public void SaveSetting(string name, bool value)
        {
            _Helper.SaveSetting(name, value);
        }

        public int LoadSettingInt(string name, int defaultValue)
        {
            return _Helper.LoadSettingInt(name, defaultValue);
        }

        public int LoadSettingInt(string name)
        {
            return _Helper.LoadSettingInt(name);
        }

        public ulong LoadSettingULong(string name)
        {
            return _Helper.LoadSettingULong(name);
        }

        public bool LoadSettingBool(string name)
        {
            return _Helper.LoadSettingBool(name);
        }

        public bool LoadSettingBool(string name, bool defaultValue)
        {
            return _Helper.LoadSettingBool(name, defaultValue);
        }

        public DateTime LoadSettingDateTime(string name)
        {
            return _Helper.LoadSettingDateTime(name);
        }

        /// <summary>
        /// Formats with the current culture and ignores the value's Kind, so no conversion to UTC
        /// happens before the text is written.
        /// </summary>
        public string DateToString(DateTime date, string format)
        {
            return date.ToString(format);
        }

        public DateTime StringToDate(string value, string format)
        {
            // ParseExact with a null provider uses the current culture. The parsed value is only
            // labelled UTC, not converted, so text for 10:00 comes back as 10:00 with Kind Utc.
            return DateTime.SpecifyKind(DateTime.ParseExact(value, format, null), DateTimeKind.Utc);
        }

        #endregion


        #region ISettingDBManagerHelper
        bool ISettingDBManagerHelper.Update(string name, string value)
        {
            var row = new SettingRow { Name = name, Value = value };
            // Update matches on the Name key and returns the changed-row count, so false means no
            // setting with that name exists yet.
            return _Connection.Update(row) > 0;
        }

        void ISettingDBManagerHelper.Insert(string name, string value)
        {
            var row = new SettingRow { Name = name, Value = value };
            // Inserting a name that already exists violates the primary key, so this is only
            // usable once Update has returned false for that name.
            _Connection.Insert(row);
        }

        void ISettingDBManagerHelper.RunSql(string sql)
        {
            // The SQL text is run exactly as given, with no parameters bound.
            _Connection.CreateCommand(sql).ExecuteNonQuery();
        }

        string ISettingDBManagerHelper.Select(string sql)
        {
            // Only the first returned row counts; null means no row matched, which differs from a
            // stored empty value.
            var row = _Connection.CreateCommand(sql).ExecuteQuery<SettingRow>().FirstOrDefault();
            if (row == null)
                return null;
            return row.Value;
        }
        #endregion

        [Table("Setting")]
        class SettingRow
        {
            [PrimaryKey]
            public string Name { get; set; }
            public string Value { get; set; }
        }
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
