/*
 * Opens a SQLite connection with tracing switched on and logs its path with a fresh id, then
 * closes it through the standard dispose pattern with a debug log entry.
 */
using System;
using SQLite;
using AldeLin.Utils;

namespace AldeLin.Database
{
    public class TraceDBManagerBase : ITransactionDBManager<Object>, IDisposable
    {
        protected SQLiteConnection _Connection;

        public Object Transaction { get; set; }

        protected void OpenConnection(String fileName)
        {
            Guid id = Guid.NewGuid();
            _Connection = new SQLiteConnection(fileName, id, false);
            Trace.LogDebug("Connection opened: " + _Connection.DatabasePath + ", id = " + id);
            _Connection.Trace = true;
        }

        protected void CloseConnection()
        {
            if (_Connection != null)
            {
                // The path is read before Dispose so the log line can still name the file.
                String fileName = _Connection.DatabasePath;
                _Connection.Dispose();
                // Nulling the field makes a second close do nothing.
                _Connection = null;
                Trace.LogDebug("Connection closed: " + fileName);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Subclasses override this to decide whether the connection is closed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            CloseConnection();
        }
    }
}
