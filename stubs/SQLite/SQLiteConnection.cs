// Replaces the outside sqlite-net library: the connection (ORM over SQLite3) and the mapping attributes.
namespace SQLite
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;

    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        public string Name { get; set; }

        public TableAttribute(string name)
        {
            Name = name;
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
    }

    public class SQLiteConnection : IDisposable
    {
        const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
        private readonly bool _StoreDateTimeAsTicks;

        public IntPtr Handle { get; private set; }
        public string DatabasePath { get; private set; }
        public bool Trace { get; set; }

        public bool IsInTransaction
        {
            // This reads SQLite's own autocommit flag, so a transaction opened by any BEGIN
            // statement counts, while sqlite-net tracks only the depth of its own transaction
            // calls.
            get { return SQLite3.GetAutocommit(Handle) == 0; }
        }

        public SQLiteConnection(string databasePath, Guid connectionId, bool storeDateTimeAsTicks)
            : this(databasePath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create, connectionId, storeDateTimeAsTicks)
        {
        }

        public SQLiteConnection(string databasePath, SQLiteOpenFlags openFlags, Guid connectionId, bool storeDateTimeAsTicks = false)
        {
            DatabasePath = databasePath;
            _StoreDateTimeAsTicks = storeDateTimeAsTicks;
            IntPtr handle;
            // The native library takes the path as it is: the callers' backslashes become this system's separator.
            var r = SQLite3.Open(databasePath.Replace('\\', System.IO.Path.DirectorySeparatorChar), out handle, (int)openFlags, IntPtr.Zero);
            Handle = handle;
            if (r != SQLite3.Result.OK)
            {
                throw SQLiteException.New(r, string.Format("Could not open database file: {0} ({1})", DatabasePath, r));
            }
        }

        public SQLiteCommand CreateCommand(string cmdText, params object[] ps)
        {
            var cmd = new SQLiteCommand(this, cmdText);
            foreach (var o in ps)
            {
                cmd.Bind(o);
            }
            return cmd;
        }

        public int Execute(string query, params object[] args)
        {
            return CreateCommand(query, args).ExecuteNonQuery();
        }

        public T ExecuteScalar<T>(string query, params object[] args)
        {
            return CreateCommand(query, args).ExecuteScalar<T>();
        }

        public List<T> Query<T>(string query, params object[] args) where T : new()
        {
            return CreateCommand(query, args).ExecuteQuery<T>();
        }

        public class ColumnInfo
        {
            public string Name { get; set; }
        }

        public List<ColumnInfo> GetTableInfo(string tableName)
        {
            return Query<ColumnInfo>("pragma table_info(\"" + tableName + "\")");
        }

        public int Insert(object obj)
        {
            var cols = Columns(obj.GetType());
            var sql = string.Format("INSERT INTO \"{0}\" ({1}) VALUES ({2})", TableName(obj.GetType()),
                string.Join(",", cols.Select(c => "\"" + c.Name + "\"")), string.Join(",", cols.Select(c => "?")));
            return Execute(sql, cols.Select(c => c.GetValue(obj, null)).ToArray());
        }

        /// <summary>Updates the row matching all [PrimaryKey] columns; returns the number of rows changed.</summary>
        public int Update(object obj)
        {
            var cols = Columns(obj.GetType());
            // Every [PrimaryKey] property goes into the WHERE clause, joined by AND, whereas
            // sqlite-net uses a single primary key column.
            var pks = cols.Where(c => c.IsDefined(typeof(PrimaryKeyAttribute), true)).ToList();
            if (pks.Count == 0)
            {
                throw new NotSupportedException("Cannot update " + TableName(obj.GetType()) + ": it has no PK");
            }
            var sets = cols.Except(pks).ToList();
            var sql = string.Format("UPDATE \"{0}\" SET {1} WHERE {2}", TableName(obj.GetType()),
                string.Join(",", sets.Select(c => "\"" + c.Name + "\" = ?")), string.Join(" AND ", pks.Select(c => "\"" + c.Name + "\" = ?")));
            return Execute(sql, sets.Concat(pks).Select(c => c.GetValue(obj, null)).ToArray());
        }

        public void BeginTransaction()
        {
            Execute("BEGIN TRANSACTION");
        }

        public void Commit()
        {
            // COMMIT here, and ROLLBACK below, run unconditionally, so with no open transaction
            // SQLite fails and a SQLiteException is thrown; sqlite-net's Commit and Rollback do
            // nothing in that case.
            Execute("COMMIT");
        }

        public void Rollback()
        {
            Execute("ROLLBACK");
        }

        internal static List<PropertyInfo> Columns(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite).ToList();
        }

        static string TableName(Type type)
        {
            var attr = type.GetCustomAttribute<TableAttribute>(true);
            return attr != null ? attr.Name : type.Name;
        }

        internal void BindValue(IntPtr stmt, int index, object value)
        {
            // A type not handled here, such as Guid or byte[], reaches Convert.ToInt64 and throws
            // InvalidCastException, while sqlite-net binds a Guid as text and a byte[] as a blob.
            if (value == null)
                SQLite3.BindNull(stmt, index);
            else if (value is string)
                SQLite3.BindText(stmt, index, (string)value, -1, IntPtr.Zero);
            else if (value is DateTime && _StoreDateTimeAsTicks)
                SQLite3.BindInt64(stmt, index, ((DateTime)value).Ticks);
            else if (value is DateTime)
                SQLite3.BindText(stmt, index, ((DateTime)value).ToString(DateTimeFormat, CultureInfo.InvariantCulture), -1, IntPtr.Zero);
            else if (value is double || value is float || value is decimal)
                SQLite3.BindDouble(stmt, index, Convert.ToDouble(value, CultureInfo.InvariantCulture));
            else
                SQLite3.BindInt64(stmt, index, Convert.ToInt64(value, CultureInfo.InvariantCulture));
        }

        /// <summary>Reads column index as type t; SQL NULL gives null.</summary>
        internal object ReadColumn(IntPtr stmt, int index, Type t)
        {
            if (SQLite3.ColumnType(stmt, index) == SQLite3.ColType.Null)
                return null;
            t = Nullable.GetUnderlyingType(t) ?? t;
            if (t == typeof(string))
                return SQLite3.ColumnString(stmt, index);
            if (t == typeof(DateTime))
                return _StoreDateTimeAsTicks ? new DateTime(SQLite3.ColumnInt64(stmt, index)) : DateTime.Parse(SQLite3.ColumnString(stmt, index), CultureInfo.InvariantCulture);
            if (t == typeof(bool))
                return SQLite3.ColumnInt64(stmt, index) != 0;
            if (t == typeof(double) || t == typeof(float) || t == typeof(decimal))
                return Convert.ChangeType(SQLite3.ColumnDouble(stmt, index), t, CultureInfo.InvariantCulture);
            return Convert.ChangeType(SQLite3.ColumnInt64(stmt, index), t, CultureInfo.InvariantCulture);
        }

        public void Dispose()
        {
            if (Handle == IntPtr.Zero)
                return;
            var r = SQLite3.Close(Handle);
            var msg = r == SQLite3.Result.OK ? null : SQLite3.GetErrmsg(Handle);
            Handle = IntPtr.Zero;
            if (r != SQLite3.Result.OK)
            {
                throw SQLiteException.New(r, msg);
            }
        }
    }
}
