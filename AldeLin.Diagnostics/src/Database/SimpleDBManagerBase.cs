/*
 * Holds a SQLite connection that is either opened from a file name or supplied by the caller, and
 * closes it on disposal only when it was opened here.
 */
using System;
using SQLite;

namespace AldeLin.Database
{
    public abstract class SimpleDBManagerBase : TraceDBManagerBase
    {
        private bool _ConnectionOwned;

        public SimpleDBManagerBase(String fileName)
        {
            OpenConnection(fileName);
            _ConnectionOwned = true;
        }

        public SimpleDBManagerBase(SQLiteConnection connection)
        {
            _Connection = connection;
            _ConnectionOwned = false;
        }

        protected override void Dispose(bool disposing)
        {
            // A supplied connection stays open for its owner to close.
            if (_ConnectionOwned)
            {
                base.Dispose(disposing);
            }
        }
    }
}
