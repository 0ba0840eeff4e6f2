/*
 * Runs the file-based SQLite database for the app: opens the database file, builds the per-area DB
 * managers on one shared connection, and creates their tables. It also runs work in transactions
 * and closes everything down again. OpenConnection must run before InitDbManagers, because each
 * manager keeps the connection it is given. CreateGeneralTables then gathers the managers' create
 * scripts, and CloseDb disposes the managers before it closes the connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Model.Configuration;
using AldeLin.Utils;
using SQLite;
using AldeLin.Login;

namespace AldeLin.Database
{          
    public class DatabaseManager : DatabaseManagerBase<object>, IDatabaseManager
    {

        /// <summary>
        /// The single connection shared by every manager built in InitDbManagers; it is null before
        /// OpenConnection and after CloseDb.
        /// </summary>
        SQLiteConnection _Connection;

        public DatabaseBackupHandlerFile DbHandlerFile
        {
            get
            {
                return (DatabaseBackupHandlerFile)this.DatabaseBackupHandler;
            }
        }

        /// <summary>
        /// Passes the base class a file backup handler built from "sqlite" and the postfix for the
        /// database type, then calls Initialize.
        /// </summary>
        protected DatabaseManager(DatabaseType dbType, LoginConfiguration loginConfig)
            : base(new DatabaseBackupHandlerFile("sqlite", GetDbTypePostFix(dbType), loginConfig), dbType)
        {
            this.Initialize();
        }

        public static IDatabaseManager Create(DatabaseType dbType, LoginConfiguration loginConfig)
        {
            return new DatabaseManager(dbType, loginConfig);
        }

        public override void OpenConnection()
        {
            // Turns the handler's file path into a full platform path before opening.
            var fullDbFileName = MNPlatform.Inst.SystemFileHelper.GetFullPath(this.DbHandlerFile.DbFilePath);
            OpenConnection(fullDbFileName);
        }

        /// <summary>
        /// Each manager receives the current connection object, so calling this before
        /// OpenConnection hands them null.
        /// </summary>
        public override void InitDbManagers()
        {
            this._SettingDBManager = new SettingDBManager(this._Connection);
            this._CardDBManager = new CardDBManager(this._Connection);
            this._UserInfoDBManager = new UserInfoDBManager(this._Connection);
            this._UserKeySelectionDBManager = new UserKeySelectionDBManager(this._Connection);
            this._ChangeLogDbManager = new ChangeLogDbManager(this._Connection);
            this._ExchangeRateDBManager = new ExchangeRateDBManager(this._Connection);
            this._GPSTrackingDbManager = new GPSTrackingDbManager(this._Connection);
            this._NoSeriesDBManager = new NoSeriesDBManager(this._Connection);
            this._FlowFilterDBManager = new FlowFilterDBManager(this._Connection);
        }


        /// <summary>
        /// Collects the create scripts of every manager except the card manager and runs them in
        /// that order through DatabaseHelper. The transaction argument is not used.
        /// </summary>
        public override void CreateGeneralTables(object transaction)
        {
            var createSQLs = new List<string>();
            createSQLs.AddRange(((ISettingDBManager)_SettingDBManager).GetCreateSQLs());
            createSQLs.AddRange(((IUserInfoDBManager)_UserInfoDBManager).GetCreateSQLs());
            createSQLs.AddRange(_ExchangeRateDBManager.GetCreateSQLs());
            createSQLs.AddRange(_UserKeySelectionDBManager.GetCreateSQLs());
            createSQLs.AddRange(_ChangeLogDbManager.GetCreateSQLs());
            createSQLs.AddRange(_GPSTrackingDbManager.GetCreateSQLs());
            createSQLs.AddRange(_NoSeriesDBManager.GetCreateSQLs());
            createSQLs.AddRange(_FlowFilterDBManager.GetCreateSQLs());

            var  dbHelp = new DatabaseHelper(_Connection);
            dbHelp.CreateTables(createSQLs.ToArray());
        }

        private void OpenConnection(string fileName)
        {
            var connectionId = Guid.NewGuid();
            // ReadWrite plus Create opens the file or creates it if it does not exist, and
            // FullMutex puts the connection in SQLite's serialized threading mode. The GUID only
            // tags the connection in the log line.
            _Connection = new SQLiteConnection(fileName, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, connectionId);
            Trace.LogDebug("Connection opened: " + _Connection.DatabasePath + ", id = " + connectionId);
            // Turns on the connection's SQL tracing.
            _Connection.Trace = true;
        }

        private void CloseConnection()
        {
            if (_Connection != null)
            {
                _Connection.Dispose();
                _Connection = null;
            }
        }

        public override void RunInTransactionReal(Action<object> work)
        {
            // Adapts the one-argument form by giving the base class's RunInTransaction a wrapper
            // that calls work with null.
            base.RunInTransaction(() => work(null));
        }

        /// <summary>
        /// Commits only if work finishes without an exception. On an exception the transaction is
        /// rolled back and any rollback error is swallowed. The bare throw then rethrows the
        /// original exception with its stack trace.
        /// </summary>
        public override void RunInTransactionReal(Action work)
        {
            _Connection.BeginTransaction();           
            try
            {
                work();
                _Connection.Commit();
            }
            catch (Exception ex)
            {                
                if (_Connection.IsInTransaction)
                {
                    try
                    {
                        _Connection.Rollback();
                    }
                    catch (Exception ex2)
                    {
                    }
                }

                throw;
            }
            finally
            {
                // Runs after every outcome and clears the DbTemp files. A failure here is logged
                // only, so it cannot hide the transaction's own result or exception.
                try
                {
                    MNPlatform.Inst.SystemFileHelper.DeleteAllFiles(@"DbTemp");
                }
                catch (Exception ex)
                {
                    Trace.LogError(ex);
                }

            }
        }

        /// <summary>
        /// Appends one sort term: starting from "" with Name ascending gives "Name COLLATE NOCASE
        /// ASC". Adding Code descending then gives "Name COLLATE NOCASE ASC, Code COLLATE NOCASE
        /// DESC".
        /// </summary>
        protected override string AddFieldToKeyList(string keyList, Field fieldObject, bool ascending)
        {
            if (!string.IsNullOrEmpty(keyList))
            {
                keyList += ", ";
            }

            // collate no case for asc
            // descending is "collate nocase desc"

            keyList += fieldObject.Name + " COLLATE NOCASE";
            keyList += ascending ? " ASC" : " DESC";
            return keyList;
        }


        /// <summary>
        /// Each manager is disposed and set to null, so a later call skips it. The path is read
        /// before CloseConnection clears the field, for the log line. Any error is logged and
        /// rethrown.
        /// </summary>
        public override void CloseDb()
        {
            try
            {               
                if(_SettingDBManager != null)
                {
                    _SettingDBManager.Dispose();
                    _SettingDBManager = null;
                }
                if (_CardDBManager != null)
                {
                    _CardDBManager.Dispose();
                    _CardDBManager = null;
                }
                if (_UserInfoDBManager != null)
                {
                    _UserInfoDBManager.Dispose();
                    _UserInfoDBManager = null;
                }

                if (_UserKeySelectionDBManager != null)
                {
                    _UserKeySelectionDBManager.Dispose();
                    _UserKeySelectionDBManager = null;
                }

                if (_ExchangeRateDBManager != null)
                {
                    _ExchangeRateDBManager.Dispose();
                    _ExchangeRateDBManager = null;
                }

                if (_ChangeLogDbManager != null)
                {
                    _ChangeLogDbManager.Dispose();
                    _ChangeLogDbManager = null;
                }
                if (_GPSTrackingDbManager != null)
                {
                    _GPSTrackingDbManager.Dispose();
                    _GPSTrackingDbManager = null;
                }

                if (_NoSeriesDBManager != null)
                {
                    _NoSeriesDBManager.Dispose();
                    _NoSeriesDBManager = null;
                }

                if (_FlowFilterDBManager != null)
                {
                    _FlowFilterDBManager.Dispose();
                    _FlowFilterDBManager = null;
                }

                

                string connectionFile = null;
                if (_Connection != null)
                {
                    connectionFile = _Connection.DatabasePath;
                }
                
                CloseConnection();
                if (connectionFile != null)
                {
                    Trace.LogDebug("Connection closed: " + connectionFile);
                }
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
                throw;
            }
        }

        public override void Dispose()
        {
            // Cleanup managed resources
			Dispose(true);

			// Cleanup Unmanaged resources
			GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposing always closes the database; the disposing flag is not consulted.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            CloseDb();
        }

    }
}
