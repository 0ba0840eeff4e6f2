/*
 * Gives one class over a set of per-area database managers (cards, change log, settings, user key
 * selections, flow filters, number series, exchange rates, GPS positions, user info). Concrete
 * subclasses supply the connection, the managers, the table creation and the real transaction.
 * Initialize clears the caches, optionally opens the connection, lets the subclass build its
 * managers, creates the general tables in a transaction and then migrates them by the stored
 * DbVersionGeneral setting. Many public calls first enter one shared monitor lock, and
 * RunInTransaction takes it too, so a nested call from the same thread runs its work inside the
 * outer transaction. Two in-memory caches sit in front of their managers and are reset when their
 * tables are replaced: key selections by customer, and flow filters by page.
 */
using AldeLin.Card;
using AldeLin.GPSTracking;
using AldeLin.List;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Offline;
using AldeLin.Synchronization;
using AldeLin.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AldeLin.Database
{
    /// <summary>
    /// T appears only as the type argument of the manager fields; this class never uses a T value
    /// itself.
    /// </summary>
    public abstract class DatabaseManagerBase<T> : IDatabaseManager, IDisposable where T : class
    {
        /// <summary>
        /// Static in a generic class, so there is one lock per closed type T, shared by every
        /// instance with that T (live and backup managers alike). Monitor is reentrant, so a thread
        /// that already holds it can enter again through nested calls.
        /// </summary>
        private static object __Lock = new object();

        /// <summary>
        /// Suffix made by GetDbTypePostFix, one of "1", "2" or "backup"; ChangeDbType replaces it
        /// with the other manager's suffix.
        /// </summary>
        protected string _DbTypePostFix;
        /// <summary>
        /// None of these managers is assigned in this class, so they hold null until a subclass
        /// sets them. Initialize calls InitDbManagers before this class first uses them, in
        /// CreateGeneralTables and UpdateGeneralSchema.
        /// </summary>
        protected IUserKeySelectionDBManager<T> _UserKeySelectionDBManager;
        protected ICardDBManager<T> _CardDBManager;
        protected ISettingDBManagerTransaction<T> _SettingDBManager;
        protected IChangeLogDBManager<T> _ChangeLogDbManager;
        protected IUserInfoDBManagerTransaction<T> _UserInfoDBManager;
        protected IExchangeRateDBManager<T> _ExchangeRateDBManager;
        protected IGPSTrackingDBManager<T> _GPSTrackingDbManager;
        protected INoSeriesDBManager<T> _NoSeriesDBManager;
        protected IFlowFilterDBManager<T> _FlowFilterDBManager;

        /// <summary>
        /// Outer key is the customer number (empty string for none), inner key is the page object
        /// id; GetUserKeySelection fills it lazily.
        /// </summary>
        protected Dictionary<string, Dictionary<int, UserKeySelection>> _UserKeySelectionCache = new Dictionary<string, Dictionary<int, UserKeySelection>>();

        /// <summary>
        /// Page name to flow filters, filled by GetFlowFilters(string); Initialize,
        /// InsertFlowFilters, UpdateFlowFilters and DeleteFlowFilters all clear it.
        /// </summary>
        protected Dictionary<string, IList<FlowFilterItem>> _FlowFilterCache = new Dictionary<string, IList<FlowFilterItem>>();

        public IDatabaseBackupHandler DatabaseBackupHandler { get; private set; }
        public string DbTypePostFix { get { return _DbTypePostFix; } }
        /// <summary>
        /// True while the outermost RunInTransaction on this instance runs; nested calls read it to
        /// join that transaction instead of opening a second real one.
        /// </summary>
        private bool _IsInTransaction;

        /// <summary>
        /// The backup handler is initialized right away, before any connection is opened; the
        /// suffix is fixed here until ChangeDbType replaces it.
        /// </summary>
        public DatabaseManagerBase(IDatabaseBackupHandler databaseBackupHandler, DatabaseType dbType)
        {
            DatabaseBackupHandler = databaseBackupHandler;
            _DbTypePostFix = GetDbTypePostFix(dbType);
            DatabaseBackupHandler.Init();
        }

        public void Initialize()
        {
            Initialize(true);
        }

        /// <summary>
        /// Order matters: the caches are cleared first so no entries from an earlier database
        /// survive, the connection is opened before InitDbManagers, and the general tables exist
        /// before UpdateGeneralSchema reads DbVersionGeneral from them. false skips OpenConnection
        /// only.
        /// </summary>
        public void Initialize(bool openConnection)
        {
            _FlowFilterCache.Clear();
            _UserKeySelectionCache.Clear();
            if (openConnection)
            {
                OpenConnection();
            }

            InitDbManagers();
            // Outside an existing transaction the object comes from
            // RunInTransactionReal(Action<object>); inside one, CreateGeneralTables gets null.
            RunInTransaction((transaction) =>
            {
                CreateGeneralTables(transaction);
            });
            UpdateGeneralSchema();
        }

        /// <summary>
        /// Runs the general schema migration in numbered steps inside one transaction. The version
        /// is read once; every step numbered above it runs in order and saves its own number. For a
        /// stored 1, steps 2 and 3 run and the setting ends at 3. For 3, nothing runs and no
        /// transaction is opened.
        /// </summary>
        private void UpdateGeneralSchema()
        {
            Action updateSchemaAction = null; // this is used for not creating action needlessly

            // Loaded without a default value; any value below 1 makes every step run.
            int currentDbVersion = LoadSettingInt("DbVersionGeneral");
            if (currentDbVersion < 1 || currentDbVersion < 2 || currentDbVersion < 3)
            {
                updateSchemaAction = () =>
                {
                    if (currentDbVersion < 1)
                    {
                        // Version 1 step: change log columns (creation time, upload flags, key,
                        // first and second line, modified time, group id), the modified-value
                        // caption and upload columns, modified-time columns for user key
                        // selections and flow filters, and removal of the auto-increment columns.
                        AddCreationTimeColumnToChangeLog();
                        AddFieldCaptionColumnToChangeLogModifiedValue();
                        AddModifiedTimeColumnToUserKeySelection();
                        AddModifiedTimeColumnToFlowFilter();
                        RemoveAutoIncrementColumnsFromChangeLog();
                        AddUploadNeededColumnToChangeLog();
                        AddUploadNeededColumnToChangeLogModifiedValue();
                        AddKeyColumnToChangeLog();
                        AddFirstAndSecondLineToChangeLog();
                        AddModifiedTimeToChangeLog();
                        AddGroupIdToChangeLog();
                        // Each step records its own number right after its work, so the stored
                        // value names the last step that ran in this action.
                        SaveSetting("DbVersionGeneral", 1);
                    }
                    if (currentDbVersion < 2)
                    {
                        // Version 2 step: parent key, parent page name and parent card id columns,
                        // then indexes on key, parent key and the two page-name/card-id pairs.
                        AddParentKeyColumnToChangeLog();
                        AddParentPageNameColumnToChangeLog();
                        AddParentCardIdColumnToChangeLog();
                        AddKeyIndexToChangeLog();
                        AddParentKeyIndexToChangeLog();
                        AddPageNameCardIdIndexToChangeLog();
                        AddParentPageNameCardIdIndexToChangeLog();
                        SaveSetting("DbVersionGeneral", 2);
                    }
                    if (currentDbVersion < 3)
                    {
                        // Version 3 step: adds the key to the change log hierarchy.
                        AddKeyToChangeLogHierarchy();
                        SaveSetting("DbVersionGeneral", 3);
                    }
                };
                RunInTransaction(updateSchemaAction);
            }
        }

        /// <summary>
        /// Live2 gives "2" and Backup gives "backup"; Live1 and any other value fall to the default
        /// and give "1".
        /// </summary>
        protected static string GetDbTypePostFix(DatabaseType dbType)
        {
            switch (dbType)
            {
                case DatabaseType.Live2:
                    {
                        return "2";
                    }
                case DatabaseType.Backup:
                    {
                        return "backup";
                    }
                case DatabaseType.Live1:
                default:
                    {
                        return "1";
                    }
            }
        }

        /// <summary>
        /// Takes the list built so far, appends one field in the subclass's query syntax with the
        /// given direction, and returns the new list; GetAldeLinKeys starts from an empty string
        /// and feeds each result back in.
        /// </summary>
        protected abstract string AddFieldToKeyList(string keyList, Field fieldObject, bool ascending);

        /// <summary>
        /// Migration wrappers: each forwards one step to the change log, user key selection or flow
        /// filter manager. The virtual ones let a subclass replace or skip a step.
        /// </summary>
        protected virtual void AddCreationTimeColumnToChangeLog()
        {
            _ChangeLogDbManager.AddCreationTimeColumnToChangeLog();
        }

        protected virtual void AddFieldCaptionColumnToChangeLogModifiedValue()
        {
            _ChangeLogDbManager.AddFieldCaptionColumnToChangeLogModifiedValue();
        }

        protected virtual void AddModifiedTimeColumnToUserKeySelection()
        {
            _UserKeySelectionDBManager.AddModifiedTimeColumn();
        }

        protected virtual void AddModifiedTimeColumnToFlowFilter()
        {
            _FlowFilterDBManager.AddModifiedTimeColumn();
        }

        protected virtual void AddUploadNeededColumnToChangeLog()
        {
            _ChangeLogDbManager.AddUploadNeededColumnToChangeLog();
        }

        protected virtual void AddUploadNeededColumnToChangeLogModifiedValue()
        {
            _ChangeLogDbManager.AddUploadNeededColumnToChangeLogModifiedValue();
        }

        /// <summary>
        /// Existing change logs are back-filled only when the manager reports that it added the
        /// column just now. Each card's key is then written onto its change log, and items whose
        /// card gives a null or empty key are left as they are.
        /// </summary>
        protected virtual void AddKeyColumnToChangeLog()
        {
            if (_ChangeLogDbManager.AddKeyColumnToChangeLog())
            {
                // Update existing changelogs to have a key
                foreach (var changeLog in _ChangeLogDbManager.GetChangeLogItems(UploadNeededType.All, withModifiedValues: false))
                {
                    // The change log item holds only the page name and card id, so a Page built
                    // from the name is what GetKey receives.
                    string key = _CardDBManager.GetKey(new Page(changeLog.PageName), changeLog.CardId);
                    if (!string.IsNullOrEmpty(key))
                    {
                        _ChangeLogDbManager.SetChangeLogKey(changeLog.Id, key);
                    }
                }
            }
        }

        /// <summary>
        /// Part of the version 1 step; private, so subclasses cannot override it.
        /// </summary>
        private void RemoveAutoIncrementColumnsFromChangeLog()
        {
            _ChangeLogDbManager.RemoveAutoIncrementColumns();
        }

        protected void AddModifiedTimeToChangeLog()
        {
            _ChangeLogDbManager.AddModifiedTimeColumnToChangeLog();
        }

        protected void AddFirstAndSecondLineToChangeLog()
        {
            _ChangeLogDbManager.AddFirstAndSecondLineToChangeLog();
        }

        protected void AddGroupIdToChangeLog()
        {
            _ChangeLogDbManager.AddGroupIdToChangeLog();
        }

        public void AddParentKeyColumnToChangeLog()
        {
            _ChangeLogDbManager.AddParentKeyToChangeLog();
        }

        public void AddParentCardIdColumnToChangeLog()
        {
            _ChangeLogDbManager.AddParentCardIdToChangeLog();
        }

        public void AddParentPageNameColumnToChangeLog()
        {
            _ChangeLogDbManager.AddParentPageNameToChangeLog();
        }

        public void AddParentKeyIndexToChangeLog()
        {
            _ChangeLogDbManager.AddParentKeyIndexToChangeLog();
        }

        public void AddKeyIndexToChangeLog()
        {
            _ChangeLogDbManager.AddKeyIndexToChangeLog();
        }

        public void AddPageNameCardIdIndexToChangeLog()
        {
            _ChangeLogDbManager.AddPageNameCardIdIndexToChangeLog();
        }

        public void AddParentPageNameCardIdIndexToChangeLog()
        {
            _ChangeLogDbManager.AddParentPageNameCardIdIndexToChangeLog();
        }

        public void AddKeyToChangeLogHierarchy()
        {
            _ChangeLogDbManager.AddKeyToChangeLogHierarchy();
        }

        /// <summary>
        /// Overload for work that needs no transaction object.
        /// </summary>
        public void RunInTransaction(Action work)
        {
            RunInTransaction(work, null);
        }

        /// <summary>
        /// Overload for work that receives the transaction object, or null when it joins an outer
        /// transaction.
        /// </summary>
        public void RunInTransaction(Action<object> work)
        {
            RunInTransaction(null, work);
        }

        /// <summary>
        /// The lock is held for the whole call, and only the outermost call on this instance opens
        /// a real transaction through RunInTransactionReal. A nested call runs its work directly,
        /// and the Action&lt;object&gt; variant then gets null instead of a transaction object.
        /// When workWithoutParam is non-null it is used and workWithParam is ignored.
        /// </summary>
        public void RunInTransaction(Action workWithoutParam, Action<object> workWithParam)
        {
            AcquireLock();
            // Read while holding the lock. Because Monitor is reentrant, a nested call from the
            // same thread gets here and sees true.
            bool alreadyInTransaction = _IsInTransaction;
            if (!alreadyInTransaction)
            {
                _IsInTransaction = true;
            }
            try
            {
                // Inside an outer transaction the work simply joins it; an exception thrown here
                // passes up to the outer call, and so to its RunInTransactionReal.
                if (alreadyInTransaction)
                {
                    if (workWithoutParam != null) workWithoutParam();
                    else workWithParam(null);
                }
                else
                {
                    if (workWithoutParam != null) RunInTransactionReal(workWithoutParam);
                    else RunInTransactionReal(workWithParam);
                }
            }
            finally
            {
                // Only the call that set the flag clears it, so an inner call cannot end the outer
                // call's state; the finally block also releases the lock when the work throws.
                if (!alreadyInTransaction)
                {
                    _IsInTransaction = false;
                }
                ReleaseLock();
            }
        }

        public virtual void AcquireLock()
        {
            AcquireLock(false);
        }

        /// <summary>
        /// In this class the configDownload flag is ignored; both overloads end in Monitor.Enter on
        /// the shared lock. They are virtual so a subclass can change the locking.
        /// </summary>
        public virtual void AcquireLock(bool configDownload)
        {
            System.Threading.Monitor.Enter(__Lock);
        }

        public virtual void ReleaseLock()
        {
            ReleaseLock(false);
        }

        /// <summary>
        /// Must pair with an AcquireLock on the same thread; Monitor.Exit throws
        /// SynchronizationLockException when the calling thread does not hold the lock.
        /// </summary>
        public virtual void ReleaseLock(bool configDownload)
        {
            System.Threading.Monitor.Exit(__Lock);
        }

        /// <summary>
        /// Subclass hooks that Initialize calls in this order: OpenConnection (when requested),
        /// InitDbManagers, then CreateGeneralTables inside a transaction.
        /// </summary>
        public abstract void OpenConnection();
        public abstract void InitDbManagers();
        public abstract void CreateGeneralTables(object transaction);


        /// <summary>
        /// The backup handler performs the whole copy, with this manager as source and the given
        /// manager as destination.
        /// </summary>
        public void CopyTo(IDatabaseManager dstDababaseManager)
        {
            DatabaseBackupHandler.Copy(this, dstDababaseManager);
        }
        /// <summary>
        /// Perform the actual transaction. RunInTransaction calls them only for the outermost call,
        /// and it already holds the lock when it does.
        /// </summary>
        public abstract void RunInTransactionReal(Action work);
        public abstract void RunInTransactionReal(Action<object> work);
        /// <summary>
        /// This function is only for switching Addon version, not for using normally!
        /// </summary>
        /// <param name="newDbManager"></param>
        public virtual void ChangeDbType(IDatabaseManager newDbManager)
        {
            // Both databases are closed before the suffix is taken over. The backup handler then
            // learns the new suffix, and Initialize reopens this manager, clears its caches and
            // runs the table and schema steps against the database the new suffix names.
            CloseDb();
            newDbManager.CloseDb();
            this._DbTypePostFix = newDbManager.DbTypePostFix;
            this.DatabaseBackupHandler.ChangeDbType(this._DbTypePostFix);
            Initialize();
        }
        public abstract void CloseDb();

        /// <summary>
        /// Builds the sort-key list for a query. The field numbers are read from the KeyByField
        /// value of the first list item, separated by commas, for example "1,3". Numbers that match
        /// no field are skipped. Returns an empty string for the AldeLinKey page itself and for a
        /// null or empty key list.
        /// </summary>
        protected string GetAldeLinKeys(Page page, IList<AldeLin.List.ListItem> aldeLinKeys)
        {
            // Page name check comes before the null check, so the AldeLinKey page gets an empty
            // string even with keys.
            if (page.Name == "AldeLinKey")
            {
                // AldeLinKeys on the AldeLinKey page itself could not be evaluated
                return string.Empty;
            }

            if (aldeLinKeys == null || aldeLinKeys.Count == 0)
            {
                return string.Empty;
            }

            // The direction comes from the page's user key selection (cached, stored or default)
            // and is applied to every field in the list.
            UserKeySelection keySelection = GetUserKeySelection(page);

            // Only the first list item is read; its KeyByField value is split on commas, with no
            // trimming of the parts.
            var filterKeys = aldeLinKeys[0].GetFieldByName("KeyByField").Value.Split(',');

            string aldeLinKeys_ = string.Empty;

            foreach (string filterKey in filterKeys)
            {
                // Offline pages resolve numbers against their own fields. Other pages search every
                // configured page with the same table number and use the first match. For "1,3" on
                // an online page, field 1 may come from one such page and field 3 from another.
                if (page.IsOffline)
                {
                    Field fieldObject = page.GetFieldByNo(filterKey);
                    if (fieldObject != null)
                        aldeLinKeys_ = AddFieldToKeyList(aldeLinKeys_, fieldObject, keySelection.Ascending);
                }
                else
                {
                    // find field on pages with same table nos.
                    var pagesWithSameTableNo = SessionManager.Instance.Configuration.GetPagesByTableNo(page.TableNo);
                    foreach (var page_ in pagesWithSameTableNo)
                    {
                        Field fieldObject = page_.GetFieldByNo(filterKey);
                        if (fieldObject != null)
                        {
                            aldeLinKeys_ = AddFieldToKeyList(aldeLinKeys_, fieldObject, keySelection.Ascending);
                            // Stop at the first page that has the number, so each number adds at
                            // most one field.
                            break;
                        }
                    }
                }
            }

            return aldeLinKeys_;
        }

        /// <summary>
        /// Creates missing card tables and migrates the existing ones by DbVersionCards, all in one
        /// transaction. For a stored 1, existing tables are left alone, new tables are created with
        /// their index, the null-to-empty step runs and the setting becomes 3. For 0, the
        /// auto-increment and last-card-id steps run as well. The value 2 is never written here.
        /// </summary>
        public virtual void CreateTableForCards(IEnumerable<Page> pages)
        {
            // Read once outside the transaction, so the branches below all use the version the run
            // began with, even after the action saves new values.
            int currentDbVersion = LoadSettingInt("DbVersionCards");
            Trace.LogInfo("CreateTableForPages: dbVersion = " + currentDbVersion + " , dbType = " + _DbTypePostFix);
            RunInTransaction(() =>
            {
                // Fetched once before the loop; tables created inside the loop are not added to
                // this list.
                var existingTableNames = _CardDBManager.GetTableNames();

                foreach (var page in pages)
                {
                    // A new table gets its index at once. An existing one is changed only on a
                    // database below version 1, where it loses its auto-increment column and then
                    // gets the index.
                    if (!existingTableNames.Contains(page.Name))
                    {
                        _CardDBManager.CreateTable(page);
                        _CardDBManager.AddIndexToTable(page);
                    }
                    else if (currentDbVersion < 1)
                    {
                        _CardDBManager.RemoveAutoIncrementColumn(page);
                        _CardDBManager.AddIndexToTable(page);
                    }
                }
                if (currentDbVersion < 1)
                {
                    // Runs after the table loop, so FillLastCardId also covers the tables just
                    // created.
                    _CardDBManager.CreateLastCardIdTable();
                    foreach (var page in pages)
                    {
                        _CardDBManager.FillLastCardId(page);
                    }
                    SaveSetting("DbVersionCards", 1);
                }
                if (currentDbVersion < 3)
                {
                    foreach (var page in pages)
                    {
                        foreach (var field in page.Fields)
                        {
                            // Only text and code fields have their null values turned into empty
                            // strings; other field types keep their nulls.
                            if (field.IsText || field.IsCode)
                            {
                                _CardDBManager.SetNullValuesToEmpty(page, field);
                            }
                        }
                    }
                    SaveSetting("DbVersionCards", 3);
                }
            });
        }

        /// <summary>
        /// With useTransaction true the insert runs inside RunInTransaction and so under the lock.
        /// The false branch takes neither the lock nor a transaction.
        /// </summary>
        public void InsertData(Data data, Page page, bool useTransaction)
        {
            if (useTransaction)
            {
                Action action = () =>
                {
                    _CardDBManager.InsertData(page, data);
                };
                RunInTransaction(action);
            }
            else
            {
                _CardDBManager.InsertData(page, data);
            }
        }

        /// <summary>
        /// With checkCardExisting, the item is turned into a card and its column values are passed
        /// to CheckCardExisting with no card id before the row is inserted. What happens on a clash
        /// is up to the card manager. No lock is taken here.
        /// </summary>
        public void InsertDataItem(DataItem dataItem, OfflineCardId cardId, Page page, bool checkCardExisting)
        {
            if (checkCardExisting)
            {
                // A temporary Data serves only to build the card from the item.
                var data = new Data();
                var card = data.CreateCard(dataItem, page);
                var newModifiedValues = GetModifiedValuesFromCard(card);
                _CardDBManager.CheckCardExisting(page, null, newModifiedValues);
            }
            _CardDBManager.InsertDataItem(page, dataItem, cardId);
        }

        /// <summary>
        /// Finds the card by its key values. The bool result tells InsertOrUpdateData whether a row
        /// was updated; false there leads to an insert.
        /// </summary>
        public bool UpdateDataItem(DataItem dataItem, Page page, bool notDeletedOnly)
        {
            return _CardDBManager.UpdateDataItem(page, dataItem, notDeletedOnly);
        }

        /// <summary>
        /// Finds the card by its local card id; the result has the same meaning as in the other
        /// overload.
        /// </summary>
        public bool UpdateDataItem(DataItem dataItem, OfflineCardId cardId, Page page)
        {
            return _CardDBManager.UpdateDataItem(page, dataItem, cardId);
        }

        /// <summary>
        /// Forwards to the card manager's DeleteMarked for the page, without the lock.
        /// </summary>
        public void DeleteMarkedCards(Page page)
        {
            _CardDBManager.DeleteMarked(page);
        }

        /// <summary>
        /// Read accessors like this one hold the shared lock only around the single manager call;
        /// the returned object is no longer covered by the lock.
        /// </summary>
        public Data GetCard(Page page, OfflineCardId cardId, bool notDeletedOnly)
        {
            AcquireLock();
            try
            {
                return _CardDBManager.GetCard(page, cardId, notDeletedOnly);
            }
            finally
            {
                ReleaseLock();
            }
        }

        public OfflineCardId GetCardIdByKeys(Page page, DataItem dataItem, bool notDeletedOnly)
        {
            AcquireLock();
            try
            {
                return _CardDBManager.GetCardIdByKeys(page, dataItem, notDeletedOnly);
            }
            finally
            {
                ReleaseLock();
            }
        }

        public IDictionary<string, OfflineCardId> GetLastCardIds()
        {
            AcquireLock();
            try
            {
                return _CardDBManager.GetLastCardIds();
            }
            finally
            {
                ReleaseLock();
            }
        }

        public OfflineCardId GetLastCardId(Page page)
        {
            AcquireLock();
            try
            {
                return _CardDBManager.GetLastCardId(page);
            }
            finally
            {
                ReleaseLock();
            }
        }

        /// <summary>
        /// Forwards the id map unchanged, without the lock; it takes the same shape that
        /// GetLastCardIds returns.
        /// </summary>
        public void ResetLastCardIds(IDictionary<string, OfflineCardId> lastCardIds)
        {
            _CardDBManager.ResetLastCardIds(lastCardIds);
        }

        public OfflineCardId GetNextCardId(Page page)
        {
            AcquireLock();
            try
            {
                // this seems to be needed to calculate new card ids offline since page numbers are not cached
                return _CardDBManager.GetNextCardId(page, fillIfDoesNotExist: true);
            }
            finally
            {
                ReleaseLock();
            }
        }

        public string GetCardKey(Page page, OfflineCardId cardId)
        {
            AcquireLock();
            try
            {
                return _CardDBManager.GetKey(page, cardId);
            }
            finally
            {
                ReleaseLock();
            }
        }

        /// <summary>
        /// Merges all the modifications of one card into one entry, keyed by page name and local
        /// card id. A repeated card keeps its first flag, page and hierarchy item, takes the latest
        /// Data and appends the new type. A Creation then an Update of one card gives Types
        /// [Creation, Update], the Update's Data and first = true.
        /// </summary>
        private static void AddModificationResultEntry(Dictionary<UnifiedCardId, KeyValuePair<ModificationResultDataEntry, bool>> result, Page page, Data data, OfflineCardId cardId, bool first, CardModificationType type, ChangeLogHierarchyItem hierarchyItem)
        {
            // Built from the page name and card id only, with a null key and the flag set to true.
            var unifiedCardId = new UnifiedCardId(page.Name, cardId, null, true);
            if (result.ContainsKey(unifiedCardId))
            {
                // The KeyValuePair is a copy, but its Key refers to the stored entry (assigning
                // Data would not compile on a struct), so the changes below reach the map without
                // writing back.
                KeyValuePair<ModificationResultDataEntry, bool> current = result[unifiedCardId];
                current.Key.Data = data;
                current.Key.Types.Add(type);
            }
            else
            {
                var entry = new ModificationResultDataEntry { Data = data, Page = page, CardId = cardId, HierarchyItem = hierarchyItem };
                entry.Types.Add(type);
                result[unifiedCardId] = new KeyValuePair<ModificationResultDataEntry, bool>(entry, first);
            }
        }

        /// <summary>
        /// Applies a batch of script change log items to the card tables, in order, and writes a
        /// matching change log entry for each, all under the lock. The card touched by the first
        /// item becomes result.Current, and every other touched card is added to result.Others.
        /// creationTime is stamped on every change log the batch writes.
        /// </summary>
        public ModificationResultData ModifyCard(ChangeLogItems changeLogItems, DateTime creationTime)
        {
            AcquireLock();
            try
            {
                // Key is CardId, but all the modifications of the card was combined
                // Bool is "first" (true) or not (false), only the first is not generated to ChangeLog, others are
                var dataEntryMap = new Dictionary<UnifiedCardId, KeyValuePair<ModificationResultDataEntry, bool>>();
                // Only the first pass through the loop sees true, whatever that item's type; the
                // flag is cleared at the end of each pass.
                bool first = true;
                foreach (var item in changeLogItems.Items)
                {
                    var page = SessionManager.Instance.Configuration.GetPageByName(item.PageName);
                    if (item.Type == CLType.Creation)
                    {
                        ParentInfo parentInfo = null;
                        // Parent info is built only when the whole chain down to a parent card id
                        // is present; otherwise the card is created without a parent.
                        if (item.HierarchyItem != null && item.HierarchyItem.ParentHierarchy != null && item.HierarchyItem.ParentHierarchy.UnifiedCardId != null && item.HierarchyItem.ParentHierarchy.UnifiedCardId.CardId != null)
                        {
                            parentInfo = new ParentInfo(item.HierarchyItem.ParentHierarchy);
                        }

                        // Page defaults are merged into the values for the card row. The change
                        // log below gets only the item's own values.
                        IList<ChangeLogModifiedValue> modifiedValues = GetModifiedValuesWithDefaults(page, item.ModifiedValues.Cast<ChangeLogModifiedValue>());
                        Data data = _CardDBManager.CreateCard(page, item.CardId, null, modifiedValues.Cast<ChangeLogModifiedValue>(), parentInfo);
                        // The id comes from the created data's first item, because item.CardId is
                        // null for a temporary card and the card manager then picks the id.
                        AddModificationResultEntry(dataEntryMap, page, data, data.Items[0].OfflineCardId, first, CardModificationType.Creation, item.HierarchyItem);
                        _ChangeLogDbManager.CreateCard(page, data.Items[0].OfflineCardId, item.ModifiedValues.Cast<ChangeLogModifiedValue>().ToList(), item.HierarchyItem, creationTime, item.IsUploadNeeded, item.CardKey, item.GroupId);
                        // If the card was created from a temporary id then update the cardId of the changes of the card
                        if (item.CardId == null)
                        {
                            // Since item.CardId is null here, the filter reduces to non-creation
                            // items whose CardId is also null. Each gets the new id, so when the
                            // loop reaches a later Update or Deletion for that temporary card, it
                            // works on the card just created.
                            foreach (ChangeLogItemScript i in changeLogItems.Items.Where(i => i.Type != CLType.Creation && (i.CardId == null && item.CardId == null || i.CardId != null && item.CardId != null && i.CardId.Value == item.CardId.Value)))
                            {
                                i.CardId = data.Items[0].OfflineCardId;
                            }
                        }
                    }
                    else if (item.Type == CLType.Update)
                    {
                        // Update writes the row and a change log entry; upload is flagged only
                        // when ModifiedValuesForUpload holds at least one value.
                        Data data = _CardDBManager.UpdateCard(page, item.CardId, item.ModifiedValues.Cast<ChangeLogModifiedValue>());
                        AddModificationResultEntry(dataEntryMap, page, data, item.CardId, first, CardModificationType.Update, item.HierarchyItem);
                        _ChangeLogDbManager.UpdateCard(page, item.CardId, item.ModifiedValues.Cast<ChangeLogModifiedValue>().ToList(), item.HierarchyItem, creationTime, item.ModifiedValuesForUpload.Count() > 0, item.CardKey, item.GroupId);
                    }
                    else if (item.Type == CLType.Deletion)
                    {
                        // Deletion adds a result entry with null data, writes the change log, and
                        // then only marks the card; the row stays until marked cards are deleted.
                        AddModificationResultEntry(dataEntryMap, page, null, item.CardId, first, CardModificationType.Deletion, item.HierarchyItem);
                        _ChangeLogDbManager.DeleteCard(page, item.CardId, item.HierarchyItem, creationTime, item.IsUploadNeeded, item.CardKey, item.GroupId);
                        _CardDBManager.MarkCardForDelete(page, item.CardId);
                    }
                    else if (item.Type == CLType.FunctionCall)
                    {
                        // for the tracking, change to a specific card
                        if (item.ModifiedValues.Count > 0)
                        {
                            Data data = _CardDBManager.UpdateCard(page, item.CardId, item.ModifiedValues.Cast<ChangeLogModifiedValue>());
                            AddModificationResultEntry(dataEntryMap, page, data, item.CardId, first, CardModificationType.Update, item.HierarchyItem);
                        }
                        if (item.IsUploadNeeded)
                        {
                            // Upload list: every function value flagged true, then each modified
                            // value whose field no function value names, flagged false. Function
                            // values {A} and modified values {A, B} give [(A, true), (B, false)],
                            // so a field in both is sent once, as the function value.
                            List<KeyValuePair<ChangeLogModifiedValue, bool>> modifierValuesForUpload = new List<KeyValuePair<ChangeLogModifiedValue, bool>>();
                            foreach (ChangeLogModifiedValueScript fv in item.FunctionValues)
                            {
                                modifierValuesForUpload.Add(new KeyValuePair<ChangeLogModifiedValue, bool>(fv, true));
                            }
                            foreach (var mv in item.ModifiedValues)
                            {
                                if (!(item.FunctionValues.Any(fv => fv.FieldName == mv.FieldName)))
                                {
                                    modifierValuesForUpload.Add(new KeyValuePair<ChangeLogModifiedValue, bool>(mv, false));
                                }
                            }
                            _ChangeLogDbManager.CallFunction(page, item.FunctionField, item.FunctionFieldCaption, item.CardId, item.HierarchyItem, modifierValuesForUpload, creationTime, true, item.CardKey, item.GroupId, item.Type);
                        }
                    }
                    else if (item.Type == CLType.OnOpen || item.Type == CLType.OnClose)
                    {
                        // Open and close events change no card and add no result entry; they are
                        // logged with an empty value list, and only when upload is needed.
                        if (item.IsUploadNeeded)
                        {
                            var modifiedValues = new List<KeyValuePair<ChangeLogModifiedValue, bool>>();
                            _ChangeLogDbManager.CallFunction(page, item.FunctionField, item.FunctionFieldCaption, item.CardId, item.HierarchyItem, modifiedValues, creationTime, true, item.CardKey, item.GroupId, item.Type);
                        }
                    }

                    first = false;
                }

                ModificationResultData result = new ModificationResultData();
                // When no item touched a card (for example a batch of OnOpen items only), Current
                // is not assigned and Others stays empty.
                if (dataEntryMap.Count != 0)
                {
                    // Selects the entry flagged first. Entries added by later items carry false
                    // and go to Others below.
                    KeyValuePair<UnifiedCardId, KeyValuePair<ModificationResultDataEntry, bool>> firstModifedCardInfo = dataEntryMap.First(d => d.Value.Value);
                    result.Current = firstModifedCardInfo.Value.Key;
                    foreach (KeyValuePair<UnifiedCardId, KeyValuePair<ModificationResultDataEntry, bool>> modified in dataEntryMap.Where(d => !d.Value.Value))
                    {
                        result.Others.Add(modified.Value.Key);
                    }
                }
                return result;
            }
            finally
            {
                ReleaseLock();
            }
        }

        /// <summary>
        /// Returns the given values followed by each page default whose field name none of them
        /// uses, so given values win. Given {Name=X} with defaults {Name=Y, Type=Z} gives [Name=X,
        /// Type=Z]. The given sequence is enumerated again for each default.
        /// </summary>
        private IList<ChangeLogModifiedValue> GetModifiedValuesWithDefaults(Page page, IEnumerable<ChangeLogModifiedValue> modifiedValues)
        {
            // Collect "justCheck" values from page criterias and defaults
            var defaultValues = CardCreator.CollectDefaultValues(page);
            var result = new List<ChangeLogModifiedValue>(modifiedValues);
            // add default values
            foreach (var kvp in defaultValues)
            {
                bool modifiedValuesContains = false;
                foreach (var item in modifiedValues)
                {
                    if (item.FieldName == kvp.Key)
                    {
                        modifiedValuesContains = true;
                        break;
                    }
                }
                if (!modifiedValuesContains)
                {
                    result.Add(new ChangeLogModifiedValue { FieldName = kvp.Key, NewValue = kvp.Value });
                }
            }

            return result;
        }

        /// <summary>
        /// Applies one stored change log item to this database without writing a new change log.
        /// Only GetLastCardId and GetCard below take the lock; the writes themselves run without
        /// it.
        /// </summary>
        public void ReplayChangeLog(ChangeLogItem changeLogItem, ChangeLogHierarchyItem hierarchyItem, bool isAlreadyCreated, IDatabaseManager activeLiveDbManager)
        {
            Trace.LogInfo("DataBaseManagerBase::ReplayChangeLog: called, DBType = {0}", _DbTypePostFix);
            var page = SessionManager.Instance.Configuration.GetPageByName(changeLogItem.PageName);
            // A creation already applied (isAlreadyCreated) is not created again; it falls into
            // the update branch below, which writes its values onto the existing card.
            if (changeLogItem.Type == CLType.Creation && !isAlreadyCreated)
            {
                // Read before the card is created, so the comparison below sees the previous
                // highest id.
                var lastCardId = GetLastCardId(page);
                ParentInfo parentInfo = null;
                if (hierarchyItem != null && hierarchyItem.ParentHierarchy != null && hierarchyItem.ParentHierarchy.UnifiedCardId != null && hierarchyItem.ParentHierarchy.UnifiedCardId.CardId != null)
                {
                    parentInfo = new ParentInfo(hierarchyItem.ParentHierarchy);
                }

                IList<ChangeLogModifiedValue> modifiedValues = GetModifiedValuesWithDefaults(page, changeLogItem.ModifiedValues);

                // The card keeps the id and key from the change log and gets the page defaults
                // merged in.
                _CardDBManager.CreateCardWithoutReturn(page, changeLogItem.CardId, changeLogItem.CardKey, modifiedValues, parentInfo);
                // Keeps the page's last card id at the highest replayed id: last 10 with replayed
                // 12 sets 12, and replayed 7 leaves 10.
                if (changeLogItem.CardId.Value > lastCardId.Value)
                {
                    _CardDBManager.SetLastCardId(page, changeLogItem.CardId);
                }
                Trace.LogInfo("DataBaseManagerBase::ReplayChangeLog: card created");
            }
            else if (changeLogItem.Type == CLType.Update || changeLogItem.Type == CLType.FunctionCall || changeLogItem.Type == CLType.BlobUpload || changeLogItem.Type == CLType.BlobDeletion || changeLogItem.Type == CLType.OnOpen || changeLogItem.Type == CLType.OnClose || isAlreadyCreated)
            {
                // retrieve old content first and then set the old default values, the changed by the similar transaction
                var currentCard = GetCard(page, changeLogItem.CardId, false).CreateCard(page, page);

                // Only values of the card's columns are written (a blob change names its blob field,
                // which has none). Without such values the card row is left untouched and only the key is updated.
                var columnValues = changeLogItem.ModifiedValues.Where(v => SQLScriptGeneratorBase.IsColumnField(page.GetFieldByName(v.FieldName))).ToList();
                if (columnValues.Count > 0)
                {
                    _CardDBManager.UpdateCardWithoutReturn(page, changeLogItem.CardId, columnValues);
                }
                // currentCard was read before the update, so currentCard.Key is the old key.
                // UpdateKeyToCard then also rewrites rows holding that old key's short form on
                // other offline pages with the same table number.
                if (!string.IsNullOrEmpty(changeLogItem.CardKey))
                {
                    UpdateKeyToCard(currentCard.Page, currentCard.OfflineCardId, changeLogItem.CardKey, currentCard.Key, SessionManager.Instance.Configuration.Pages);
                }
                Trace.LogInfo("DataBaseManagerBase::ReplayChangeLog: card updated");
            }
            else if (changeLogItem.Type == CLType.Deletion)
            {
                new CardDownloader().Load(new CardLoadParam(page, changeLogItem.CardId));
                // The card is only marked, so its row remains until marked cards are deleted.
                _CardDBManager.MarkCardForDelete(page, changeLogItem.CardId);
                Trace.LogInfo("DataBaseManagerBase::ReplayChangeLog: card deleted");
            }
        }

        /// <summary>
        /// Returns the updated card data from the card manager, under the lock.
        /// </summary>
        public Data UpdateCard(Page page, OfflineCardId cardId, IEnumerable<ChangeLogModifiedValue> modifications)
        {
            AcquireLock();
            try
            {
                return _CardDBManager.UpdateCard(page, cardId, modifications);
            }
            finally
            {
                ReleaseLock();
            }
        }

        /// <summary>
        /// Takes the local card id from the change log item and overwrites that card with the
        /// server card's values.
        /// </summary>
        public void UpdateCard(Card.Card serverCard, VisibleChangeLogItem changeLogItem)
        {
            UpdateCard(serverCard, changeLogItem.CardId);
        }

        /// <summary>
        /// Writes each column field of the server card, plus its key, onto the local row;
        /// GetModifiedValuesFromCard drops the fields that have no column.
        /// </summary>
        public void UpdateCard(Card.Card serverCard, OfflineCardId cardId)
        {
            AcquireLock();
            try
            {
                var modifiedValues = GetModifiedValuesFromCard(serverCard);
                _CardDBManager.UpdateCardWithoutReturn(serverCard.Page, cardId, serverCard.Key, modifiedValues);
            }
            finally
            {
                ReleaseLock();
            }
        }

        /// <summary>
        /// Creates the local card under the change log item's id with the server key and the server
        /// card's column values.
        /// </summary>
        public void CreateCard(Card.Card serverCard, VisibleChangeLogItem changeLogItem)
        {
            AcquireLock();
            try
            {
                ParentInfo parentInfo = null;
                // The chain needed here is ParentHierarchy.ParentHierarchy down to a card id, one
                // level deeper than in ModifyCard; without it the card is created with no parent.
                if (changeLogItem.ParentHierarchy != null && changeLogItem.ParentHierarchy.ParentHierarchy != null && changeLogItem.ParentHierarchy.ParentHierarchy.UnifiedCardId != null && changeLogItem.ParentHierarchy.ParentHierarchy.UnifiedCardId.CardId != null)
                {
                    parentInfo = new ParentInfo(changeLogItem.ParentHierarchy.ParentHierarchy);
                }

                var modifiedValues = GetModifiedValuesFromCard(serverCard);
                _CardDBManager.CreateCard(serverCard.Page, changeLogItem.CardId, serverCard.Key, modifiedValues, parentInfo);
            }
            finally
            {
                ReleaseLock();
            }
        }

        /// <summary>
        /// Turns a card into change values: only column fields, each with the real form of its
        /// modified value. ToList takes the values at call time, so later changes to the card are
        /// not reflected.
        /// </summary>
        private static IEnumerable<ChangeLogModifiedValue> GetModifiedValuesFromCard(Card.Card card)
        {
            return card.Items.Where(item => SQLScriptGeneratorBase.IsColumnField(item.Field)).Select(item =>
            {
                // readonly fields are re-read on server side and new values will be saved into db
                return new ChangeLogModifiedValue { FieldName = item.Field.Name, NewValue = item.ValueModified.GetReal() };
            }).ToList();
        }

        /// <summary>
        /// Sets a new key on a card, then looks for the old key's short form on other offline pages
        /// with the same table number. shortKeysByPages maps page name to a short key dictionary
        /// shared across calls. A page that already lists the old short key is skipped. When no row
        /// is updated, the new short key is stored with false; when a row is updated, any entry for
        /// the new short key is removed.
        /// </summary>
        public void UpdateKeysToCard(Page page, OfflineCardId cardId, string key, string oldKey, IList<FilterCriteria> keyCriterias, IList<Page> pages, Dictionary<string, Dictionary<string, bool>> shortKeysByPages)
        {
            Trace.LogInfo("UpdateKeysToCard: page = {0}, key = {1}", page.Name, key);
            AcquireLock();
            try
            {
                // Read with notDeletedOnly true; whether it found a row is passed to the card
                // manager as the last argument.
                Data oldData = _CardDBManager.GetCard(page, cardId, true);
                _CardDBManager.UpdateKeysToCard(page, cardId, key, keyCriterias, oldData.Items.Count > 0);
                // Without an old key there is nothing to look for on other pages, so only this
                // card's key changes.
                if (string.IsNullOrEmpty(oldKey))
                {
                    return;
                }

                // Versions are removed from both keys, and only these short forms are used on the
                // other pages.
                var oldShortKey = Card.Card.RemoveVersionFromKey(oldKey);
                var shortKey = Card.Card.RemoveVersionFromKey(key);
                // pages with same table no.
                foreach (var p in pages.Where(p => p.IsOffline && p.TableNo == page.TableNo && p.Name != page.Name))
                {
                    Dictionary<string, bool> shortKeys = null;
                    if (!shortKeysByPages.TryGetValue(p.Name, out shortKeys))
                    {
                        // A page met for the first time gets an empty dictionary, stored in the
                        // shared map so later calls see it.
                        shortKeys = shortKeysByPages[p.Name] = new Dictionary<string, bool>(); // shortkey -> changelog created
                    }
                    // A page whose dictionary already has the old short key is skipped, so that
                    // key is handled once per page across calls sharing the map.
                    if (!shortKeys.ContainsKey(oldShortKey))
                    {
                        bool updated = _CardDBManager.UpdateKeyToCard(p, key, oldShortKey);
                        if (updated)
                        {
                            shortKeys.Remove(shortKey);
                        }
                        else // outside card
                        {
                            shortKeys[shortKey] = false;
                        }
                    }
                }
            }
            finally
            {
                ReleaseLock();
            }
        }

        /// <summary>
        /// Like UpdateKeysToCard without criteria or bookkeeping. It sets the key, then rewrites
        /// rows holding the old short key on every other offline page with the same table number,
        /// on each call.
        /// </summary>
        public void UpdateKeyToCard(Page page, OfflineCardId cardId, string key, string oldKey, IList<Page> pages)
        {
            Trace.LogInfo("UpdateKeyToCard: page = {0}, key = {1}", page.Name, key);
            AcquireLock();
            try
            {
                _CardDBManager.UpdateKeyToCard(page, cardId, key);
                if (string.IsNullOrEmpty(oldKey))
                {
                    return;
                }

                // pages with same table no.
                foreach (var p in pages.Where(p => p.IsOffline && p.TableNo == page.TableNo && p.Name != page.Name))
                {
                    _CardDBManager.UpdateKeyToCard(p, key, Card.Card.RemoveVersionFromKey(oldKey));
                }
            }
            finally
            {
                ReleaseLock();
            }
        }

        /// <summary>
        /// Matches each deleted card's Keys to the page's key fields in field order, so the i-th
        /// key field gets Keys[i]. Keys ["A", "B"] on a page with key fields F1 and F2 give the
        /// criteria F1 = A and F2 = B. A card with fewer keys than the page has key fields throws
        /// on the index. No lock is taken.
        /// </summary>
        public void DeleteCards(Page page, IList<DeletedCard> deletedCards)
        {
            foreach (DeletedCard deleteCard in deletedCards)
            {
                var filterCriterias = new List<FilterCriteria>();
                int i = 0;
                foreach (var field in page.Fields)
                {
                    if (field.IsKeyField)
                    {
                        filterCriterias.Add(new FilterCriteria(field, Card.FieldValues.FieldValueFactory.CreateWithRealValue(field, deleteCard.Keys[i])));
                        i++;
                    }
                }
                _CardDBManager.DeleteCard(page, filterCriterias);
            }
        }

        /// <summary>
        /// One chunk of the page's records after the bookmark. A record whose key a pending
        /// creation or deletion holds keeps that change's local card id, so it lands on that card.
        /// </summary>
        public Data DownloadData(Page page, string bookmarkKey, bool isTableLastModifiedSyncType, IList<FilterCriteriaCommon> filters, IEnumerable<ChangeLogItem> notDownloadedCreation, IEnumerable<ChangeLogItem> notDownloadedDeletion)
        {
            // One chunk, sized by the page's ChunkSize, is read after the bookmark key by
            // DataDownloader, outside the lock.
            Data data = new DataDownloader().DownloadData(page, filters, page.ChunkSize, bookmarkKey);
            // Pending items are narrowed to this page once. Matching compares keys with their
            // versions removed. When several pending items share a key, the first one wins,
            // creations before deletions.
            var pending = notDownloadedCreation.Concat(notDownloadedDeletion).Where(cli => cli.PageName == page.Name).ToList();
            foreach (DataItem item in data.Items)
            {
                var cli = pending.FirstOrDefault(c => Card.Card.RemoveVersionFromKey(c.CardKey) == Card.Card.RemoveVersionFromKey(item.Key));
                if (cli != null)
                    item.OfflineCardId = cli.CardId;
            }
            return data;
        }

        /// <summary>
        /// Updates the records that exist and inserts the others; each one is kept by a later
        /// DeleteMarkedCards.
        /// </summary>
        public void InsertOrUpdateData(Data data, Page page)
        {
            foreach (DataItem item in data.Items)
            {
                // Items with a local id are updated by that id, the others by key values with
                // deleted rows included. A false result inserts the item under its local id, which
                // may be null.
                bool updated = item.OfflineCardId != null ? UpdateDataItem(item, item.OfflineCardId, page) : UpdateDataItem(item, page, false);
                if (!updated)
                    _CardDBManager.InsertDataItem(page, item, item.OfflineCardId);
                // Runs after both the update path and the insert path, so every record in the
                // chunk loses its delete mark.
                UnmarkCardForDelete(page, item);
            }
        }

        /// <summary>
        /// The page supplies only the chunk size; the filters and bookmark are passed unchanged to
        /// the deleted-cards read of the SOAP caller, and the call returns its result string.
        /// </summary>
        public string DownloadDeletedCards(Page page, IList<FilterCriteriaCommon> filters, string bookmarkKey)
        {
            return SessionManager.Instance.SOAPCaller.GetReadMultiple(WebService.Parser.DeletedCardsParser.TAG_DC_PAGE, page.ChunkSize, bookmarkKey, filters);
        }

        /// <summary>
        /// Handles the slice from startIndex, count cards long, grouped by object id: cards 0..99
        /// with startIndex 50 and count 20 give cards 50..69, and Skip and Take simply return fewer
        /// past the end. Each group is deleted from every page whose ObjectID, as a string, equals
        /// the group key and which is offline or has OfflineUsedInOnline set.
        /// </summary>
        public void DeleteDeletedCards(IList<DeletedCard> cards, int startIndex, int count)
        {
            foreach (var group in cards.Skip(startIndex).Take(count).GroupBy(c => c.ObjectId))
            {
                foreach (Page page in SessionManager.Instance.Configuration.Pages.Where(p => p.ObjectID.ToString() == group.Key && (p.IsOffline || p.OfflineUsedInOnline)))
                    DeleteCards(page, group.ToList());
            }
        }

        /// <summary>
        /// True unless the card manager reports the page's table as empty.
        /// </summary>
        public bool AnyCardExists(Page page)
        {
            return !_CardDBManager.IsEmpty(page);
        }

        /// <summary>
        /// The mark and unmark calls below forward to the card manager without the lock;
        /// InsertOrUpdateData uses the DataItem form of UnmarkCardForDelete.
        /// </summary>
        public void MarkAllCardForDelete(Page page)
        {
            _CardDBManager.MarkAllForDelete(page);
        }

        public void UnmarkCardForDelete(Page page, DataItem dataItem)
        {
            _CardDBManager.UnmarkCardForDelete(page, dataItem);
        }

        public void UnmarkCardForDelete(Page page, OfflineCardId cardId)
        {
            _CardDBManager.UnmarkCardForDelete(page, cardId);
        }

        public void MarkCardForDelete(Page page, OfflineCardId cardId)
        {
            _CardDBManager.MarkCardForDelete(page, cardId);
        }

        /// <summary>
        /// Turns the list keys into a sort-key string first, then reads under the lock;
        /// GetAldeLinKeys is called with the lock already held, and takes it again for the key
        /// selection.
        /// </summary>
        public Data GetData(Page page, IList<FilterCriteria> predefinedFilters, IList<FilterCriteria> configuredFilters, bool forListItem, int limit, IList<AldeLin.List.ListItem> keys, bool onlineOnly)
        {
            AcquireLock();
            try
            {
                var aldeLinKeys_ = GetAldeLinKeys(page, keys);
                var result = _CardDBManager.GetData(page, predefinedFilters, configuredFilters, forListItem, limit, aldeLinKeys_, onlineOnly);
                return result;
            }
            finally
            {
                ReleaseLock();
            }
        }

        /// <summary>
        /// Same as the overload above, but restricts the read by parent info instead of the
        /// list-item flag.
        /// </summary>
        public Data GetData(Page page, IList<FilterCriteria> predefinedFilters, IList<FilterCriteria> configuredFilters, ParentInfo parentInfo, int limit, IList<AldeLin.List.ListItem> keys, bool onlineOnly)
        {
            AcquireLock();
            try
            {
                var aldeLinKeys_ = GetAldeLinKeys(page, keys);
                var result = _CardDBManager.GetData(page, predefinedFilters, configuredFilters, parentInfo, limit, aldeLinKeys_, onlineOnly);
                return result;
            }
            finally
            {
                ReleaseLock();
            }
        }

        /// <summary>
        /// Reads by minimum card id and limit, with no filters and no sort keys.
        /// </summary>
        public Data GetData(Page page, OfflineCardId minCardId, int limit)
        {
            AcquireLock();
            try
            {
                return _CardDBManager.GetData(page, minCardId, limit);
            }
            finally
            {
                ReleaseLock();
            }
        }

        public ChangeLogItem GetChangeLogItem(int changeLogId, bool withModifiedValues)
        {
            AcquireLock();
            try
            {
                return _ChangeLogDbManager.GetChangeLogItem(changeLogId, withModifiedValues);
            }
            finally
            {
                ReleaseLock();
            }
        }

        /// <summary>
        /// Change log reads by page and card id or by upload state, each under the lock;
        /// withModifiedValues decides whether the value rows are loaded too.
        /// </summary>
        public IList<ChangeLogItem> GetChangeLogItems(string pageName, OfflineCardId cardId, UploadNeededType uploadNeededType, bool withModifiedValues)
        {
            AcquireLock();
            try
            {
                return _ChangeLogDbManager.GetChangeLogItems(pageName, cardId, uploadNeededType, withModifiedValues);
            }
            finally
            {
                ReleaseLock();
            }
        }

        public IList<ChangeLogItem> GetChangeLogItems(UploadNeededType uploadNeededType, bool withModifiedValues)
        {
            AcquireLock();
            try
            {
                return _ChangeLogDbManager.GetChangeLogItems(uploadNeededType, withModifiedValues);
            }
            finally
            {
                ReleaseLock();
            }
        }

        /// <summary>
        /// After loading, every card id in each hierarchy chain gets its offline flag from the
        /// current configuration.
        /// </summary>
        public IList<KeyValuePair<ChangeLogItem, ChangeLogHierarchyItem>> GetChangeLogItemsWithHierarchy(ulong modifiedTime, bool newerThanModifiedTime)
        {
            AcquireLock();
            try
            {
                var result = _ChangeLogDbManager.GetChangeLogItemsWithHierarchy(modifiedTime, newerThanModifiedTime);

                foreach (var hierarchy in result)
                {
                    FillUnifiedCardIdOfHierarchyItem(hierarchy.Value);
                }
                return result;
            }
            finally
            {
                ReleaseLock();
            }
        }

        public IList<KeyValuePair<ChangeLogItem, ChangeLogHierarchyItem>> GetChangeLogItemsWithHierarchy(UploadNeededType uploadNeededType)
        {
            AcquireLock();
            try
            {
                var result = _ChangeLogDbManager.GetChangeLogItemsWithHierarchy(uploadNeededType);

                foreach (var hierarchy in result)
                {
                    FillUnifiedCardIdOfHierarchyItem(hierarchy.Value);
                }
                return result;
            }
            finally
            {
                ReleaseLock();
            }
        }

        /// <summary>
        /// The single hierarchy item returned is filled the same way, along its whole parent chain.
        /// </summary>
        public ChangeLogHierarchyItem GetHierarchyItems(int hierachyItemId)
        {
            AcquireLock();
            try
            {
                var result = _ChangeLogDbManager.GetHierarchyItems(hierachyItemId);
                FillUnifiedCardIdOfHierarchyItem(result);
                return result;
            }
            finally
            {
                ReleaseLock();
            }
        }

        /// <summary>
        /// Walks up the ParentHierarchy chain recursively and ends at a null item. Each
        /// UnifiedCardId is replaced by a copy whose offline flag comes from the configured page
        /// with that name. An item without an id is left alone, but its parents are still visited.
        /// </summary>
        private static void FillUnifiedCardIdOfHierarchyItem(ChangeLogHierarchyItem hierarchyItem)
        {
            if (hierarchyItem == null)
            {
                return;
            }
            if (hierarchyItem.UnifiedCardId != null)
            {
                hierarchyItem.UnifiedCardId = new UnifiedCardId(
                    hierarchyItem.UnifiedCardId.PageName,
                    hierarchyItem.UnifiedCardId.CardId,
                    hierarchyItem.UnifiedCardId.Key,
                    SessionManager.Instance.Configuration.GetPageByName(hierarchyItem.UnifiedCardId.PageName).IsOffline);
            }
            FillUnifiedCardIdOfHierarchyItem(hierarchyItem.ParentHierarchy);
        }

        /// <summary>
        /// Two overloads change the state of one change log under the lock; the longer one also
        /// passes the error type, error text and card key.
        /// </summary>
        public void ModifyChangeLogState(int changeLogId, CLStatus status)
        {
            AcquireLock();
            try
            {
                _ChangeLogDbManager.ModifyChangeLogState(changeLogId, status);
            }
            finally
            {
                ReleaseLock();
            }
        }

        public void ModifyChangeLogState(int changeLogId, CLStatus status, CLErrorType errorType, string errorText, string cardKey)
        {
            AcquireLock();
            try
            {
                _ChangeLogDbManager.ModifyChangeLogState(changeLogId, status, errorType, errorText, cardKey);
            }
            finally
            {
                ReleaseLock();
            }
        }

        /// <summary>
        /// The change to dismissed runs inside a transaction and so under the lock.
        /// </summary>
        public void ModifyChangesLogStateToDismissed()
        {
            RunInTransaction(() =>
            {
                _ChangeLogDbManager.ModifyChangesLogStateToDismissed();
            });
        }

        /// <summary>
        /// An empty list returns at once, with no lock and no transaction. Otherwise each value is
        /// applied to the change log with changeLogId, in list order, inside one transaction.
        /// </summary>
        public void UpdateChangeLogModifiedValues(int changeLogId, IList<ChangeLogModifiedValue> modifiedValues)
        {
            if (modifiedValues.Count == 0)
            {
                return;
            }

            RunInTransaction(() =>
            {
                foreach (ChangeLogModifiedValue modifiedValue in modifiedValues)
                {
                    _ChangeLogDbManager.UpdateModifiedValue(changeLogId, modifiedValue);
                }
            });
        }

        /// <summary>
        /// The values get consecutive order numbers from startOrder: startOrder 3 with three values
        /// gives 3, 4 and 5. The lambda increments the captured parameter itself.
        /// </summary>
        public void InsertChangeLogModifiedValues(int changeLogId, IList<ChangeLogModifiedValue> modifiedValues, int startOrder)
        {
            if (modifiedValues.Count == 0)
            {
                return;
            }

            RunInTransaction(() =>
            {
                foreach (ChangeLogModifiedValue modifiedValue in modifiedValues)
                {
                    _ChangeLogDbManager.InsertModifiedValue(changeLogId, modifiedValue, startOrder++);
                }
            });
        }

        /// <summary>
        /// The key setters below forward without the lock. statuses limits which change logs are
        /// changed, and isParentKey selects the parent key column instead of the key.
        /// </summary>
        public void SetChangeLogKeyAndParentKey(int changeLogId, string key, string parentKey)
        {
            _ChangeLogDbManager.SetChangeLogKeyAndParentKey(changeLogId, key, parentKey);
        }

        public void SetChangeLogsKey(string currentKey, string newKey, CLStatus[] statuses, bool isParentKey)
        {
            _ChangeLogDbManager.SetChangeLogsKey(currentKey, newKey, statuses, isParentKey);
        }

        public void SetChangeLogsKey(OfflineCardId cardId, string pageName, string newKey, CLStatus[] statuses, bool isParentKey)
        {
            _ChangeLogDbManager.SetChangeLogsKey(cardId, pageName, newKey, statuses, isParentKey);
        }

        /// <summary>
        /// Writes the blob size onto the card and records the upload change log with a new Guid in
        /// one transaction. Returns that change log's id, or -1 when the action does not assign it.
        /// </summary>
        public int UploadBlob(Page page, Field field, string caption, OfflineCardId cardId, ChangeLogHierarchyItem hierarchyItem, ulong blobSize, string key)
        {
            // The lock is entered here and again inside RunInTransaction; Monitor is reentrant, so
            // the same thread goes on.
            AcquireLock();
            try
            {
                int changeLogId = -1;
                RunInTransaction(() =>
                {
                    IList<ChangeLogModifiedValue> modifiedValues = SetFileSize(page, field, cardId, blobSize);
                    changeLogId = _ChangeLogDbManager.UploadBlob(page, field, caption, cardId, hierarchyItem, DatabaseManagerCommon.CreateChangeLogCreationTime(), true, key, modifiedValues, Guid.NewGuid());
                });
                return changeLogId;
            }
            finally
            {
                ReleaseLock();
            }
        }

        /// <summary>
        /// Same as UploadBlob, but the size becomes 0 and default(Guid) is passed instead of a new
        /// Guid.
        /// </summary>
        public int DeleteBlob(Page page, Field field, string caption, OfflineCardId cardId, ChangeLogHierarchyItem hierarchyItem, string key)
        {
            AcquireLock();
            try
            {
                int changeLogId = -1;
                RunInTransaction(() =>
                {
                    IList<ChangeLogModifiedValue> modifiedValues = SetFileSize(page, field, cardId, 0);
                    changeLogId = _ChangeLogDbManager.DeleteBlob(page, field, caption, cardId, hierarchyItem, DatabaseManagerCommon.CreateChangeLogCreationTime(), true, key, modifiedValues, default(Guid));
                });
                return changeLogId;
            }
            finally
            {
                ReleaseLock();
            }
        }

        /// <summary>
        /// Sets the file size of the blob and the blobmodified field of the card.
        /// </summary>
        /// <param name="page"></param>
        /// <param name="field"></param>
        /// <param name="cardId"></param>
        /// <param name="size"></param>
        /// <returns>
        /// Modified values for changelog
        /// </returns>
        private IList<ChangeLogModifiedValue> SetFileSize(Page page, Field field, OfflineCardId cardId, ulong size)
        {
            // A blob field without a size field changes nothing and returns an empty array, so the
            // change log gets no values. Otherwise the size is written as a decimal string (2048
            // gives "2048"), and the same one-item list is returned for the change log.
            var sizeField = page.GetBlobSizeField(field);
            if (sizeField == null)
            {
                return new ChangeLogModifiedValue[0];
            }

            var modifiedValues = new List<ChangeLogModifiedValue>();
            modifiedValues.Add(new ChangeLogModifiedValue { FieldName = sizeField.Name, NewValue = string.Empty + size });
            _CardDBManager.UpdateCard(page, cardId, modifiedValues);
            return modifiedValues;
        }

        public void DeleteChangeLogItem(ChangeLogItem changeLogItem)
        {
            AcquireLock();
            try
            {
                // Deleted inside a transaction while the lock is already held; the nested lock
                // entry is allowed by reentrancy.
                Action action = () =>
                {
                    _ChangeLogDbManager.DeleteChangeLogItem(changeLogItem);
                };
                RunInTransaction(action);
            }
            finally
            {
                ReleaseLock();
            }
        }

        public bool ArePendingOfflineChanges()
        {
            AcquireLock();
            try
            {
                return _ChangeLogDbManager.ArePendingOfflineChanges();
            }
            finally
            {
                ReleaseLock();
            }
        }

        public ChangeLogItem GetErrorOrWarningChangeLog()
        {
            AcquireLock();
            try
            {
                return _ChangeLogDbManager.GetErrorOrWarningChangeLog();
            }
            finally
            {
                ReleaseLock();
            }
        }

        /// <summary>
        /// The change log writes and last-id accessors below forward directly, with no lock and no
        /// transaction.
        /// </summary>
        public void InsertChangeLog(ChangeLogItem changeLogItem, ChangeLogHierarchyItem hierarchyItem)
        {
            _ChangeLogDbManager.InsertChangeLog(changeLogItem, hierarchyItem);
        }

        public void InsertChangeLogs(IList<KeyValuePair<ChangeLogItem, IList<ChangeLogHierarchyItem>>> changeLogInfos)
        {
            _ChangeLogDbManager.InsertChangeLogs(changeLogInfos);
        }

        public void UpdateChangeLog(ChangeLogItem changeLogItem)
        {
            _ChangeLogDbManager.UpdateChangeLog(changeLogItem);
        }

        public IDictionary<string, int> GetLastChangeLogIds()
        {
            return _ChangeLogDbManager.GetLastChangeLogIds();
        }

        public void SetLastChangeLogIds(IDictionary<string, int> lastChangeLogIds)
        {
            _ChangeLogDbManager.SetLastChangeLogIds(lastChangeLogIds);
        }

        /// <summary>
        /// Each setting accessor calls the setting manager through its ISettingDBManager interface
        /// and takes the lock, except the page last-modified pair.
        /// </summary>
        public String LoadSetting(string name)
        {
            AcquireLock();
            try
            {
                return ((ISettingDBManager)_SettingDBManager).LoadSetting(name);
            }
            finally
            {
                ReleaseLock();
            }
        }

        public void SaveSetting(string name, string value)
        {
            AcquireLock();
            try
            {
                ((ISettingDBManager)_SettingDBManager).SaveSetting(name, value);
            }
            finally
            {
                ReleaseLock();
            }
        }

        /// <summary>
        /// Uses the per-page setting name from GetLastModifiedPageId; this pair takes no lock.
        /// </summary>
        public DateTime LoadSettingPageLastModified(Page page)
        {
            return ((ISettingDBManager)_SettingDBManager).LoadSettingDateTime(GetLastModifiedPageId(page));
        }

        public void SaveSettingPageLastModified(Page page, DateTime value)
        {
            ((ISettingDBManager)_SettingDBManager).SaveSetting(GetLastModifiedPageId(page), value);
        }

        private void ClearSetting(string name)
        {
            AcquireLock();
            try
            {
                ((ISettingDBManager)_SettingDBManager).ClearSetting(name);
            }
            finally
            {
                ReleaseLock();
            }
        }

        public void SaveSetting(string name, DateTime value)
        {
            AcquireLock();
            try
            {
                ((ISettingDBManager)_SettingDBManager).SaveSetting(name, value);
            }
            finally
            {
                ReleaseLock();
            }
        }
        public void SaveSetting(string name, int value)
        {
            AcquireLock();
            try
            {
                ((ISettingDBManager)_SettingDBManager).SaveSetting(name, value);
            }
            finally
            {
                ReleaseLock();
            }
        }

        public void SaveSetting(string name, ulong value)
        {
            AcquireLock();
            try
            {
                ((ISettingDBManager)_SettingDBManager).SaveSetting(name, value);
            }
            finally
            {
                ReleaseLock();
            }
        }

        public void SaveSetting(string name, bool value)
        {
            AcquireLock();
            try
            {
                ((ISettingDBManager)_SettingDBManager).SaveSetting(name, value);
            }
            finally
            {
                ReleaseLock();
            }
        }

        /// <summary>
        /// The overload without a default feeds the DbVersionGeneral and DbVersionCards checks and
        /// the addon version properties.
        /// </summary>
        public int LoadSettingInt(string name)
        {
            AcquireLock();
            try
            {
                return ((ISettingDBManager)_SettingDBManager).LoadSettingInt(name);
            }
            finally
            {
                ReleaseLock();
            }
        }

        public int LoadSettingInt(string name, int defaultValue)
        {
            AcquireLock();
            try
            {
                return ((ISettingDBManager)_SettingDBManager).LoadSettingInt(name, defaultValue);
            }
            finally
            {
                ReleaseLock();
            }
        }

        public ulong LoadSettingULong(string name)
        {
            AcquireLock();
            try
            {
                return ((ISettingDBManager)_SettingDBManager).LoadSettingULong(name);
            }
            finally
            {
                ReleaseLock();
            }
        }

        public bool LoadSettingBool(string name)
        {
            AcquireLock();
            try
            {
                return ((ISettingDBManager)_SettingDBManager).LoadSettingBool(name);
            }
            finally
            {
                ReleaseLock();
            }
        }

        public DateTime LoadSettingDateTime(string name)
        {
            AcquireLock();
            try
            {
                return ((ISettingDBManager)_SettingDBManager).LoadSettingDateTime(name);
            }
            finally
            {
                ReleaseLock();
            }
        }

        /// <summary>
        /// Replaces all stored selections, then drops the whole cache for every customer, so the
        /// next GetUserKeySelection reads from the database again.
        /// </summary>
        public void InsertUserKeySelections(IList<UserKeySelection> userKeySelections)
        {
            AcquireLock();
            try
            {
                _UserKeySelectionDBManager.DeleteAll();
                _UserKeySelectionDBManager.Insert(userKeySelections);
                _UserKeySelectionCache = new Dictionary<string, Dictionary<int, UserKeySelection>>(); // clear cache
            }
            finally
            {
                ReleaseLock();
            }
        }

        /// <summary>
        /// true asks for the current portal customer's rows with CustomerNoFiltering.Filter; false
        /// passes no customer with CustomerNoFiltering.Set. Which rows each mode returns is up to
        /// the manager.
        /// </summary>
        public IList<UserKeySelection> GetUserKeySelections(bool filterWithNo)
        {
            AcquireLock();
            try
            {
                if (filterWithNo)
                {
                    return _UserKeySelectionDBManager.Get(AldeLin.Utils.MNPlatform.Inst.PlatformBehavior.PortalOwnFieldValue, CustomerNoFiltering.Filter);
                }
                else
                {
                    return _UserKeySelectionDBManager.Get(null, CustomerNoFiltering.Set);
                }
            }
            finally
            {
                ReleaseLock();
            }
        }

        /// <summary>
        /// Tries the current customer's cache, then that customer's stored row, then the
        /// customer-neutral row, then a default built from the page, and caches the result under
        /// the page object id. It never returns null. A customer with no own row for a page that
        /// has a neutral row gets the neutral row, cached for that customer.
        /// </summary>
        public UserKeySelection GetUserKeySelection(Page page)
        {
            AcquireLock();
            try
            {
                var customerNo = AldeLin.Utils.MNPlatform.Inst.PlatformBehavior.PortalOwnFieldValue;
                UserKeySelection result;
                var cache = GetUserKeySelectionsCacheByCustomer(customerNo);
                if (string.IsNullOrEmpty(customerNo))
                {
                    // TryGetValue leaves result null on a miss; the null check below handles that
                    // and a cached null alike.
                    cache.TryGetValue(page.ObjectID, out result);
                    if (result != null)
                    {
                        return result;
                    }
                    result = _UserKeySelectionDBManager.Get(page, null);
                    if (result == null)
                    {
                        result = CreatedDefaultUserKeySelection(page);
                    }

                    cache[page.ObjectID] = result;
                    return result;
                }
                else
                {
                    cache.TryGetValue(page.ObjectID, out result);
                    if (result != null)
                    {
                        return result;
                    }
                    result = _UserKeySelectionDBManager.Get(page, customerNo);
                    if (result == null)
                    {
                        // Use default settings if there is no related with the given customer
                        result = _UserKeySelectionDBManager.Get(page, null);
                        if (result == null)
                        {
                            result = CreatedDefaultUserKeySelection(page);
                        }
                    }
                    cache[page.ObjectID] = result;
                    return result;
                }
            }
            finally
            {
                ReleaseLock();
            }
        }

        /// <summary>
        /// Null and empty customer numbers share the empty-string bucket. A missing bucket is
        /// created and stored, so the caller writes straight into the cache.
        /// </summary>
        private Dictionary<int, UserKeySelection> GetUserKeySelectionsCacheByCustomer(string customerNo)
        {
            Dictionary<int, UserKeySelection> cacheForCustomer = null;
            var cacheCustomerKey = customerNo ?? string.Empty;
            _UserKeySelectionCache.TryGetValue(cacheCustomerKey, out cacheForCustomer);
            if (cacheForCustomer == null)
            {
                cacheForCustomer = new Dictionary<int, UserKeySelection>();
                _UserKeySelectionCache[cacheCustomerKey] = cacheForCustomer;
            }
            return cacheForCustomer;
        }

        /// <summary>
        /// Built from the page's default key number and direction; it is kept only in the cache and
        /// never saved to the database.
        /// </summary>
        private static UserKeySelection CreatedDefaultUserKeySelection(Page page)
        {
            return new UserKeySelection { PageNo = page.ObjectID, Ascending = page.DefaultKeyAscending, KeyNo = page.DefaultKeyNo };
        }

        public IList<UserKeySelection> GetModifiedUserKeySelections()
        {
            AcquireLock();
            try
            {
                return _UserKeySelectionDBManager.GetModified();
            }
            finally
            {
                ReleaseLock();
            }
        }

        public void UpdateUserKeySelection(UserKeySelection userKeySelection)
        {
            AcquireLock();
            try
            {
                string customerNo;
                // An empty customer number is filled with the current customer on the caller's
                // object before it is saved.
                if (string.IsNullOrEmpty(userKeySelection.CustomerNo))
                {
                    customerNo = AldeLin.Utils.MNPlatform.Inst.PlatformBehavior.PortalOwnFieldValue;
                    userKeySelection.CustomerNo = customerNo;
                }
                else
                {
                    customerNo = userKeySelection.CustomerNo;
                }
                _UserKeySelectionDBManager.Update(userKeySelection);

                var cacheForCustomer = GetUserKeySelectionsCacheByCustomer(customerNo);
                // PageNo is the same key GetUserKeySelection uses, since
                // CreatedDefaultUserKeySelection sets PageNo from ObjectID. The entry is replaced
                // rather than the cache cleared.
                cacheForCustomer[userKeySelection.PageNo] = userKeySelection;
            }
            finally
            {
                ReleaseLock();
            }
        }

        public void CreateUserKeySelection(UserKeySelection userKeySelection)
        {
            AcquireLock();
            try
            {
                // The current customer always overwrites any number already set on the object
                // before the insert.
                var customerNo = AldeLin.Utils.MNPlatform.Inst.PlatformBehavior.PortalOwnFieldValue;
                userKeySelection.CustomerNo = customerNo;
                _UserKeySelectionDBManager.Insert(new List<UserKeySelection> { userKeySelection });

                var cacheForCustomer = GetUserKeySelectionsCacheByCustomer(customerNo);
                cacheForCustomer[userKeySelection.PageNo] = userKeySelection;
            }
            finally
            {
                ReleaseLock();
            }
        }

        public Dictionary<string, string> GetUserInfo()
        {
            AcquireLock();
            try
            {
                // User info is read through the IUserInfoDBManager interface of the transactional
                // manager, under the lock.
                return ((IUserInfoDBManager)_UserInfoDBManager).Get();
            }
            finally
            {
                ReleaseLock();
            }
        }

        /// <summary>
        /// Exchange rates, like number series and flow filters, are written without the lock; their
        /// reads take it.
        /// </summary>
        public void InsertExchangeRates(Dictionary<string, double> exchangeRates)
        {
            _ExchangeRateDBManager.InsertExchangeRates(exchangeRates);
        }

        public double? GetExchangeRate(string code)
        {
            AcquireLock();
            try
            {
                return _ExchangeRateDBManager.GetExchangeRate(code);
            }
            finally
            {
                ReleaseLock();
            }
        }

        public IList<GPSTrackingPosition> GetGPSTrackingPositions(DateTime to)
        {
            AcquireLock();
            try
            {
                return _GPSTrackingDbManager.GetPositions(to);
            }
            finally
            {
                ReleaseLock();
            }
        }

        public void InsertNoSeries(IDictionary<string, NoSeries> noSeries)
        {
            // All series are deleted and then the new ones inserted, without the lock or a
            // transaction.
            _NoSeriesDBManager.Delete();
            _NoSeriesDBManager.Insert(noSeries);
        }

        public IDictionary<string, NoSeries> GetNoSeries()
        {
            AcquireLock();
            try
            {
                return _NoSeriesDBManager.Get();
            }
            finally
            {
                ReleaseLock();
            }
        }

        public NoSeries GetNoSeries(string pageName)
        {
            AcquireLock();
            try
            {
                return _NoSeriesDBManager.Get(pageName);
            }
            finally
            {
                ReleaseLock();
            }
        }

        public void UpdateNoSeries(NoSeries noSeries)
        {
            AcquireLock();
            try
            {
                _NoSeriesDBManager.Update(noSeries);
            }
            finally
            {
                ReleaseLock();
            }
        }

        public void InsertFlowFilters(IList<FlowFilterItem> flowFilters)
        {
            // Delete, insert, then clear the page cache, all without the lock.
            _FlowFilterDBManager.Delete();
            _FlowFilterDBManager.Insert(flowFilters);
            _FlowFilterCache.Clear();
        }

        public void UpdateFlowFilters(IList<FlowFilterItem> flowFilters)
        {
            AcquireLock();
            try
            {
                // The cache is cleared after the update, under the lock, so later reads by page go
                // to the database again.
                _FlowFilterDBManager.Update(flowFilters);
                _FlowFilterCache.Clear();
            }
            finally
            {
                ReleaseLock();
            }
        }

        public void DeleteFlowFilters()
        {
            AcquireLock();
            try
            {
                _FlowFilterDBManager.Delete();
                _FlowFilterCache.Clear();
            }
            finally
            {
                ReleaseLock();
            }
        }

        public IList<FlowFilterItem> GetFlowFilters()
        {
            AcquireLock();
            try
            {
                // Reads every flow filter from the manager each time; only the per-page overload
                // uses the cache.
                return _FlowFilterDBManager.Get();
            }
            finally
            {
                ReleaseLock();
            }
        }

        public IList<FlowFilterItem> GetFlowFilters(string pageName)
        {
            AcquireLock();
            try
            {
                IList<FlowFilterItem> result;
                // A cached entry is returned even when it holds null or an empty list, until a
                // write clears the cache.
                if (_FlowFilterCache.TryGetValue(pageName, out result))
                {
                    return result;
                }
                result = _FlowFilterDBManager.Get(pageName);
                _FlowFilterCache[pageName] = result;
                return result;
            }
            finally
            {
                ReleaseLock();
            }
        }

        /// <summary>
        /// Setting names for specific pages cannot be placed in constant file.  Therefore pageLastModified is created to keep the key in a single point.
        /// </summary>
        protected string GetLastModifiedPageId(Page page)
        {
            // Page "Customer" gives "SETTINGS_LASTSYNCDATA_Customer".
            return "SETTINGS_LASTSYNCDATA_" + page.Name;
        }


        /// <summary>
        /// Each read loads the setting under the lock; nothing is cached, so
        /// IsServerSchemaVersionMin loads both values on every call.
        /// </summary>
        public int AddonVersionMajor { get { return LoadSettingInt("AddonVersionMajor"); } }
        public int AddonVersionMinor { get { return LoadSettingInt("AddonVersionMinor"); } }
        /// <summary>
        /// Passes the requested version and the stored addon version to Utilities.IsVersionMin and
        /// returns its answer.
        /// </summary>
        public bool IsServerSchemaVersionMin(int major, int minor)
        {
            return Utilities.IsVersionMin(major, minor, AddonVersionMajor, AddonVersionMinor);
        }

        /// <summary>
        /// Left to the subclass; this class holds no resources of its own to release.
        /// </summary>
        public abstract void Dispose();
    }
}
