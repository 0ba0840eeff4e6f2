/*
 * Stores and reads card records for offline pages in a SQLite database: each page's records live
 * in a table named after the page, and a LastCardId table keeps one stored card id per page name.
 * Most public methods work the same way. They get a prepared statement, bind parameters in a fixed
 * positional order (card id, key, column field values, then four parent-relation values), step it,
 * and turn an unexpected step result into an exception. Statements that are reused often are
 * prepared once, cached by a statement id, reset before each use and finalized only in Dispose.
 * Statements whose SQL depends on the call's filters or modifications are prepared per call and
 * finalized in a finally block. BindField and ReadDataItemString convert values between field
 * values and database form by field type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using AldeLin.Card;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Offline;
using AldeLin.Utils;

namespace AldeLin.Database
{
    /// <summary>
    /// Saving card data 
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Data", Justification = "Reviewed")]
    internal class CardDBManager : SimpleDBManagerBase, ICardDBManager<object>, ILastCardDbManager
    {
        #region Fields
        /// <summary>
        /// Cache of prepared sqlite3_stmt handles, boxed as object. The keys are statement id
        /// strings built from a prefix plus page data (and, for some, data item data), not page
        /// names alone. GetStatement adds the entries, later calls reuse them, and only Dispose
        /// finalizes them.
        /// </summary>
        private readonly Dictionary<string, object> _StatementsByPageName;
        private readonly ExpressionParser _ExpParser;
        /// <summary>
        /// Table-level helper on the same connection, used for table names, raw SQL, emptiness
        /// checks and the LastCardId rows; Dispose disposes it.
        /// </summary>
        private readonly DatabaseHelper _DbHelper;
        /// <summary>
        /// Receives this manager as its ILastCardDbManager, so id allocation in GetNextCardId calls
        /// back into the explicit GetLastId, SetLastId and InsertLastId members near the end of the
        /// class, which forward to _DbHelper.
        /// </summary>
        private readonly LastCardIdHelper _LastCardIdHelper;
        #endregion Fields

        #region Constructor
        /// <summary>
        /// Every helper created here works on the single connection that is also passed to the base
        /// class, so all statements and table helpers share one SQLite handle.
        /// </summary>
        public CardDBManager(SQLite.SQLiteConnection connection)
            : base(connection)
        {
            _StatementsByPageName = new Dictionary<string, object>();
            _ExpParser = new ExpressionParser();
            _DbHelper = new DatabaseHelper(connection);
            _LastCardIdHelper = new LastCardIdHelper(this);
        }
        #endregion Constructor

        #region IDataDBManager Members

        /// <summary>
        /// Delegates to the database helper; the manager adds no filtering of its own.
        /// </summary>
        public IList<string> GetTableNames()
        {
            return this._DbHelper.GetTableNames();
        }

        /// <summary>
        /// Creates a table in the database for the passed page's records.  
        /// </summary>
        /// <param name="page">Page</param>
        /// <returns>Table name.</returns>
        public string CreateTable(Page page)
        {
            // The create script is generated from the page definition and run once through a fresh
            // command, not through the statement cache.
            var cmd = SQLScriptGenerator.Instance.GenerateCardCreateTableScript(page);
            var statement = _Connection.CreateCommand(cmd);
            statement.ExecuteNonQuery();

            // The returned name is not read from the script; GetPageTableName recomputes it, which
            // gives page.Name.
            return GetPageTableName(page, null);
        }

        /// <summary>
        /// Get the table name where the page's records are stored.
        /// </summary>
        /// <param name="page">Page</param>
        /// <param name="dbTypePostFix">Table postfix</param>
        /// <returns>Table name</returns>
        public string GetPageTableName(Page page, string dbTypePostFix)
        {
            // The postfix is ignored, so every page's records are in a table whose name is exactly
            // page.Name, whatever postfix is passed.
            return page.Name;
        }

        public string GetLastCardIdTableName(string dbTypePostFix)
        {
            // Also ignores the postfix; the literal matches the table created by
            // CreateLastCardIdTable and the name used by the LastCardId methods further down.
            return "LastCardId";
        }

        /// <summary>
        /// Recreates the page table without the autoincrement column.
        /// It is used for data from Local Cache. Cache data has no autonumbers and they must be filled by cardId.
        /// </summary>
        /// <param name="page">Page</param>
        public void RemoveAutoIncrementColumn(Page page)
        {
            // The helper receives a callback instead of a ready script so it can request the
            // create script under a temporary table name it chooses; the callback produces the
            // same card table layout as CreateTable, but for that name.
            this._DbHelper.RemoveAutoIncrementColumn(GetPageTableName(page, null), (string tempTableName) =>
            {
                return SQLScriptGenerator.Instance.GenerateCardCreateTableScript(page, tempTableName);
            });
        }

        public void SetNullValuesToEmpty(Page page, Field field)
        {
            // Runs the generator's null-to-empty update for one field on the page's table; the
            // number of changed rows is not reported back.
            this._DbHelper.RunSql(SQLScriptGenerator.Instance.GenerateUpdateSqlForNullValues(page, field));
        }

        public void AddIndexToTable(Page page)
        {
            // Like CreateTable, the index script runs once through a fresh command and is not
            // cached.
            var cmd = SQLScriptGenerator.Instance.GenerateCardTableIndexScript(page);
            var statement = _Connection.CreateCommand(cmd);
            statement.ExecuteNonQuery();
        }

        /// <summary>
        /// Creates the table where the last cardId values are stored.
        /// </summary>
        /// <returns>Table name</returns>
        public string CreateLastCardIdTable()
        {
            // Name is the primary key, so the table holds at most one row per page name, and Id
            // defaults to 0. IF NOT EXISTS leaves an existing table and its rows untouched when
            // this is called again.
            var cmd = string.Format(CultureInfo.InvariantCulture, @"CREATE TABLE IF NOT EXISTS {0}
			(
				Name TEXT PRIMARY KEY,
				Id INTEGER DEFAULT 0
			);", "LastCardId");
            var statement = _Connection.CreateCommand(cmd);
            statement.ExecuteNonQuery();

            return "LastCardId";
        }

        /// <summary>
        /// After all the cached data is recorded to database from status, insert the greatest cardId of the page in the LastCardId column.
        /// </summary>
        /// <param name="page">Page</param>
        public void FillLastCardId(Page page)
        {
            // Always checks first, so a page that already yields an id from GetNextCardId without
            // filling is left as it is.
            FillLastCardId(page, true);
        }

        /// <summary>
        /// After inserting cached data to database from status, insert the cardId the page in the LastCardId column
        /// if it is not already there (from a previous insert).
        /// If marked for delete or not parameter will be used, the cardIds for the marked for delete card will not be taken into account.
        /// </summary>
        /// <param name="page">Page</param>
        /// <param name="check">Check the table for the "page" is already filled.</param>
        public void FillLastCardId(Page page, bool check)
        {
            // With check set, GetNextCardId is asked not to fill anything; a non-null id means the
            // page already has an entry, and a second insert for the same name would conflict with
            // the primary key on Name.
            if (check)
            {
                var nextCardId = GetNextCardId(page, false);
                if (nextCardId != null)
                {
                    return;
                }
            }

            // Stores the largest CardId of the page table under the page name, or 0 for an empty
            // table through IFNULL. The name is escaped for two contexts: single quotes are
            // doubled inside the string literal and closing brackets are doubled inside the
            // bracketed table identifier. For example, a page named A'B]C becomes 'A''B]C' and
            // [A'B]]C].
            this._DbHelper.RunSql(string.Format(CultureInfo.InvariantCulture, "INSERT INTO {0} (Id, Name) " +
                "SELECT IFNULL(MAX({1}), 0), '{2}' FROM [{3}]", "LastCardId", "CardId", page.Name.Replace("'", "''"), page.Name.Replace("]", "]]")));
        }

        public void InsertData(Page page, Data data)
        {
            // Each item is inserted with a null cardId, so BindDataItemInsert allocates a fresh id
            // per item through GetNextCardId(page, true).
            foreach (var item in data.Items)
            {
                InsertDataItem(page, item, null);
            }
        }

        /// <summary>
        /// Updates the dataItem. The item is not changed when the item is marked for deletion.
        /// </summary>
        /// <param name="page">Page</param>
        /// <param name="dataItem">Data Item</param>
        /// <param name="notDeletedOnly">Only update not deleted records</param>
        /// <returns>True if updated, false otherwise</returns>
        public bool UpdateDataItem(Page page, DataItem dataItem, bool notDeletedOnly)
        {
            // The cached statement's id combines the page name, the notDeletedOnly flag and data
            // from the item through CardDbManagerHelper, because the generated SQL also takes the
            // data item; the WHERE parameters are the item's key fields.
            var updateStatement = GetCardUpdateStatement(page, dataItem, notDeletedOnly);

            // A cached statement may still carry state from its previous use. SQLite refuses to
            // bind to a statement that has been stepped and not reset, so Reset must come before
            // binding.
            SQLite.SQLite3.Reset((IntPtr)updateStatement);

            // Parameter order: the key at 1, the column field values from 2 in page field order,
            // then the key fields for the WHERE clause. With 3 column fields, the values take
            // parameters 2–4 and the key fields start at 5.
            BindDataItemUpdate(page, dataItem, updateStatement);

            var result = SQLite.SQLite3.Step((IntPtr)updateStatement);

            if (result != SQLite.SQLite3.Result.Done)
            {
                throw SQLite.SQLiteException.New(
                    result, string.Format(CultureInfo.InvariantCulture,
                        "Update failed: {0}, error message: {1}", result, SQLite.SQLite3.GetErrmsg((IntPtr)_Connection.Handle)));
            }

            // sqlite3_changes counts the rows touched by the most recent completed INSERT, UPDATE
            // or DELETE on this connection, so false means the WHERE clause matched no row.
            return SQLite.SQLite3.Changes((IntPtr)_Connection.Handle) > 0;
        }

        public bool UpdateDataItem(Page page, DataItem dataItem, OfflineCardId cardId)
        {
            // Same update as the overload above, but the WHERE clause uses the card id, so one
            // cached statement per page is enough.
            var updateStatement = GetCardUpdateByCardIdStatement(page);

            SQLite.SQLite3.Reset((IntPtr)updateStatement);

            // Key at 1, column fields from 2, and the card id right after the last field. With 3
            // column fields the card id goes to parameter 5.
            BindDataItemUpdate(page, dataItem, cardId, updateStatement);

            var result = SQLite.SQLite3.Step((IntPtr)updateStatement);

            if (result != SQLite.SQLite3.Result.Done)
            {
                throw SQLite.SQLiteException.New(
                    result, string.Format(CultureInfo.InvariantCulture,
                        "Update failed: {0}, error message: {1}", result, SQLite.SQLite3.GetErrmsg((IntPtr)_Connection.Handle)));
            }

            return SQLite.SQLite3.Changes((IntPtr)_Connection.Handle) > 0;
        }

        /// <summary>
        /// Inserts a dataItem record to database.
        /// </summary>
        /// <param name="page">Page</param>
        /// <param name="dataItem">Data Item</param>
        /// <param name="cardId">CardId</param>
        public void InsertDataItem(Page page, DataItem dataItem, OfflineCardId cardId)
        {
            // Cached per page. InsertDataItem and CreateCardWithoutReturn share this statement and
            // bind it in the same positional order.
            var insertStatement = GetCardInsertStatement(page);

            SQLite.SQLite3.Reset((IntPtr)insertStatement);

            // No parent info is passed, so BindParentRelation binds all four parent-relation
            // parameters to NULL; a null cardId makes BindDataItemInsert allocate the next id for
            // the page.
            BindDataItemInsert(page, dataItem, null, cardId, insertStatement);

            var result = SQLite.SQLite3.Step((IntPtr)insertStatement);

            if (result != SQLite.SQLite3.Result.Done)
            {
                throw SQLite.SQLiteException.New(
                    result, string.Format(CultureInfo.InvariantCulture,
                        "Insert failed: {0}, error message: {1}", result, SQLite.SQLite3.GetErrmsg((IntPtr)_Connection.Handle)));
            }
        }

        /// <summary>
        /// Returns records of a page's records from database which matches filter settings.
        /// </summary>
        /// <param name="page">Page</param>
        /// <param name="predefinedFilters">Page</param>
        /// <param name="configuredFilters">Apply extra filtering based on filter criteria</param>
        /// <param name="forListItem">Returns data with only fields required for list item</param>
        /// <param name="limit">Determine how many records is returned at most</param>
        /// <param name="orderByClause">The order by part of the SQL</param>
        /// <param name="onlineOnly">Whether to return only online records</param>
        /// <returns>Data</returns>
        public Data GetData(Page page, IList<FilterCriteria> predefinedFilters,
            IList<FilterCriteria> configuredFilters, bool forListItem, int limit, string orderByClause, bool onlineOnly = false)
        {
            Trace.LogInfo("CardDBManager: GetData started - page: {0}", page.Name);

            // Null means every column field is read. For list items only the page's offline
            // list-item fields are selected, and FillDataItem gets the same list so the column
            // positions match the generated SELECT.
            IList<Field> fieldsNeeded = null;
            if (forListItem)
            {
                fieldsNeeded = page.FieldsForOfflineListItem;
            }

            // Prepared per call because the SQL depends on the filters, limit, order clause and
            // online flag; the finally block finalizes it whether reading succeeds or throws.
            var selectStatement = CreateDataItemSelectByFilterStatement(
                page, predefinedFilters, configuredFilters, fieldsNeeded, limit, orderByClause, onlineOnly);

            try
            {
                // Prepare values
                // 1 is the starting column index - we don't select the first column (cardId) in GetDataItemSelectByFilterStatement
                BindDataItemSelectByFilter(page, predefinedFilters, configuredFilters, selectStatement, 1);

                var data = new Data();
                // Any step result other than Row ends the loop, Done included, and the rows
                // gathered up to that point are returned.
                while (SQLite.SQLite3.Step((IntPtr)selectStatement) == SQLite.SQLite3.Result.Row)
                {
                    data.AddItem(FillDataItem(page, selectStatement, fieldsNeeded));
                }

                return data;
            }
            finally
            {
                SQLite.SQLite3.Finalize((IntPtr)selectStatement);
                Trace.LogInfo("CardDBManager: GetData finished - page: {0}", page.Name);
            }
        }

        /// <summary>
        /// Returns records of page's records from database which relate to the parent and matches filter settings.
        /// </summary>
        /// <param name="page">Page</param>
        /// <param name="predefinedFilters">Filters set through setup</param>
        /// <param name="configuredFilters">Filter set by user</param>
        /// <param name="parentInfo">Parent info</param>
        /// <param name="limit">Determine how many records is returned at most</param>
        /// <param name="orderByClause">The order by part of the SQL</param>
        /// <param name="onlineOnly">Whether to return only online records</param>
        /// <returns></returns>
        public Data GetData(Page page, IList<FilterCriteria> predefinedFilters, IList<FilterCriteria> configuredFilters,
            ParentInfo parentInfo, int limit, string orderByClause, bool onlineOnly = false)
        {
            Trace.LogInfo("CardDBManager: GetData started - page: {0}", page.Name);

            var selectStatement = CreateDataItemSelectByFilterAndParentStatement(
                page, predefinedFilters, configuredFilters, limit, orderByClause, onlineOnly);

            try
            {
                // Parameter order of the parent query: configured filter values from 1, then the
                // four parent-relation values, then predefined filter values. With 2 configured
                // filters, they take 1–2, the parent data takes 3–6, and the predefined filters
                // start at 7, which is 5 plus the count.
                var idxConfiguredFilter = configuredFilters == null ? 0 : configuredFilters.Count;
                // Each call passes null for the other list, so each list is bound into its own
                // range; when the list passed is null as well, that call binds nothing.
                BindDataItemSelectByFilter(page, null, configuredFilters, selectStatement, 1);
                // A null parentInfo binds NULL to all four parent parameters.
                BindParentRelation(parentInfo, selectStatement, 1 + idxConfiguredFilter);
                BindDataItemSelectByFilter(page, predefinedFilters, null, selectStatement, 5 + idxConfiguredFilter);

                var data = new Data();
                while (SQLite.SQLite3.Step((IntPtr)selectStatement) == SQLite.SQLite3.Result.Row)
                {
                    // Unlike the list-item overload, every column field of the page is read.
                    data.AddItem(FillDataItem(page, selectStatement, null));
                }

                return data;
            }
            finally
            {
                SQLite.SQLite3.Finalize((IntPtr)selectStatement);
                Trace.LogInfo("CardDBManager: GetData finished - page: {0}", page.Name);
            }
        }

        /// <summary>
        /// Returns records of page's records from database whose cardId is greater or equal to passed cardId.
        /// If cardId is null, data of the whole table is returned.
        /// </summary>
        /// <param name="page">Page</param>
        /// <param name="minCardId">Min cardId</param>
        /// <param name="limit">Determine how many records is returned at most</param>
        /// <returns>Data</returns>
        public Data GetData(Page page, OfflineCardId minCardId, int limit)
        {
            Trace.LogInfo("CardDBManager: GetData started - page: {0}", page.Name);
            // Prepared per call with the limit written into the SQL; the only parameter is the
            // minimum card id at position 1.
            var selectStatement = CreateDataItemSelectByMinCardIdStatement(page, limit);

            try
            {
                BindCardId(minCardId, selectStatement, 1);

                var data = new Data();
                while (SQLite.SQLite3.Step((IntPtr)selectStatement) == SQLite.SQLite3.Result.Row)
                {
                    data.AddItem(FillDataItem(page, selectStatement, null));
                }

                return data;
            }
            finally
            {
                SQLite.SQLite3.Finalize((IntPtr)selectStatement);
                Trace.LogInfo("CardDBManager: GetData finished - page: {0}", page.Name);
            }
        }

        public Data UpdateCard(Page page, OfflineCardId cardId, IEnumerable<ChangeLogModifiedValue> modifications)
        {
            // The card is read back through the cached select by card id with notDeletedOnly set,
            // so the returned Data reflects the stored row after the update.
            UpdateCardWithoutReturn(page, cardId, modifications);
            return GetCard(page, cardId, true);
        }

        public void UpdateCardWithoutReturn(Page page, OfflineCardId cardId, string key, IEnumerable<ChangeLogModifiedValue> modifications)
        {
            // The public overloads only fix updateKey: this one also writes the key column, and
            // the next one leaves the key column out.
            UpdateCardWithoutReturn(page, cardId, key, true, modifications);
        }

        public void UpdateCardWithoutReturn(Page page, OfflineCardId cardId, IEnumerable<ChangeLogModifiedValue> modifications)
        {
            UpdateCardWithoutReturn(page, cardId, null, false, modifications);
        }

        private void UpdateCardWithoutReturn(Page page, OfflineCardId cardId, string key, bool updateKey, IEnumerable<ChangeLogModifiedValue> modifications)
        {
            // Runs before the empty check, so a call with no modifications still checks the card's
            // stored keys against other records; a clash raises CardKeyConstraintException.
            CheckCardExisting(page, cardId, modifications);

            // modifications is enumerated several times here and in the binding helpers, so it
            // must give the same items on every pass.
            if (!modifications.Any())
            {
                return;
            }

            // The SQL names only the modified fields, so the statement is built per call and not
            // cached; the finally block finalizes it.
            var updateStatement = CreateCardUpdateStatement(page, modifications, updateKey);
            try
            {
                // colIndex tracks the last bound parameter. With updateKey and two column
                // modifications: the key is at 1, the modifications at 2–3,
                // BindUpdateModifications returns 3, and the card id goes to 4. Without updateKey,
                // the same modifications take 1–2 and the card id takes 3.
                var colIndex = 0;
                if (updateKey)
                {
                    BindKey(key, 1, updateStatement);
                    colIndex = 1;
                }

                colIndex = BindUpdateModifications(page, modifications, updateStatement, colIndex + 1);
                BindCardId(cardId, updateStatement, colIndex + 1);

                var res = SQLite.SQLite3.Step((IntPtr)updateStatement);

                if (res != SQLite.SQLite3.Result.Done)
                {
                    throw SQLite.SQLiteException.New(res,
                        string.Format(CultureInfo.InvariantCulture, "Update failed: {0}, error message: {1}", res, SQLite.SQLite3.GetErrmsg((IntPtr)_Connection.Handle)));
                }
            }
            finally
            {
                SQLite.SQLite3.Finalize((IntPtr)updateStatement);
            }
        }

        public void UpdateKeysToCard(Page page, OfflineCardId cardId, string key, IList<FilterCriteria> keyCriterias, bool checkCardExisting)
        {
            if (checkCardExisting)
            {
                // Each key criterion becomes a modification holding its real value, so the same
                // duplicate-key check used for card updates runs on the new key values.
                CheckCardExisting(page, cardId, keyCriterias.Select(f => new ChangeLogModifiedValue { FieldName = f.Field.Name, NewValue = f.FieldValue.GetReal() }));
            }

            // Per-call statement. BindUpdateKeys puts the key at 1, one value per criterion from
            // 2, and the card id right after them; with two criteria the card id is at 4.
            var updateStatement = CreateCardKeysUpdateStatement(page);
            try
            {
                BindUpdateKeys(page, cardId, key, keyCriterias, updateStatement);

                var res = SQLite.SQLite3.Step((IntPtr)updateStatement);

                if (res != SQLite.SQLite3.Result.Done)
                {
                    throw SQLite.SQLiteException.New(res, string.Format(CultureInfo.InvariantCulture, "Update failed: {0}, error message: {1}", res, SQLite.SQLite3.GetErrmsg((IntPtr)_Connection.Handle)));
                }
            }
            finally
            {
                SQLite.SQLite3.Finalize((IntPtr)updateStatement);
            }
        }

        public void UpdateKeyToCard(Page page, OfflineCardId cardId, string key)
        {
            // Two parameters: the new key at 1 and the card id at 2. The statement is prepared per
            // call and finalized in the finally block.
            var updateStatement = CreateCardKeyUpdateStatementByPageAndCardId(page);
            try
            {
                BindKey(key, 1, updateStatement);
                BindCardId(cardId, updateStatement, 2);

                var res = SQLite.SQLite3.Step((IntPtr)updateStatement);

                if (res != SQLite.SQLite3.Result.Done)
                {
                    throw SQLite.SQLiteException.New(res,
                        string.Format(CultureInfo.InvariantCulture, "Update failed: {0}, error message: {1}", res, SQLite.SQLite3.GetErrmsg((IntPtr)_Connection.Handle)));
                }
            }
            finally
            {
                SQLite.SQLite3.Finalize((IntPtr)updateStatement);
            }
        }

        public bool UpdateKeyToCard(Page page, string key, string oldKeyWithoutVersion)
        {
            var updateStatement = CreateCardKeyUpdateStatement(page);
            try
            {
                BindKey(key, 1, updateStatement);
                // The second parameter is the old key with "%%" appended. The result reports
                // through sqlite3_changes whether at least one row was updated.
                BindKey(oldKeyWithoutVersion + "%%", 2, updateStatement);

                var res = SQLite.SQLite3.Step((IntPtr)updateStatement);

                if (res != SQLite.SQLite3.Result.Done)
                {
                    throw SQLite.SQLiteException.New(res,
                        string.Format(CultureInfo.InvariantCulture, "Update failed: {0}, error message: {1}", res, SQLite.SQLite3.GetErrmsg((IntPtr)_Connection.Handle)));
                }

                return SQLite.SQLite3.Changes((IntPtr)_Connection.Handle) > 0;
            }
            finally
            {
                SQLite.SQLite3.Finalize((IntPtr)updateStatement);
            }
        }

        /// <summary>
        /// Get the whole key of a record by cardId
        /// </summary>
        /// <param name="page">Page</param>
        /// <param name="cardId">CardId</param>
        /// <returns>Unified card Id</returns>
        public string GetKey(Page page, OfflineCardId cardId)
        {
            // Passing null for both extra arguments gives SQL whose only bound parameter is the
            // card id at 1; the statement is prepared and finalized per call.
            var sql = SQLScriptGenerator.Instance.GenerateKeySelectSql(page, null, null);
            var selectStatement = CreateStatement(page, sql);

            try
            {
                BindCardId(cardId, selectStatement, 1);

                var res = SQLite.SQLite3.Step((IntPtr)selectStatement);

                if (res == SQLite.SQLite3.Result.Error)
                {
                    throw SQLite.SQLiteException.New(res, string.Format(CultureInfo.InvariantCulture,
                        "Failed select key, sql = {0}, error = {1}, error message = {2}", sql, res, SQLite.SQLite3.GetErrmsg((IntPtr)_Connection.Handle)));
                }

                // Any result other than Error or Row, such as Done when no row has this card id,
                // returns null instead of throwing.
                if (res != SQLite.SQLite3.Result.Row)
                {
                    return null;
                }

                return SQLite.SQLite3.ColumnString((IntPtr)selectStatement, 0);
            }
            finally
            {
                SQLite.SQLite3.Finalize((IntPtr)selectStatement);
            }
        }

        /// <summary>
        /// Return the record by cardId from database.
        /// </summary>
        /// <param name="page">Page</param>
        /// <param name="cardId">CardId</param>
        /// <param name="notDeletedOnly">Optional parameter to select only records not marked for delete.</param>
        /// <returns>Data</returns>
        public Data GetCard(Page page, OfflineCardId cardId, bool notDeletedOnly)
        {
            // Cached per page and flag, and not finalized here because the cache owns it until
            // Dispose. ReadDataItems steps until no row is left, and the next caller resets it.
            var selectStatement = GetDataItemSelectByCardIdStatement(page, notDeletedOnly);
            SQLite.SQLite3.Reset((IntPtr)selectStatement);

            BindCardId(cardId, selectStatement, 1);

            // read items
            return ReadDataItems(page, selectStatement);
        }

        /// <summary>
        /// Builds one DataItem per row with every column field read; an empty Data means no row
        /// matched.
        /// </summary>
        private Data ReadDataItems(Page page, object selectStatement)
        {
            var data = new Data();
            while (SQLite.SQLite3.Step((IntPtr)selectStatement) == SQLite.SQLite3.Result.Row)
            {
                data.AddItem(FillDataItem(page, selectStatement, null));
            }

            return data;
        }

        /// <summary>
        /// Tries to find a record in database by keys, and if it finds one, returns its cardId.
        /// Returns null if record does not exist.
        /// </summary>
        /// <param name="page">Page</param>
        /// <param name="dataItem">DataItem</param>
        /// <param name="notDeletedOnly">Optional parameter to search only records not marked for delete.</param>
        /// <returns>UnifiedCardId</returns>
        public OfflineCardId GetCardIdByKeys(Page page, DataItem dataItem, bool notDeletedOnly)
        {
            // The cache id comes from CardDbManagerHelper using the page name, the flag and the
            // data item, because the generated SQL takes the data item too. The key fields are
            // bound from parameter 1.
            var selectStatement = GetCardIdSelectKeysStatement(page, notDeletedOnly, dataItem);
            SQLite.SQLite3.Reset((IntPtr)selectStatement);

            BindDataItemKeys(page, dataItem, selectStatement, 1);

            // Only one step is taken. When several rows match the keys, the card id of the first
            // row SQLite returns is used, and the statement stays mid-result until the next Reset.
            var res = SQLite.SQLite3.Step((IntPtr)selectStatement);
            if (res == SQLite.SQLite3.Result.Error)
            {
                throw SQLite.SQLiteException.New(res,
                    string.Format(CultureInfo.InvariantCulture, "Failed to select cardId, error = {0}, error message = {1}",
                        res, SQLite.SQLite3.GetErrmsg((IntPtr)_Connection.Handle)));
            }

            if (res != SQLite.SQLite3.Result.Row)
            {
                return null;
            }

            // Column 0 of the select holds the card id.
            return new OfflineCardId(SQLite.SQLite3.ColumnInt((IntPtr)selectStatement, 0));
        }

        /// <summary>
        /// Inserts new record to database.
        /// </summary>
        /// <param name="page">Page</param>
        /// <param name="cardId">CardId</param>
        /// <param name="key">Cardkey - it is the canonicalized version of the key of the record</param>
        /// <param name="modifications">Field modifications</param>
        /// <param name="parentInfo">ParentInfo</param>
        /// <returns>Data</returns>
        public Data CreateCard(Page page, OfflineCardId cardId, string key, IEnumerable<ChangeLogModifiedValue> modifications, ParentInfo parentInfo)
        {
            CreateCardWithoutReturn(page, cardId, key, modifications, parentInfo);
            // Read back with notDeletedOnly false, so the new row is returned whatever its delete
            // marking.
            return GetCard(page, cardId, false);
        }

        public void CreateCardWithoutReturn(Page page, OfflineCardId cardId, string key, IEnumerable<ChangeLogModifiedValue> modifications, ParentInfo parentInfo)
        {
            // A null card id makes the check look for any stored record with the same keys; if a
            // key field has no value among the modifications, the check returns without querying.
            CheckCardExisting(page, null, modifications);

            var insertStatement = GetCardInsertStatement(page);
            SQLite.SQLite3.Reset((IntPtr)insertStatement);

            // A null key is stored as an empty string, not NULL. The card id is bound as given
            // without allocating one, so it has to be set.
            BindModificationInsert(page, cardId, key, modifications, parentInfo, insertStatement);

            var res = SQLite.SQLite3.Step((IntPtr)insertStatement);

            if (res != SQLite.SQLite3.Result.Done)
            {
                throw SQLite.SQLiteException.New(res,
                    String.Format(CultureInfo.InvariantCulture, "Insert failed: {0}, error message: {1}", res, SQLite.SQLite3.GetErrmsg((IntPtr)_Connection.Handle)));
            }
        }

        /// <summary>
        /// Marks record as "marked for delete" by cardId in database.
        /// </summary>
        /// <param name="page">Page</param>
        /// <param name="cardId">CardId</param>
        public void MarkCardForDelete(Page page, OfflineCardId cardId)
        {
            // Marking and unmarking use separate cached statements, keyed by page name plus the
            // flag; the card id is the only parameter.
            var updateStatement = GetUpdateMarkForDeleteByCardIdStatement(page, true);

            SQLite.SQLite3.Reset((IntPtr)updateStatement);

            BindCardId(cardId, updateStatement, 1);

            var res = SQLite.SQLite3.Step((IntPtr)updateStatement);

            if (res != SQLite.SQLite3.Result.Done)
            {
                throw SQLite.SQLiteException.New(res,
                    string.Format(CultureInfo.InvariantCulture, "Mark for delete failed: {0}, error message: {1}", res, SQLite.SQLite3.GetErrmsg((IntPtr)_Connection.Handle)));
            }
        }

        /// <summary>
        /// Marks record as "not marked for delete" by cardId in database.
        /// </summary>
        /// <param name="page">Page</param>
        /// <param name="cardId">CardId</param>
        public void UnmarkCardForDelete(Page page, OfflineCardId cardId)
        {
            var updateStatement = GetUpdateMarkForDeleteByCardIdStatement(page, false);

            SQLite.SQLite3.Reset((IntPtr)updateStatement);

            BindCardId(cardId, updateStatement, 1);

            var res = SQLite.SQLite3.Step((IntPtr)updateStatement);

            if (res != SQLite.SQLite3.Result.Done)
            {
                throw SQLite.SQLiteException.New(res,
                    string.Format(CultureInfo.InvariantCulture, "Unmark for delete failed: {0}, error message: {1}", res, SQLite.SQLite3.GetErrmsg((IntPtr)_Connection.Handle)));
            }
        }

        /// <summary>
        /// Mark Page records in database to speed up deletion.
        /// </summary>
        /// <param name="page">Page</param>
        public void MarkAllForDelete(Page page)
        {
            // The statement takes no parameters, so it is only reset and stepped. DeleteMarked
            // later removes the marked rows with one SQL statement.
            var updateStatement = GetUpdateMarkForDeleteAllStatement(page);

            SQLite.SQLite3.Reset((IntPtr)updateStatement);

            var res = SQLite.SQLite3.Step((IntPtr)updateStatement);

            if (res != SQLite.SQLite3.Result.Done)
            {
                throw SQLite.SQLiteException.New(res,
                    string.Format(CultureInfo.InvariantCulture, "Mark all for delete failed: {0}, error message: {1}", res, SQLite.SQLite3.GetErrmsg((IntPtr)_Connection.Handle)));
            }
        }

        /// <summary>
        /// Marks the records as not marked to delete. Search is based on the full keys of the records.
        /// </summary>
        /// <param name="page">Page</param>
        /// <param name="dataItem">DataItem</param>
        public void UnmarkCardForDelete(Page page, DataItem dataItem)
        {
            // The cached statement id depends on the page and the data item, because the generated
            // SQL takes the item.
            var updateStatement = GetUpdateUnmarkForDeleteByKeysStatement(page, dataItem);

            SQLite.SQLite3.Reset((IntPtr)updateStatement);

            // Key fields are bound with the ForWhere rule, so a null text or code key takes no
            // parameter slot.
            BindDataItemKeys(page, dataItem, updateStatement, 1);

            var res = SQLite.SQLite3.Step((IntPtr)updateStatement);

            if (res != SQLite.SQLite3.Result.Done)
            {
                throw SQLite.SQLiteException.New(res,
                    string.Format(CultureInfo.InvariantCulture, "Unmark for delete failed: {0}, error message: {1}", res, SQLite.SQLite3.GetErrmsg((IntPtr)_Connection.Handle)));
            }
        }

        public void DeleteCard(Page page, IList<FilterCriteria> keyFilters)
        {
            // The key filters are passed as configured filters with an empty predefined list; the
            // statement is built per call and finalized in the finally block.
            object deleteStatement = CreateDeleteByKeysStatement(page, new FilterCriteria[0], keyFilters);
            try
            {
                // Keys are bound as values from parameter 1, so a null key is bound as NULL
                // instead of being skipped as the ForWhere rule would.
                BindDeletionKeys(page, keyFilters, deleteStatement);
                var res = SQLite.SQLite3.Step((IntPtr)deleteStatement);
                if (res != SQLite.SQLite3.Result.Done)
                {
                    throw SQLite.SQLiteException.New(res,
                        String.Format(CultureInfo.InvariantCulture, "Deletion failed: {0}, error message: {1}", res, SQLite.SQLite3.GetErrmsg((IntPtr)_Connection.Handle)));
                }
            }
            finally
            {
                SQLite.SQLite3.Finalize((IntPtr)deleteStatement);
            }
        }

        /// <summary>
        /// Method checks a record is already existing before updates or inserts.
        /// </summary>
        public void CheckCardExisting(Page page, OfflineCardId cardId, IEnumerable<ChangeLogModifiedValue> modifications)
        {
            Dictionary<string, string> keys = null;
            // Works on a copy, so key values fetched from the database can be added without
            // changing the caller's sequence.
            var locModifications = new List<ChangeLogModifiedValue>(modifications);

            // add the key fields to created card modifications (create order does not include key fields if they are empty)
            foreach (var field in page.Fields.Where(f => f.IsKeyField))
            {
                // For a key field with no new value: without a card id there is nothing to fall
                // back on and the whole check is skipped; with a card id the stored keys are read
                // once through GetKeys. The search runs on the original modifications, so it never
                // finds values added by this loop.
                ChangeLogModifiedValue modification = modifications.FirstOrDefault(m => m.FieldName == field.Name);
                if (modification == null || modification.NewValue == null)
                {
                    if (cardId == null)
                    {
                        return;
                    }

                    // no modification has been recorded yet, query from database
                    if (keys == null)
                    {
                        keys = GetKeys(page, cardId);
                    }

                    // A key that is NULL in the database is missing from the dictionary, which
                    // also ends the check without querying.
                    if (!keys.ContainsKey(field.Name))
                    {
                        return;
                    }

                    locModifications.Add(new ChangeLogModifiedValue() { FieldName = field.Name, NewValue = keys[field.Name] });
                }
            }

            // Two SQL variants: with a card id, the statement takes it as parameter 1 and the keys
            // start at 2; without one, the keys start at 1.
            string existingCardIdInDbSql;
            if (cardId == null)
            {
                existingCardIdInDbSql = SQLScriptGenerator.Instance.GenerateCardExistingSql(page);
            }
            else
            {
                existingCardIdInDbSql = SQLScriptGenerator.Instance.GenerateCardExistingSqlWithCardId(page);
            }

            var selectStatement = CreateStatement(page, existingCardIdInDbSql);
            try
            {
                var paramIndex = 1;
                if (cardId != null)
                {
                    BindCardId(cardId, selectStatement, paramIndex);
                    paramIndex += 1;
                }

                // BindKeys calls First for each key field and throws InvalidOperationException if
                // one has no modification; the loop above adds every missing key or returns before
                // this point.
                BindKeys(page, locModifications, selectStatement, paramIndex);

                List<OfflineCardId> relatedCardIds = null;
                SQLite.SQLite3.Result res;
                // Each returned row carries a matching record's card id in column 0; all of them
                // are collected so the exception can report every conflicting card.
                while ((res = SQLite.SQLite3.Step((IntPtr)selectStatement)) == SQLite.SQLite3.Result.Row)
                {
                    if (relatedCardIds == null)
                    {
                        relatedCardIds = new List<OfflineCardId>();
                    }

                    relatedCardIds.Add(new OfflineCardId(SQLite.SQLite3.ColumnInt((IntPtr) selectStatement, 0)));
                }

                // Done (or Empty) means the rows were read to the end. Any collected id raises
                // CardKeyConstraintException; none means no stored record has these keys.
                if (res == SQLite.SQLite3.Result.Empty || res == SQLite.SQLite3.Result.Done)
                {
                    if (relatedCardIds != null && relatedCardIds.Count > 0)
                    {
                        throw new CardKeyConstraintException(page, relatedCardIds);
                    }

                    return;
                }

                if (res == SQLite.SQLite3.Result.Error)
                {
                    throw SQLite.SQLiteException.New(res, string.Format(CultureInfo.InvariantCulture,
                        "Failed select rows" + "Page = {0}, sql = {1}, error = {2}, error message = {3}",
                        page.Name, existingCardIdInDbSql, res, SQLite.SQLite3.GetErrmsg((IntPtr)_Connection.Handle)));
                }

                // Any other step result, such as Busy, also becomes an SQLiteException, here
                // without the connection's error message.
                throw SQLite.SQLiteException.New(res, string.Format(CultureInfo.InvariantCulture, "Failed select rows" + "Page = {0}, sql = {1}, res = {2}", page.Name, existingCardIdInDbSql, res));
            }
            finally
            {
                SQLite.SQLite3.Finalize((IntPtr)selectStatement);
            }
        }

        private Dictionary<string, string> GetKeys(Page page, OfflineCardId cardId)
        {
            var returnValue = new Dictionary<string, string>();
            var sql = SQLScriptGenerator.Instance.GenerateKeysSelectSql(page);
            var selectStatement = CreateStatement(page, sql);
            try
            {
                BindCardId(cardId, selectStatement, 1);

                var res = SQLite.SQLite3.Step((IntPtr)selectStatement);
                // The card must exist: if no row comes back, an SQLiteException carrying the step
                // result is thrown.
                if (res != SQLite.SQLite3.Result.Row)
                {
                    throw SQLite.SQLiteException.New(res, string.Format(CultureInfo.InvariantCulture, "Select failed: {0}", res));
                }

                // read the keys
                var keyIdx = 0;
                // Key columns are read in page field order from column 0, matching the keys
                // select. A NULL column leaves that field out of the dictionary, which
                // CheckCardExisting treats as a missing key.
                foreach (var field in page.Fields.Where(f => f.IsKeyField))
                {
                    var readValue = ReadDataItemString(field, selectStatement, keyIdx);
                    if (readValue != null)
                    {
                        returnValue[field.Name] = readValue;
                    }

                    keyIdx++;
                }

                return returnValue;
            }
            finally
            {
                SQLite.SQLite3.Finalize((IntPtr)selectStatement);
            }
        }

        private void BindKey(string key, int colIndex, object statement)
        {
            // Maps a null key to SQL NULL; otherwise the text is bound with length -1, so SQLite
            // reads it up to its terminator.
            if (key == null)
            {
                SQLite.SQLite3.BindNull((IntPtr)statement, colIndex);
            }
            else
            {
                SQLite.SQLite3.BindText((IntPtr)statement, colIndex, key, -1, IntPtr.Zero);
            }
        }

        private void BindDataItemInsert(Page page, DataItem dataItem, ParentInfo parentInfo, OfflineCardId cardId, object insertStatement)
        {
            // Insert parameter order: 1 card id, 2 key, then one value per column field in page
            // order from 3, then four parent-relation values. With 4 column fields the parent
            // values take 7–10. A null cardId is replaced by GetNextCardId(page, true).
            var values = new List<BindableValue>();

            // bind base info
            BindCardId(cardId ?? GetNextCardId(page, true), insertStatement, 1);
            BindKey(dataItem.Key, 2, insertStatement);

            for (int i = 0; i < page.Fields.Count; i++)
            {
                var field = page.Fields[i];

                if (!SQLScriptGeneratorBase.IsColumnField(field))
                {
                    continue;
                }

                // dataItem.Values is indexed by the field's position in page.Fields, not by column
                // position.
                values.Add(new BindableValue(field, AldeLin.Card.FieldValues.FieldValueFactory.CreateWithRealValue(field, dataItem.Values[i])));
            }

            // bind values to statement
            BindFields(values, insertStatement, 3, BindFieldType.ForValue);
            // The parent start index counts one slot per value; ForValue binding uses a slot for
            // every field of a known type, nulls included.
            BindParentRelation(parentInfo, insertStatement, 3 + values.Count /* cardId, key, (fields)*/);
        }

        private void BindModificationInsert(Page page, OfflineCardId cardId, string key, IEnumerable<ChangeLogModifiedValue> modifications, ParentInfo parentInfo, object insertStatement)
        {
            var values = new List<BindableValue>();

            // bind base info
            BindCardId(cardId, insertStatement, 1);
            BindKey(key ?? string.Empty, 2, insertStatement);

            for (int i = 0; i < page.Fields.Count; i++)
            {
                var field = page.Fields[i];

                if (!SQLScriptGeneratorBase.IsColumnField(field))
                {
                    continue;
                }

                // The first modification naming this field supplies the value. A column field with
                // no modification gets a null value, so the insert still receives one parameter
                // per column.
                bool hasChanged = false;
                foreach (var modification in modifications)
                {
                    if (modification.FieldName == field.Name)
                    {
                        values.Add(new BindableValue(field, AldeLin.Card.FieldValues.FieldValueFactory.CreateWithRealValue(field, modification.NewValue)));
                        hasChanged = true;
                        break;
                    }
                }

                if (!hasChanged)
                {
                    // it is needed to insert all columns
                    values.Add(new BindableValue(field, AldeLin.Card.FieldValues.FieldValueFactory.CreateWithRealValue(field, null)));
                }
            }

            // bind values to statement
            BindFields(values, insertStatement, 3, BindFieldType.ForValue);
            BindParentRelation(parentInfo, insertStatement, 3 + values.Count /* cardId, key, (fields)*/);
        }

        private void BindDataItemUpdate(Page page, DataItem dataItem, object updateStatement)
        {
            // The WHERE keys start right after the last value, so the key and value binding must
            // use exactly 1 + values.Count parameters.
            var colIndex = BindDataItemUpdateWithoutWhere(page, dataItem, updateStatement);
            BindDataItemKeys(page, dataItem, updateStatement, colIndex + 1);
        }

        private void BindDataItemUpdate(Page page, DataItem dataItem, OfflineCardId cardId, object updateStatement)
        {
            var colIndex = BindDataItemUpdateWithoutWhere(page, dataItem, updateStatement);

            // The card id takes the single WHERE parameter right after the last value.
            BindCardId(cardId, updateStatement, colIndex + 1);
        }

        private int BindDataItemUpdateWithoutWhere(Page page, DataItem dataItem, object updateStatement)
        {
            var values = new List<BindableValue>();

            // bind key first
            SQLite.SQLite3.BindText((IntPtr)updateStatement, 1, dataItem.Key, -1, IntPtr.Zero);

            // prepare the column values
            for (int i = 0; i < page.Fields.Count; i++)
            {
                var field = page.Fields[i];

                if (!SQLScriptGeneratorBase.IsColumnField(field))
                {
                    continue;
                }

                values.Add(new BindableValue(field, AldeLin.Card.FieldValues.FieldValueFactory.CreateWithRealValue(field, dataItem.Values[i])));
            }

            // bind values to statement
            BindFields(values, updateStatement, 2, BindFieldType.ForValue);

            // With 3 column fields, the key is at 1, the values at 2–4, and 4 is returned.
            return 1 + values.Count; // index of the last bound column (key + values)
        }

        private void BindDataItemSelectByFilter(Page page, IList<FilterCriteria> predefinedFilters, IList<FilterCriteria> configuredFilters, object selectStatement, int startColIndex)
        {
            // do nothing if both filter lists are empty
            if (predefinedFilters == null && configuredFilters == null)
            {
                return;
            }

            List<BindableValue> values;
            var helperObj = new CardDbManagerHelper();
            // CardDbManagerHelper decides which values are bound and in what order; that order has
            // to match the placeholders the SQL generator produced for the same filters.
            helperObj.CollectFilterValues(page, predefinedFilters, configuredFilters, out values);

            // bind values to statement
            BindFields(values, selectStatement, startColIndex, BindFieldType.ForFiltering);
        }

        /// <summary>
        /// Same as the overload above with no configured filters; a null list binds nothing.
        /// </summary>
        private void BindDataItemSelectByFilter(Page page, IList<FilterCriteria> predefinedFilters, object selectStatement, int startColIndex)
        {
            // do nothing if the filter list is empty
            if (predefinedFilters == null)
            {
                return;
            }

            List<BindableValue> values;
            var helperObj = new CardDbManagerHelper();
            helperObj.CollectFilterValues(page, predefinedFilters, null, out values);

            // bind values to statement
            BindFields(values, selectStatement, startColIndex, BindFieldType.ForFiltering);
        }
        /// <summary>
        /// Only key fields are bound, using the ForWhere rule, so null text and code keys are
        /// skipped and the following keys move up one slot.
        /// </summary>
        private void BindDataItemKeys(Page page, DataItem dataItem, object statement, int startColIndex)
        {
            var values = new List<BindableValue>();

            for (int i = 0; i < page.Fields.Count; i++)
            {
                var field = page.Fields[i];

                // only key fields
                if (!field.IsKeyField)
                {
                    continue;
                }

                values.Add(new BindableValue(field, AldeLin.Card.FieldValues.FieldValueFactory.CreateWithRealValue(field, dataItem.Values[i])));
            }

            // bind values to statement
            BindFields(values, statement, startColIndex, BindFieldType.ForWhere);
        }

        private void BindKeys(Page page, IEnumerable<ChangeLogModifiedValue> modifications, object statement, int startColIndex)
        {
            // add key fields first
            var colIndex = 0;
            // page.GetKeyFields gives the key order used for parameters; each key field needs a
            // matching modification, or First throws.
            foreach (var field in page.GetKeyFields())
            {
                var modification = modifications.First(mod => mod.FieldName == field.Name);
                // The index advances only when BindField actually binds. ForValue binds every
                // known field type, nulls included, so unknown types alone leave a slot unused.
                if (BindField(new BindableValue(field, AldeLin.Card.FieldValues.FieldValueFactory.CreateWithRealValue(field, modification.NewValue)), statement, startColIndex + colIndex, BindFieldType.ForValue))
                {
                    colIndex++;
                }
            }
        }

        private void BindDeletionKeys(Page page, IList<FilterCriteria> keyFilters, object statement)
        {
            List<BindableValue> keys;
            CardDbManagerHelper.CollectDeletionKeysForBinding(page, keyFilters, out keys);

            // bind key values to statement in the rigth order
            BindFields(keys, statement, 1, BindFieldType.ForValue);
        }

        /// <summary>
        /// Binds cardId with sqlite statement.
        /// </summary>
        /// <param name="cardId">cardId</param>
        /// <param name="statement">sqlite3_stmt</param>
        /// <param name="colIndex">The index of the SQL column to be bound.</param>
        private void BindCardId(OfflineCardId cardId, object statement, int colIndex)
        {
            // Binds the id's Value as an integer; cardId must not be null because its Value is
            // read directly.
            SQLite.SQLite3.BindInt((IntPtr)statement, colIndex, cardId.Value);
        }

        /// <summary>
        /// Binds modified values with sqlite statement for update statement.
        /// </summary>
        /// <param name="page">Page</param>
        /// <param name="modifications">Modified items</param>
        /// <param name="updateStatement">sqlite3_stmt</param>
        /// <param name="startColIndex">The first index of the SQL column to be bound.</param>
        /// <returns>last statement index</returns>
        private int BindUpdateModifications(Page page, IEnumerable<ChangeLogModifiedValue> modifications, object updateStatement, int startColIndex)
        {
            var values = new List<BindableValue>();
            Field field;

            foreach (var modification in modifications)
            {
                // Modifications are bound in the order given, not in page field order, and fields
                // that are not columns take no parameter.
                field = page.GetFieldByName(modification.FieldName);

                if (!SQLScriptGeneratorBase.IsColumnField(field))
                {
                    continue;
                }

                values.Add(new BindableValue(field, AldeLin.Card.FieldValues.FieldValueFactory.CreateWithRealValue(field, modification.NewValue)));
            }

            // bind values to statement
            BindFields(values, updateStatement, startColIndex, BindFieldType.ForValue);

            // Returns the last bound index. Starting at 2 with 3 column modifications, parameters
            // 2–4 are bound and 4 is returned; with no column modifications the result is
            // startColIndex − 1.
            return startColIndex + values.Count - 1;
        }

        private void BindUpdateKeys(Page page, OfflineCardId cardId, string key, IList<FilterCriteria> keyCriterias, object updateStatement)
        {
            BindKey(key, 1, updateStatement);

            var values = new List<BindableValue>();
            foreach (var criteria in keyCriterias)
            {
                // Each criterion's field is looked up on the page again before its value is bound,
                // one parameter per criterion from 2.
                var field = page.GetFieldByName(criteria.Field.Name);

                values.Add(new BindableValue(field, criteria));
            }

            // bind values to statement
            BindFields(values, updateStatement, 2, BindFieldType.ForValue);

            // bind cardId
            BindCardId(cardId, updateStatement, values.Count + 2);
        }

        private void BindFields(IList<BindableValue> values, object statement, int startColIndex, BindFieldType type)
        {
            // idx advances only when BindField reports a bound value, so skipped values leave no
            // gap. For example, values [null text, 5] bound ForWhere from 1: the text is skipped
            // and 5 is bound at 1.
            int idx = startColIndex;
            for (int i = 0; i < values.Count; i++)
            {
                if (BindField(values[i], statement, idx, type))
                {
                    idx++;
                }
            }
        }

        private bool BindField(BindableValue bindableValue, object statement, int colIndex, BindFieldType type)
        {
            // Null values are bound as NULL except in the ForWhere case below, which consumes no
            // parameter.
            if (bindableValue.Value.IsNull)
            {
                if (type == BindFieldType.ForWhere && (bindableValue.Field.IsText || bindableValue.Field.IsCode))
                {
                    // do not filter by empty FilterCriteria of text fieldsl - they might be filled with empty values when not set
                    return false;
                }

                RunBindingWithCheck(() => SQLite.SQLite3.BindNull((IntPtr)statement, colIndex));
                return true;
            }

            // forFiltering changes how option, text and code values are formatted, and text and
            // code values also get the prefixes for the value's SearchType.
            var forFiltering = type == BindFieldType.ForFiltering;
            // The type checks run in a fixed order and the first match wins; a field matching none
            // of them returns false and binds nothing.
            if (bindableValue.Field.IsOption)
            {
                RunBindingWithCheck(() => SQLite.SQLite3.BindText((IntPtr)statement, colIndex,
                    DbValueFormatter.OptionFieldValueToDbString(bindableValue.Value, forFiltering), -1, IntPtr.Zero));
                return true;
            }

            if (bindableValue.Field.IsBoolean)
            {
                RunBindingWithCheck(() => SQLite.SQLite3.BindInt((IntPtr)statement, colIndex, DbValueFormatter.BooleanFieldValueToDbInt(bindableValue.Value)));
                return true;
            }

            if (bindableValue.Field.IsDate)
            {
                var value = DbValueFormatter.DateFieldValueToDbString(bindableValue.Value);
                RunBindingWithCheck(() => SQLite.SQLite3.BindText((IntPtr)statement, colIndex, value, -1, IntPtr.Zero));
                return true;
            }

            if (bindableValue.Field.IsDateTime)
            {
                var value = DbValueFormatter.DateTimeFieldValueToDbString(bindableValue.Value);
                RunBindingWithCheck(() => SQLite.SQLite3.BindText((IntPtr)statement, colIndex, value, -1, IntPtr.Zero));
                return true;
            }

            if (bindableValue.Field.IsTime)
            {
                var value = DbValueFormatter.TimeFieldValueToDbString(bindableValue.Value);
                RunBindingWithCheck(() => SQLite.SQLite3.BindText((IntPtr)statement, colIndex, value, -1, IntPtr.Zero));
                return true;
            }

            if (bindableValue.Field.IsInteger)
            {
                RunBindingWithCheck(() => SQLite.SQLite3.BindInt((IntPtr)statement, colIndex, DbValueFormatter.IntFieldValueToDbInt(bindableValue.Value)));
                return true;
            }

            if (bindableValue.Field.IsDecimal)
            {
                RunBindingWithCheck(() => SQLite.SQLite3.BindDouble((IntPtr)statement, colIndex, DbValueFormatter.DecimalFieldValueToDbDouble(bindableValue.Value)));
                return true;
            }

            if (bindableValue.Field.IsText)
            {
                var value = CardDbManagerHelper.AddTextFilterPrefixesToCriteria(DbValueFormatter.TextFieldValueToDbString(bindableValue.Value, forFiltering), bindableValue.SearchType);
                RunBindingWithCheck(() => SQLite.SQLite3.BindText((IntPtr)statement, colIndex, value, -1, IntPtr.Zero));
                return true;
            }

            if (bindableValue.Field.IsCode)
            {
                var canonicalized = DbValueFormatter.CodeFieldValueToDbString(bindableValue.Value, forFiltering);
                var value = CardDbManagerHelper.AddTextFilterPrefixesToCriteria(canonicalized, bindableValue.SearchType);
                RunBindingWithCheck(() => SQLite.SQLite3.BindText((IntPtr)statement, colIndex, value, -1, IntPtr.Zero));
                return true;
            }

            return false;
        }

        /// <summary>
        /// SQLite bind calls return 0 (SQLITE_OK) on success; any other code becomes a plain
        /// Exception carrying that code.
        /// </summary>
        private static void RunBindingWithCheck(Func<int> bindFunction)
        {
            var result = bindFunction();
            if (result != 0)
            {
                throw new Exception(string.Format(CultureInfo.InvariantCulture, "Sqlite Binding problem = {0}", result));
            }
        }

        private void BindParentRelation(ParentInfo parentInfo, object statement, int startColIndex)
        {
            // Four consecutive parameters: the parent's page name, its card id, the field name and
            // the relation number. Without a parent all four are NULL.
            if (parentInfo == null)
            {
                SQLite.SQLite3.BindNull((IntPtr)statement, startColIndex);
                SQLite.SQLite3.BindNull((IntPtr)statement, startColIndex + 1);
                SQLite.SQLite3.BindNull((IntPtr)statement, startColIndex + 2);
                SQLite.SQLite3.BindNull((IntPtr)statement, startColIndex + 3);
                return;
            }

            // A parent without a card id is rejected with an exception naming the parent, field
            // and relation number, so a partial relation is never bound.
            if (parentInfo.UnifiedCardId.CardId == null)
            {
                throw new Exception(string.Format(CultureInfo.InvariantCulture,
                    "ParentInfo used without CardId - {0} - Field: {1} - RelationNo: {2}",
                    parentInfo.UnifiedCardId, parentInfo.FieldName, parentInfo.RelationNo));
            }

            SQLite.SQLite3.BindText((IntPtr)statement, startColIndex, parentInfo.UnifiedCardId.PageName, -1, IntPtr.Zero);
            SQLite.SQLite3.BindInt((IntPtr)statement, startColIndex + 1, parentInfo.UnifiedCardId.CardId.Value);
            SQLite.SQLite3.BindText((IntPtr)statement, startColIndex + 2, parentInfo.FieldName, -1, IntPtr.Zero);
            SQLite.SQLite3.BindInt((IntPtr)statement, startColIndex + 3, parentInfo.RelationNo);
        }

        private DataItem FillDataItem(Page page, object selectStatement, IList<Field> fieldsNeeded)
        {
            // create dataItem
            var cardId = new OfflineCardId(SQLite.SQLite3.ColumnInt((IntPtr)selectStatement, 0));
            // Columns 0 and 1 of every card select are the card id and the key; field values
            // follow from column 2.
            var key = SQLite.SQLite3.ColumnString((IntPtr)selectStatement, 1);
            // Values is sized for all page fields, so non-column or unselected fields stay unset.
            DataItem dataItem = new DataItem(key, page.Fields.Count, cardId);

            // Field values are read from column 2 in page field order, skipping non-column fields
            // and fields outside fieldsNeeded. With fields A (column), B (not a column) and C
            // (column) and fieldsNeeded [C], C is read from column 2 and A stays unset.
            var i = 2 /* offset because of cardId and key */;
            foreach (var field in page.Fields)
            {
                // only column fields
                if (!SQLScriptGeneratorBase.IsColumnField(field))
                {
                    continue;
                }

                // filter it with the fields needed
                if (fieldsNeeded != null && !fieldsNeeded.Any(f => f.Name == field.Name))
                {
                    continue;
                }

                // Stored by field.Index rather than column position, so Values keeps the page's
                // field layout even when columns are skipped.
                dataItem.Values[field.Index] = ReadDataItemString(field, selectStatement, i);

                i++;
            }

            return dataItem;
        }

        private string ReadDataItemString(Field field, object selectStatement, int index)
        {
            // A NULL column gives null before any type conversion.
            if (SQLite.SQLite3.ColumnType((IntPtr)selectStatement, index) == SQLite.SQLite3.ColType.Null)
            {
                return null;
            }

            if (field.IsOption)
            {
                return DbValueFormatter.DbOptionStringToRealValue(SQLite.SQLite3.ColumnString((IntPtr)selectStatement, index));
            }

            if (field.IsBoolean)
            {
                return DbValueFormatter.DbBoolToRealValue(SQLite.SQLite3.ColumnInt((IntPtr)selectStatement, index));
            }

            if (field.IsDate)
            {
                return DbValueFormatter.DbDateToRealValue(SQLite.SQLite3.ColumnString((IntPtr)selectStatement, index));
            }

            if (field.IsTime)
            {
                return DbValueFormatter.DbTimeToRealValue(SQLite.SQLite3.ColumnString((IntPtr)selectStatement, index));
            }

            if (field.IsDateTime)
            {
                return DbValueFormatter.DbDateTimeToRealValue(SQLite.SQLite3.ColumnString((IntPtr)selectStatement, index));
            }

            if (field.IsInteger)
            {
                return DbValueFormatter.DbIntegerToRealValue(SQLite.SQLite3.ColumnInt((IntPtr)selectStatement, index));
            }

            if (field.IsDecimal)
            {
                return DbValueFormatter.DbDoubleToDecimalRealValue(SQLite.SQLite3.ColumnDouble((IntPtr)selectStatement, index));
            }

            if (field.IsText)
            {
                return DbValueFormatter.DbTextToRealValue(SQLite.SQLite3.ColumnString((IntPtr)selectStatement, index));
            }

            if (field.IsCode)
            {
                return DbValueFormatter.DbCodeToRealValue(SQLite.SQLite3.ColumnString((IntPtr)selectStatement, index));
            }

            // A field matching no known type gives an empty string, not null.
            return string.Empty;
        }

        private object GetStatement(Func<string> getSqlCallback, string statementId)
        {
            // A cache hit returns the handle without resetting it; callers reset before binding.
            if (_StatementsByPageName.ContainsKey(statementId))
            {
                return _StatementsByPageName[statementId];
            }

            // The SQL callback runs only on a cache miss, so later calls with the same id reuse
            // the prepared statement without generating SQL again.
            var sql = getSqlCallback();

            IntPtr insertStatement;
            var result = SQLite.SQLite3.Prepare2((IntPtr)_Connection.Handle, sql, sql.Length, out insertStatement, IntPtr.Zero);

            // A failed prepare throws and caches nothing, so the next call with the same id tries
            // again.
            if (result != SQLite.SQLite3.Result.OK)
            {
                throw SQLite.SQLiteException.New(result, string.Format(CultureInfo.InvariantCulture,
                    "Failed to prepare statement statement Id = {0}, sql = {1}, error = {2}, error message = {3}",
                    statementId, sql, result, SQLite.SQLite3.GetErrmsg((IntPtr)_Connection.Handle)));
            }

            _StatementsByPageName[statementId] = insertStatement;

            return insertStatement;
        }

        private object GetCardInsertStatement(Page page)
        {
            // Uses the static insert generator; the id comes from CardDbManagerHelper with the
            // page, so each page gets one cached insert.
            return GetStatement(() => SQLScriptGenerator.GenerateCardInsertSql(page), CardDbManagerHelper.GetStatementIdByPage("DataItemInsert_{0}", page));
        }

        private object GetCardUpdateStatement(Page page, DataItem dataItem, bool notDeletedOnly)
        {
            // A cached statement is reused for every call that produces the same id, so the id
            // must change whenever the generated SQL would; that is why the data item goes into
            // it.
            return GetStatement(() => SQLScriptGenerator.Instance.GenerateCardUpdateSql(page, dataItem, notDeletedOnly),
                CardDbManagerHelper.GetStatementIdByPageAndDataItem(string.Format(CultureInfo.InvariantCulture, "DataItemUpdate_{0}_{1}", page.Name, notDeletedOnly), page, dataItem));
        }

        private object GetCardUpdateByCardIdStatement(Page page)
        {
            return GetStatement(() => SQLScriptGenerator.Instance.GenerateCardUpdateByCardIdSql(page),
                CardDbManagerHelper.GetStatementIdByPage("DataItemUpdateByCardId_{0}", page));
        }

        private object CreateDeleteByKeysStatement(Page page, IList<FilterCriteria> predefinedFilters, IList<FilterCriteria> configuredFilters)
        {
            // The statement is not cached; callers finalize it.
            var sql = SQLScriptGenerator.Instance.GenerateDeleteByKeysSql(page, predefinedFilters, configuredFilters);

            return CreateStatement(page, sql);
        }

        private object CreateDataItemSelectByFilterStatement(Page page, IList<FilterCriteria> predefinedFilters,
            IList<FilterCriteria> configuredFilters, IList<Field> fieldsNeeded, int limit, string orderByClause, bool onlineOnly)
        {
            // The filters, field list, limit, order clause and online flag all shape the SQL, so
            // the statement is prepared per call.
            var sql = SQLScriptGenerator.Instance.GenerateSelectByFilterSql(page, predefinedFilters, configuredFilters, fieldsNeeded, limit, orderByClause, onlineOnly);

            return CreateStatement(page, sql);
        }

        private object CreateDataItemSelectByFilterAndParentStatement(Page page, IList<FilterCriteria> predefinedFilters, IList<FilterCriteria> configuredFilters,
            int limit, string orderByClause, bool onlineOnly)
        {
            var sql = SQLScriptGenerator.Instance.GenerateSelectByFilterAndParentSql(page, predefinedFilters, configuredFilters, limit, orderByClause, onlineOnly);

            return CreateStatement(page, sql);
        }

        private object CreateDataItemSelectByMinCardIdStatement(Page page, int limit)
        {
            // The limit is part of the SQL text, so the statement is prepared per call.
            var sql = SQLScriptGenerator.Instance.GenerateSelectByByMinCardIdSql(page, limit);

            return CreateStatement(page, sql);
        }

        private object GetDataItemSelectByCardIdStatement(Page page, bool notDeletedOnly)
        {
            // Keyed by page name and flag only, because the card id is a parameter.
            return GetStatement(() => SQLScriptGenerator.Instance.GenerateSelectByCardId(page, notDeletedOnly), String.Format(CultureInfo.InvariantCulture,
                "DataItemSelectCardId_{0}_{1}", page.Name, notDeletedOnly));
        }

        private object GetCardIdSelectKeysStatement(Page page, bool notDeletedOnly, DataItem dataItem)
        {
            return GetStatement(() => SQLScriptGenerator.Instance.GenerateCardIdSelectSql(page, notDeletedOnly, dataItem),
                CardDbManagerHelper.GetStatementIdByDataItem(string.Format(CultureInfo.InvariantCulture, "CardIdSelectKeys_{0}_{1}", page.Name, notDeletedOnly), page, dataItem));
        }

        private object GetUpdateMarkForDeleteByCardIdStatement(Page page, bool markDeleted)
        {
            // The flag is appended to the id, so each page can hold two cached statements, one for
            // marking and one for unmarking.
            return GetStatement(
                () => SQLScriptGenerator.Instance.GenerateUpdateMarkForDeleteByCardIdSql(page, markDeleted),
                CardDbManagerHelper.GetStatementIdByPage("CardpdateMarkForDeleteByCardId_{0}_" + markDeleted, page));
        }

        private object GetUpdateMarkForDeleteAllStatement(Page page)
        {
            return GetStatement(() => SQLScriptGenerator.Instance.GenerateUpdateMarkForDeleteAllSql(page),
                CardDbManagerHelper.GetStatementIdByPage("CardUpdateMarkForDeleteAllId_{0}", page));
        }

        private object GetUpdateUnmarkForDeleteByKeysStatement(Page page, DataItem dataItem)
        {
            return GetStatement(() => SQLScriptGenerator.Instance.GenerateUpdateUnmarkForDeleteByKeysSql(page, dataItem),
                CardDbManagerHelper.GetStatementIdByPageAndDataItem("CardUpdateUnmarkForDeleteKeys_{0}", page, dataItem));
        }

        private object CreateCardUpdateStatement(Page page, IEnumerable<ChangeLogModifiedValue> modifications, bool updateKey)
        {
            // Calls the base generator's overload, which takes the modifications converted to
            // filter criteria and the updateKey flag.
            var sqlStatement = ((SQLScriptGeneratorBase)SQLScriptGenerator.Instance).GenerateCardUpdateSql(page, CardDbManagerHelper.ConvertModificationsToFilter(modifications), updateKey);
            return CreateStatement(page, sqlStatement);
        }

        private object CreateCardKeysUpdateStatement(Page page)
        {
            // Per-call statement for the key and key field update by card id.
            return CreateStatement(page, SQLScriptGenerator.Instance.GenerateUpdateSqlForKeys(page));
        }

        private object CreateCardKeyUpdateStatement(Page page)
        {
            return CreateStatement(page, SQLScriptGenerator.GenerateUpdateSqlForKey(page));
        }

        private object CreateCardKeyUpdateStatementByPageAndCardId(Page page)
        {
            return CreateStatement(page, SQLScriptGenerator.GenerateUpdateSqlForKeyByPageAndCardId(page));
        }

        /// <summary>
        /// Not cached: the caller owns the returned handle and must finalize it, which every caller
        /// here does in a finally block.
        /// </summary>
        private object CreateStatement(Page page, string sql)
        {
            IntPtr selectStatement;
            var result = SQLite.SQLite3.Prepare2((IntPtr)_Connection.Handle, sql, sql.Length, out selectStatement, IntPtr.Zero);

            if (result != SQLite.SQLite3.Result.OK)
            {
                throw SQLite.SQLiteException.New(result, string.Format(CultureInfo.InvariantCulture,
                    "Failed to prepare statement Page = {0}, sql = {1}, error = {2}, error message = {3}",
                    page.Name, sql, result, SQLite.SQLite3.GetErrmsg((IntPtr)_Connection.Handle)));
            }

            return selectStatement;
        }

        /// <summary>
        /// Removes all records in database on the table pointed by "page".
        /// </summary>
        /// <param name="page">Page</param>
        public void DeleteAll(Page page)
        {
            // Deletes the rows of the page table; the table itself stays.
            this._DbHelper.DeleteDataFromTable(GetPageTableName(page, null));
        }

        /// <summary>
        /// Removes all marked for deleted records in database on the table pointed by "page".
        /// </summary>
        /// <param name="page">Page</param>
        public void DeleteMarked(Page page)
        {
            // Removes the rows the mark-for-delete statements flagged.
            this._DbHelper.RunSql(SQLScriptGenerator.Instance.GenerateDeleteByMarkingSql(page));
        }

        public bool IsEmpty(Page page)
        {
            var tableName = GetPageTableName(page, null);
            // The table name is page.Name, as GetPageTableName returns it.
            return this._DbHelper.IsTableEmpty(tableName);
        }

        /// <summary>
        /// Gets the table in the database where the cardId values are stored.
        /// </summary>
        /// <param name="page">Page</param>
        /// <param name="fillIfDoesNotExist">Determines if database should be filled from cards table if LastCardId table does not exist or there is no value for the pages.</param>
        /// <returns>UnifiedCardId</returns>
        public OfflineCardId GetNextCardId(Page page, bool fillIfDoesNotExist)
        {
            // The helper works on the LastCardId table through this manager's ILastCardDbManager
            // members; a null from it is returned as null.
            var nextId = this._LastCardIdHelper.GetNextId(this.GetLastCardIdTableName(null), page.Name, fillIfDoesNotExist);
            if (nextId == null)
            {
                return null;
            }

            return new OfflineCardId(nextId.Value);
        }
        /// <summary>
        /// Returns last cardId values stored. Each page table has a last number stored in a column.
        /// </summary>
        /// <returns>Dictionary of last cardId values</returns>
        public IDictionary<string, OfflineCardId> GetLastCardIds()
        {
            // A missing LastCardId table gives an empty dictionary instead of an error; otherwise
            // each stored name maps to its id.
            if (!this._DbHelper.CheckTableExists("LastCardId"))
            {
                return new Dictionary<string, OfflineCardId>();
            }

            return this._DbHelper.GetLastIds("LastCardId")
                .ToDictionary(li => li.Key, li => new OfflineCardId(li.Value));
        }

        public OfflineCardId GetLastCardId(Page page)
        {
            // Reads the stored value without allocating a new one; a null from the helper is
            // returned as null.
            var nextId = this._DbHelper.GetLastId("LastCardId", page.Name);
            if (nextId == null)
            {
                return null;
            }

            return new OfflineCardId(nextId.Value);
        }

        /// <summary>
        /// Resets cardId values stored. Needed for "reset operational data" feature.
        /// </summary>
        /// <param name="lastCardIds">Filled cardId values</param>
        public void ResetLastCardIds(IDictionary<string, OfflineCardId> lastCardIds)
        {
            // Unwraps each OfflineCardId to its integer value before passing the map on; a null
            // value in the dictionary throws when unwrapped.
            this._DbHelper.ResetLastIds("LastCardId", lastCardIds.ToDictionary(lci => lci.Key, lci => lci.Value.Value));
        }

        /// <summary>
        /// Sets last cardId in db for the table pointed by "page".
        /// </summary>
        /// <param name="page">Page</param>
        /// <param name="cardId">New cardId</param>
        public void SetLastCardId(Page page, OfflineCardId cardId)
        {
            // Overwrites the page's stored id with the given card id's value.
            this._DbHelper.SetLastId("LastCardId", page.Name, cardId.Value);
        }

        /// <summary>
        /// Replace current cardId with new cardId
        /// </summary>
        /// <param name="page">Page</param>
        /// <param name="currentCardId">Current CardId</param>
        /// <param name="newCardId">New CardId</param>
        public void ReplaceCardIdWithNew(Page page, OfflineCardId currentCardId, OfflineCardId newCardId)
        {
            // first update the last cardId column value
            this._DbHelper.SetLastId("LastCardId", page.Name, newCardId.Value);
            // update the records
            this._DbHelper.RunSql(SQLScriptGenerator.Instance.GenerateUpdateCardIdSql(page, currentCardId, newCardId));
        }

        /// <summary>
        /// Explicit implementations for LastCardIdHelper; they take the table name as an argument
        /// and forward it unchanged to _DbHelper.
        /// </summary>
        int? ILastCardDbManager.GetLastId(string tableName, string key)
        {
            return this._DbHelper.GetLastId(tableName, key);
        }

        void ILastCardDbManager.SetLastId(string tableName, string key, int nextId)
        {
            this._DbHelper.SetLastId(tableName, key, nextId);
        }

        void ILastCardDbManager.InsertLastId(string tableName, string key, int id)
        {
            this._DbHelper.InsertLastId(tableName, key, id);
        }

        protected override void Dispose(bool disposing)
        {
            // The manager owns the cached statements and finalizes them here, before the helper
            // and the base class are disposed; callers already finalized their per-call
            // statements.
            object[] statements = _StatementsByPageName.Values.ToArray();
            for (int i = 0; i < statements.Length; i++)
            {
                var statement = (IntPtr)statements[i];
                SQLite.SQLite3.Finalize(statement);
            }
            this._DbHelper.Dispose();
            base.Dispose(disposing);
        }
        #endregion
    }
}
