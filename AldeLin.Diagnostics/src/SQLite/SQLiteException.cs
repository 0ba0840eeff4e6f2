/*
 * Carries the SQLite result code alongside the message; because the constructor is protected,
 * instances come from the static New factory.
 */
namespace SQLite
{
    using System;

    public class SQLiteException : Exception
    {
        public SQLite3.Result Result { get; private set; }

        protected SQLiteException(SQLite3.Result r, string message) : base(message)
        {
            this.Result = r;
        }

        public static SQLiteException New(SQLite3.Result r, string message)
        {
            return new SQLiteException(r, message);
        }
    }
}
