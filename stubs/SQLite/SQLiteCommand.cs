// Replaces the outside sqlite-net library: a command with bound parameters, run statement by statement through SQLite3.
namespace SQLite
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.InteropServices;

    public class SQLiteCommand
    {
        private readonly SQLiteConnection _Conn;
        private readonly List<KeyValuePair<string, object>> _Bindings = new List<KeyValuePair<string, object>>();

        public string CommandText { get; set; }

        internal SQLiteCommand(SQLiteConnection conn, string commandText)
        {
            _Conn = conn;
            CommandText = commandText;
        }

        /// <summary>A named value goes to the parameter of that name (e.g. "@Id"); unnamed values fill ?1, ?2... in call order.</summary>
        public void Bind(string name, object val)
        {
            _Bindings.Add(new KeyValuePair<string, object>(name, val));
        }

        public void Bind(object val)
        {
            Bind(null, val);
        }

        public int ExecuteNonQuery()
        {
            return Run(stmt =>
            {
                var r = SQLite3.Step(stmt);
                if (r != SQLite3.Result.Done)
                    throw SQLiteException.New(r, SQLite3.GetErrmsg(_Conn.Handle));
                return SQLite3.Changes(_Conn.Handle);
            });
        }

        public T ExecuteScalar<T>()
        {
            return Run(stmt =>
            {
                var r = SQLite3.Step(stmt);
                if (r == SQLite3.Result.Row)
                    return (T)(_Conn.ReadColumn(stmt, 0, typeof(T)) ?? default(T));
                if (r != SQLite3.Result.Done)
                    throw SQLiteException.New(r, SQLite3.GetErrmsg(_Conn.Handle));
                return default(T);
            });
        }

        /// <summary>Each result column fills the property of the same name (case-insensitive); others are skipped.</summary>
        public List<T> ExecuteQuery<T>() where T : new()
        {
            return Run(stmt =>
            {
                var props = SQLiteConnection.Columns(typeof(T));
                var cols = Enumerable.Range(0, SQLite3.ColumnCount(stmt))
                    .Select(i => props.FirstOrDefault(p => string.Equals(p.Name, SQLite3.ColumnName16(stmt, i), StringComparison.OrdinalIgnoreCase))).ToArray();
                var list = new List<T>();
                SQLite3.Result r;
                while ((r = SQLite3.Step(stmt)) == SQLite3.Result.Row)
                {
                    var obj = new T();
                    for (int i = 0; i < cols.Length; i++)
                    {
                        if (cols[i] != null)
                            cols[i].SetValue(obj, _Conn.ReadColumn(stmt, i, cols[i].PropertyType), null);
                    }
                    list.Add(obj);
                }
                if (r != SQLite3.Result.Done)
                    throw SQLiteException.New(r, SQLite3.GetErrmsg(_Conn.Handle));
                return list;
            });
        }

        /// <summary>Prepares, binds and runs each statement of CommandText in turn; returns the last statement's result.</summary>
        private TResult Run<TResult>(Func<IntPtr, TResult> run)
        {
            if (_Conn.Trace)
                Debug.WriteLine("Executing: " + CommandText);
            var result = default(TResult);
            IntPtr text = Marshal.StringToHGlobalUni(CommandText), p = text;
            try
            {
                // Unlike sqlite-net, which prepares only the first statement of the command text,
                // this loop runs every statement in turn and binds the whole binding list to each
                // one. Here left counts unread UTF-16 bytes: "SELECT 1;SELECT 2" starts at 34, and
                // after the first prepare consumes "SELECT 1;" (18 bytes), 16 remain.
                for (int left = CommandText.Length * 2; left > 0; )
                {
                    IntPtr stmt, tail;
                    var r = SQLite3.Prepare16(_Conn.Handle, p, left, out stmt, out tail);
                    if (r != SQLite3.Result.OK)
                        throw SQLiteException.New(r, SQLite3.GetErrmsg(_Conn.Handle));
                    if (stmt == IntPtr.Zero)
                        break;
                    try
                    {
                        int next = 1;
                        foreach (var b in _Bindings)
                            _Conn.BindValue(stmt, b.Key == null ? next++ : SQLite3.BindParameterIndex(stmt, b.Key), b.Value);
                        result = run(stmt);
                    }
                    finally
                    {
                        SQLite3.Finalize(stmt);
                    }
                    left -= (int)(tail.ToInt64() - p.ToInt64());
                    p = tail;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(text);
            }
            return result;
        }
    }
}
