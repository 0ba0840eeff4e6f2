// Replaces the outside sqlite-net library (old IntPtr API): P/Invoke into the system SQLite ("sqlite3", mapped by Mono to libsqlite3.so.0).
namespace SQLite
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    public static class SQLite3
    {
        public enum Result
        {
            OK = 0, Error, Internal, Perm, Abort, Busy, Locked, NoMem, ReadOnly, Interrupt, IOError, Corrupt, NotFound, Full,
            CannotOpen, LockErr, Empty, SchemaChngd, TooBig, Constraint, Mismatch, Misuse, NotImplementedLFS, AccessDenied,
            Format, Range, NonDBFile, Notice, Warning, Row = 100, Done = 101
        }

        public enum ColType { Integer = 1, Float = 2, Text = 3, Blob = 4, Null = 5 }

        const string Lib = "sqlite3";
        const CallingConvention Cdecl = CallingConvention.Cdecl;

        [DllImport(Lib, CallingConvention = Cdecl)]
        static extern Result sqlite3_open_v2(byte[] filename, out IntPtr db, int flags, IntPtr zvfs);

        public static Result Open(string filename, out IntPtr db, int flags, IntPtr zvfs)
        {
            return sqlite3_open_v2(Encoding.UTF8.GetBytes(filename + "\0"), out db, flags, zvfs);
        }

        [DllImport(Lib, EntryPoint = "sqlite3_close", CallingConvention = Cdecl)]
        public static extern Result Close(IntPtr db);

        [DllImport(Lib, EntryPoint = "sqlite3_prepare16_v2", CallingConvention = Cdecl)]
        internal static extern Result Prepare16(IntPtr db, IntPtr sql, int numBytes, out IntPtr stmt, out IntPtr tail);

        /// <summary>len counts characters of sql; the text goes to SQLite as UTF-16 (2 bytes per character).</summary>
        public static Result Prepare2(IntPtr db, string sql, int len, out IntPtr stmt, IntPtr tail)
        {
            IntPtr text = Marshal.StringToHGlobalUni(sql);
            try
            {
                // Unlike sqlite-net, whose Prepare2 hands its count to SQLite unchanged as a byte
                // count of UTF-8 text, this doubles a character count for UTF-16. The tail
                // argument is ignored: SQLite's tail goes to a local out value and is dropped.
                return Prepare16(db, text, len * 2, out stmt, out tail);
            }
            finally
            {
                Marshal.FreeHGlobal(text);
            }
        }

        [DllImport(Lib, EntryPoint = "sqlite3_step", CallingConvention = Cdecl)]
        public static extern Result Step(IntPtr stmt);

        [DllImport(Lib, EntryPoint = "sqlite3_reset", CallingConvention = Cdecl)]
        public static extern Result Reset(IntPtr stmt);

        [DllImport(Lib, EntryPoint = "sqlite3_finalize", CallingConvention = Cdecl)]
        public static extern Result Finalize(IntPtr stmt);

        [DllImport(Lib, EntryPoint = "sqlite3_changes", CallingConvention = Cdecl)]
        public static extern int Changes(IntPtr db);

        [DllImport(Lib, EntryPoint = "sqlite3_get_autocommit", CallingConvention = Cdecl)]
        public static extern int GetAutocommit(IntPtr db);

        [DllImport(Lib, CallingConvention = Cdecl)]
        static extern IntPtr sqlite3_errmsg16(IntPtr db);

        public static string GetErrmsg(IntPtr db)
        {
            return Marshal.PtrToStringUni(sqlite3_errmsg16(db));
        }

        [DllImport(Lib, EntryPoint = "sqlite3_bind_parameter_index", CallingConvention = Cdecl)]
        public static extern int BindParameterIndex(IntPtr stmt, [MarshalAs(UnmanagedType.LPStr)] string name);

        [DllImport(Lib, EntryPoint = "sqlite3_bind_null", CallingConvention = Cdecl)]
        public static extern int BindNull(IntPtr stmt, int index);

        [DllImport(Lib, EntryPoint = "sqlite3_bind_int", CallingConvention = Cdecl)]
        public static extern int BindInt(IntPtr stmt, int index, int val);

        [DllImport(Lib, EntryPoint = "sqlite3_bind_int64", CallingConvention = Cdecl)]
        public static extern int BindInt64(IntPtr stmt, int index, long val);

        [DllImport(Lib, EntryPoint = "sqlite3_bind_double", CallingConvention = Cdecl)]
        public static extern int BindDouble(IntPtr stmt, int index, double val);

        [DllImport(Lib, CallingConvention = Cdecl)]
        static extern int sqlite3_bind_text16(IntPtr stmt, int index, [MarshalAs(UnmanagedType.LPWStr)] string val, int n, IntPtr free);

        /// <summary>The marshalled string lives only during the call, so SQLite always copies it (SQLITE_TRANSIENT) whatever free says.</summary>
        public static int BindText(IntPtr stmt, int index, string val, int n, IntPtr free)
        {
            return sqlite3_bind_text16(stmt, index, val, n, new IntPtr(-1));
        }

        [DllImport(Lib, EntryPoint = "sqlite3_column_count", CallingConvention = Cdecl)]
        public static extern int ColumnCount(IntPtr stmt);

        [DllImport(Lib, CallingConvention = Cdecl)]
        static extern IntPtr sqlite3_column_name16(IntPtr stmt, int index);

        public static string ColumnName16(IntPtr stmt, int index)
        {
            return Marshal.PtrToStringUni(sqlite3_column_name16(stmt, index));
        }

        [DllImport(Lib, EntryPoint = "sqlite3_column_type", CallingConvention = Cdecl)]
        public static extern ColType ColumnType(IntPtr stmt, int index);

        [DllImport(Lib, EntryPoint = "sqlite3_column_int", CallingConvention = Cdecl)]
        public static extern int ColumnInt(IntPtr stmt, int index);

        [DllImport(Lib, EntryPoint = "sqlite3_column_int64", CallingConvention = Cdecl)]
        public static extern long ColumnInt64(IntPtr stmt, int index);

        [DllImport(Lib, EntryPoint = "sqlite3_column_double", CallingConvention = Cdecl)]
        public static extern double ColumnDouble(IntPtr stmt, int index);

        [DllImport(Lib, CallingConvention = Cdecl)]
        static extern IntPtr sqlite3_column_text16(IntPtr stmt, int index);

        public static string ColumnString(IntPtr stmt, int index)
        {
            return Marshal.PtrToStringUni(sqlite3_column_text16(stmt, index));
        }
    }
}
