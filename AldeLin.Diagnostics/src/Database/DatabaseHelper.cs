/*
 * Wraps one SQLite connection with helpers for schema checks, table maintenance and a small
 * name-to-id counter table. Schema questions go to sqlite_master or the connection's table info,
 * and maintenance steps go through RunSql. The counter methods (GetLastId, SetLastId, GetNextId)
 * drive SQLite statements directly through SQLite3 calls. They keep each prepared statement in a
 * cache until Dispose finalizes it. RemoveAutoIncrementColumn chains the checks and maintenance
 * steps to rebuild a table from a creation script the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Utils;
using SQLite;

namespace AldeLin.Database
{
	class DatabaseHelper : IDisposable
    {
        /// <summary>
        /// Borrowed connection; the helper uses it but never closes it.
        /// </summary>
        private SQLiteConnection _Connection;
        /// <summary>
        /// Prepared statement handles keyed by statement id, created by GetStatement and owned by
        /// this helper until Dispose finalizes them.
        /// </summary>
        private Dictionary<string, IntPtr> _Statements = new Dictionary<string, IntPtr>();

        public DatabaseHelper(SQLiteConnection connection)
        {
            _Connection = connection;
        }

        public bool CheckTableExists(string table)
        {
            // Counting over the filtered subquery always yields one row, so the scalar is 0 or 1
            // and never empty.
            var cmd = _Connection.CreateCommand("SELECT COUNT(*) FROM (SELECT name FROM sqlite_master WHERE type='table' AND name=?)", table);
            var res = cmd.ExecuteScalar<long>();
            
            return res > 0;
        }

        public IList<string> GetTableNames()
        {
            var cmd = _Connection.CreateCommand("SELECT name FROM sqlite_master WHERE type='table'");
            var tableNames = cmd.ExecuteQuery<SqliteMaster>();
            return tableNames.Select(tn => tn.name).ToList();
        }
               
        /// <summary>
        /// Compares names case-sensitively against each column the connection reports for the
        /// table.
        /// </summary>
        public bool CheckColumnExists(string table, string column)
        {
            foreach (var cInfo in _Connection.GetTableInfo(table))
            {
                if (cInfo.Name == column)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Substring test on the table's stored CREATE text. With no matching table the scalar has
        /// no row, so callers check CheckTableExists first, as RemoveAutoIncrementColumn does.
        /// </summary>
        public bool HasTableAutoIncrementColumn(string table)
        {
            var cmd = _Connection.CreateCommand("SELECT sql FROM sqlite_master WHERE tbl_name = ? AND type = 'table'", table);
            var sqlScript = cmd.ExecuteScalar<string>();
            return sqlScript.Contains("AUTOINCREMENT");
        }

        public void CopyTableContent(string srcTableName, string dstTableName)
        {
            // INSERT ... SELECT * copies by column position, so both tables need the same column
            // count and order.
            RunSql(string.Format("INSERT INTO {0} SELECT * FROM {1};", dstTableName, srcTableName));

        }

        public void DropTable(string tableName)
        {
            RunSql(string.Format("DROP TABLE {0};", tableName));

        }

        public void RenameTable(string oriTableName, string newTableName)
        {
            RunSql(string.Format("ALTER TABLE {0} RENAME TO {1};", oriTableName, newTableName));

        }

        /// <summary>
        /// Does nothing when the table is missing or its CREATE text lacks AUTOINCREMENT. Otherwise
        /// it builds a replacement table from the caller's script: "Card" becomes "Card_temp". Rows
        /// are copied before the drop, and the drop comes before the rename, because the rename
        /// needs the original name to be free.
        /// </summary>
        public void RemoveAutoIncrementColumn(string tableName, Func<string, string> getCreationScript)
        {
            if (!CheckTableExists(tableName))
            {
                return;
            }


            if (!HasTableAutoIncrementColumn(tableName))
            {
                return;
            }
            var tempTableName = tableName + "_temp";

            var tempTableNameBracket = SQLScriptGeneratorBase.AddBracketNotation(tempTableName);
            var tableNameBracket = SQLScriptGeneratorBase.AddBracketNotation(tableName);
            
            // The script is given the plain temp name, and the script itself decides any quoting;
            // the later statements use the bracketed names.
            RunSql(getCreationScript(tempTableName));
            CopyTableContent(tableNameBracket, tempTableNameBracket);
            DropTable(tableNameBracket);
            RenameTable(tempTableNameBracket, tableNameBracket);
        }

        /// <summary>
        /// Reads the stored value, adds one, writes it back and returns it. A stored 41 gives 42,
        /// and the row then holds 42. Returns null and writes nothing when no row exists for the
        /// key.
        /// </summary>
        public int? GetNextId(string tableName, string key)
        {
            var lastId = GetLastId(tableName, key);

            if(!lastId.HasValue)
            {
                return null;
            }
            int newId = lastId.Value + 1;


            SetLastId(tableName, key, newId);
            return newId;
        }


        public int? GetLastId(string tableName, string key)
        {
            // The id includes the key, so each table and key pair gets its own cached statement,
            // although the SQL text depends only on the table.
            var statementId = string.Format("GetLastId_{0}_{1}", tableName, key);
            string sql = string.Format("SELECT Id FROM {0} WHERE Name = ?", tableName);

            // cache the select statement to v
            IntPtr v = GetStatement(sql, statementId);

            // A cached statement may still hold the state of its last run, so it is reset before
            // the key is bound again.
            SQLite3.Reset(v);
            SQLite3.BindText(v, 1, key, -1, IntPtr.Zero);

            int? id = null;
            var r = SQLite3.Step(v);
            if (r == SQLite3.Result.Error)
            {
                throw SQLiteException.New(r, string.Format("Failed select last id, sql = {0}, error = {1}, error message = {2}", sql, r, SQLite3.GetErrmsg(_Connection.Handle)));
            }
            else if (r == SQLite3.Result.Row)
            {
                id = SQLite3.ColumnInt(v, 0);
                r = SQLite3.Step(v);
            }

            if (r != SQLite3.Result.Done)
            {
                if (r == SQLite3.Result.Error)
                {
                    throw SQLiteException.New(r, string.Format("Failed select last card id, sql = {0}, error = {1}, error message = {2}", sql, r, SQLite3.GetErrmsg(_Connection.Handle)));
                }
                throw new Exception("GetLastId: Primary key problem");
            }
            
            // With no row, id stays null and null is returned, which GetNextId uses to signal a
            // missing key.
            Trace.LogInfo("GetLastId {0},  {1} = {2}", tableName, key, id.ToString());
            return id;
        }

        public void SetLastId(string tableName, string key, int nextId)
        {            
            var sqlCommand = string.Format("UPDATE {0} SET Id = ? WHERE Name = ?", tableName);
            var statementId = string.Format("UpdateLastId_{0}_{1}", tableName, key);

            IntPtr v = GetStatement(sqlCommand, statementId);
            // Reset first, as in GetLastId, since the handle is reused across calls.
            SQLite3.Reset(v);

            SQLite3.BindInt(v, 1, nextId);
            SQLite3.BindText(v, 2, key, -1, IntPtr.Zero);
            SQLite3.Result r = SQLite3.Step(v);
            if (r != SQLite3.Result.Done)
            {
                throw SQLiteException.New(r, string.Format("Update failed: {0}, error message: {1}", r, SQLite3.GetErrmsg(_Connection.Handle) ));
            }
        }

        /// <summary>
        /// Reads column 0 as the name and column 1 as the id, so the table's column order must be
        /// name first. A repeated name keeps the last value read. The statement is not cached and
        /// is finalized in the finally block even when an error is thrown.
        /// </summary>
        public IDictionary<string, int> GetLastIds(string tableName)
        {
            var sql = string.Format("SELECT * FROM {0}", tableName);
            IntPtr stmt = IntPtr.Zero;
            var r = SQLite3.Prepare2(_Connection.Handle, sql, sql.Length, out stmt, IntPtr.Zero);
            if (r != SQLite3.Result.OK)
            {
                throw SQLiteException.New(r, string.Format("Failed to prepare statement sql = {0}, error = {1}, error message = {2}", sql, r, SQLite3.GetErrmsg(_Connection.Handle)));
            }

            try
            {
                var lastIdDic = new Dictionary<string, int>();
                while ((r = SQLite3.Step(stmt)) == SQLite3.Result.Row)
                {
                    lastIdDic[SQLite3.ColumnString(stmt, 0)] = SQLite3.ColumnInt(stmt, 1);
                }

                if (r == SQLite3.Result.Error)
                {
                    throw SQLiteException.New(r, string.Format("Failed select last ids, sql = {0}, error = {1}, error message = {2}", sql, r, SQLite3.GetErrmsg(_Connection.Handle)));
                }

                return lastIdDic;
            }
            finally
            {
                SQLite3.Finalize(stmt);
            }
        }

        /// <summary>
        /// Replaces the table's contents with the given pairs. The delete silently does nothing if
        /// the table is missing.
        /// </summary>
        public void ResetLastIds(string tableName, IDictionary<string, int> lastIds)
        {
            DeleteDataFromTable(tableName);
            foreach (var pair in lastIds)
            {
                InsertLastId(tableName, pair.Key, pair.Value);
            }
        }

        public void InsertLastId(string tableName, string key, int value)
        {
            var res = _Connection.Execute(string.Format("INSERT INTO {0} (Id, Name) VALUES (?, ?)", tableName), value, key);
            Trace.LogDebug("res = " + res);
        }

        public void RunSql(string sql)
        {
            var res = _Connection.Execute(sql);
            Trace.LogDebug("res = " + res);
        }

        /// <summary>
        /// Runs the scripts one by one in array order, so a script can depend on tables created by
        /// earlier ones.
        /// </summary>
        public void CreateTables(string[] executingSqls)
        {
            foreach (var exeSql in executingSqls)
            {
                RunSql(exeSql);
            }
        }

        public void DeleteDataFromTable(string table)
        {
            if (!CheckTableExists(table))
            {
                return;
            }

            RunSql("DELETE FROM " + table);
        }
        
        public bool IsTableEmpty(string table)
        {
            var cmd = _Connection.CreateCommand("SELECT Count(*) FROM " + table);
            var count = cmd.ExecuteScalar<long>();
            return count == 0;
        }

        /// <summary>
        /// Prepares on first use and then returns the same handle for the same id. The first SQL
        /// prepared for an id wins, even if a later call passes other SQL.
        /// </summary>
        private IntPtr GetStatement(string sql, string statementId)
        {
            if (_Statements.ContainsKey(statementId))
            {
                return _Statements[statementId];
            }

            IntPtr v = IntPtr.Zero;
            var r = SQLite3.Prepare2(_Connection.Handle, sql, sql.Length, out v, IntPtr.Zero);
            if (r != SQLite3.Result.OK)
            {
                throw SQLiteException.New(r, string.Format("Failed to prepare statement sql = {0}, error = {1}, error message = {2}", sql, r, SQLite3.GetErrmsg(_Connection.Handle)));
            }

            _Statements[statementId] = v;
            return v;
        }

        public void Dispose()
        {
            // Cleanup managed resources
            Dispose(true);

            // Cleanup Unmanaged resources
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Finalizes every handle the cache holds; the disposing flag is not consulted.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            foreach (var st in _Statements.Values.ToArray())
            {
                SQLite3.Finalize(st);
            }
        }

        /// <summary>
        /// Row shape for reading only the name column of sqlite_master in GetTableNames.
        /// </summary>
        [Table("sqlite_master")]
        class SqliteMaster
        {
            public string name { get; set; }
        }
    }
}
