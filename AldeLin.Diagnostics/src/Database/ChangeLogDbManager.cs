/*
 * Stores an offline change log in SQLite and reads it back. Each change is one ChangeLog row. Its
 * per-field edits are ChangeLogModifiedValue rows, and the card's parent chain is a linked set of
 * ChangeLogParentHierarchy rows. The class creates and migrates these tables, maps rows to and
 * from ChangeLogItem, ChangeLogModifiedValue and ChangeLogHierarchyItem, and runs parameterized
 * single-table statements. Multi-step operations such as creating, updating or deleting a card are
 * passed to ChangeLogDbManagerHelper, which calls back into the explicit IChangeLogDbManagerHelper
 * members here. New ids come from counters in the LastChangeLogAndHierarchyId table rather than
 * from SQLite, so inserts must take their ids from GetNextChangeLogId or GetNextHierarchyId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Card;
using AldeLin.Model.Configuration;
using AldeLin.Offline;
using SQLite;

namespace AldeLin.Database
{
	/// <summary>
	/// Works with the SQLite connection held by the base class. Single-table SQL lives here, while
	/// _Helper composes these calls into larger operations.
	/// </summary>
	internal class ChangeLogDbManager : SimpleDBManagerBase, IChangeLogDBManager<object>, IChangeLogDbManagerHelper
	{
		/// <summary>
		/// sqlite-net mapping of one ChangeLog row, used both for query results and for Insert.
		/// </summary>
		[Table("ChangeLog")]
		class ChangeLogRow
		{
			/// <summary>
			/// Nullable so the mapping can hold a missing key, but InsertChangeLog always sets it
			/// from the counter table or from the caller before inserting.
			/// </summary>
			[PrimaryKey]
			public int? Id { get; set; }
			public DateTime CreationTime { get; set; }
			public string PageName { get; set; }
			public int CardId { get; set; }
			public int Status { get; set; }
			public int Type { get; set; }
			public string ErrorText { get; set; }
			public int ErrorType { get; set; }
			/// <summary>
			/// NULL when the change has no hierarchy. CreateChangeLogRow writes NULL for a negative
			/// id, and FillChangeLogItem turns NULL back into -1.
			/// </summary>
			public int? HierarchyId { get; set; }
			public bool UploadNeeded { get; set; }
			public string NAVKey { get; set; }
			/// <summary>
			/// Stored signed. Callers pass ulong and the code casts both ways, so values above
			/// long.MaxValue come back as negative longs here.
			/// </summary>
			public long ModifiedTime { get; set; }
			public string FirstLine { get; set; }
			public string SecondLine { get; set; }
			/// <summary>
			/// Guid kept as its string form, written by CreateChangeLogRow and parsed with new
			/// Guid(...) in FillChangeLogItem.
			/// </summary>
			public string GroupId { get; set; }
			public string ParentNAVKey { get; set; }
			/// <summary>
			/// Not nullable, so a change with no parent stores 0. FillChangeLogItem decides whether
			/// a parent exists from ParentPageName, not from this value.
			/// </summary>
			public int ParentCardId { get; set; }
			public string ParentPageName { get; set; }
		}

		/// <summary>
		/// Has no primary key. UpdateModifiedValue identifies a row by the pair ChangeLogId and
		/// FieldName.
		/// </summary>
		[Table("ChangeLogModifiedValue")]
		public class ChangeLogModifiedValueRow
		{
			public int ChangeLogId { get; set; }
			public string FieldName { get; set; }
			public string FieldCaption { get; set; }
			public string OriginalValue { get; set; }
			public string OriginalVisibleValue { get; set; }
			public string NewValue { get; set; }
			public string NewVisibleValue { get; set; }
			public bool UploadNeeded { get; set; }
		}

		/// <summary>
		/// One link of a card's parent chain. ParentHierarchyId points to the next row up and is
		/// NULL at the root.
		/// </summary>
		[Table("ChangeLogParentHierarchy")]
		class ChangeLogHierarchyRow
		{
			[PrimaryKey]
			public int Id { get; set; }
			public int? CardId { get; set; }
			public string PageName { get; set; }
			public string ListPageName { get; set; }
			public string FieldName { get; set; }
			public int? RelationNo { get; set; }
			public int? ParentHierarchyId { get; set; }
			public string NAVKey { get; set; }
		}

		/// <summary>
		/// The order matters: GetNextId, GetLastChangeLogIds and SetLastChangeLogIds take Last() as
		/// the counter table, so LastChangeLogAndHierarchyId must stay at the end.
		/// </summary>
		public string[] TableNames
		{
			get
			{
				return new string[] { "ChangeLogParentHierarchy", "ChangeLog", "ChangeLogModifiedValue", "LastChangeLogAndHierarchyId" };
			}
		}

		/// <summary>
		/// Built with this instance so the helper can call back through the explicit
		/// IChangeLogDbManagerHelper methods.
		/// </summary>
		private ChangeLogDbManagerHelper _Helper;
		/// <summary>
		/// Wraps the same connection and runs schema checks, raw SQL and the id counters. Dispose
		/// releases it.
		/// </summary>
		private DatabaseHelper _DbHelper;

		public ChangeLogDbManager(SQLiteConnection connection) : base(connection)
		{
			_Helper = new ChangeLogDbManagerHelper(this);
			_DbHelper = new DatabaseHelper(_Connection);
		}

		/// <summary>
		/// Returns four statements, one per table, in the same order as TableNames. IF NOT EXISTS
		/// makes them safe to run again on an existing database. The ChangeLog entry joins its
		/// CREATE TABLE with four CREATE INDEX statements in one string. Id is INTEGER PRIMARY KEY
		/// without AUTOINCREMENT because ids are handed out from the LastChangeLogAndHierarchyId
		/// counters.
		/// </summary>
		public string[] GetCreateSQLs(string dbTypePostFix)
		{
			return new string[] 
			{ 
				string.Format(@"
			CREATE TABLE IF NOT EXISTS {0}
			(
			Id INTEGER PRIMARY KEY,
			PageName TEXT,
			ListPageName TEXT,
			CardId INT,
			FieldName TEXT,
			RelationNo INT,
			ParentHierarchyId INT,
			NAVKey TEXT
			);", "ChangeLogParentHierarchy"),


				string.Format(@"CREATE TABLE IF NOT EXISTS {0}
			(
			Id INTEGER PRIMARY KEY,
			PageName TEXT NOT NULL,
			CardId INT NOT NULL,
			Type INT NOT NULL,
			Status INT NOT NULL,
			ErrorText TEXT,
			ErrorType INT NOT NULL,
			HierarchyId INT,
			CreationTime DATETIME NOT NULL,
			UploadNeeded BOOLEAN NOT NULL DEFAULT 1,
			NAVKey TEXT NULL,
			ModifiedTime INT64 NOT NULL,
			FirstLine TEXT,
			SecondLine TEXT,
			GroupId TEXT,
			ParentNAVKey TEXT,
			ParentPageName TEXT,
			ParentCardId INT);" +
				@"CREATE INDEX IF NOT EXISTS ChangeLog_Key_Index ON ChangeLog (NAVKey);" +
				@"CREATE INDEX IF NOT EXISTS ChangeLog_ParentKey_Index ON ChangeLog (ParentNAVKey);" +
				@"CREATE INDEX IF NOT EXISTS ChangeLog_PageName_CardId_Index ON ChangeLog (PageName, CardId);" +
				@"CREATE INDEX IF NOT EXISTS ChangeLog_Parent_PageName_CardId_Index ON ChangeLog (ParentPageName, ParentCardId);", "ChangeLog"),

		@"
			CREATE TABLE IF NOT EXISTS ChangeLogModifiedValue
			(
			ChangeLogId INT NOT NULL,
			FieldName TEXT NOT NULL,
			OriginalValue TEXT,
			OriginalVisibleValue TEXT,
			NewValue TEXT NULL,
			NewVisibleValue TEXT,
			FieldCaption TEXT NULL,
			UploadNeeded BOOLEAN NOT NULL DEFAULT 1
			);",

		string.Format(@"CREATE TABLE IF NOT EXISTS {0}
			(
				Name TEXT PRIMARY KEY,
				Id INTEGER DEFAULT 0
			);", "LastChangeLogAndHierarchyId")
			};
		}

		/// <summary>
		/// Gives the same four names as TableNames, whatever postfix is passed.
		/// </summary>
		public string[] GetTableNames(string dbTypePostFix)
		{
			return new string[] { "ChangeLogParentHierarchy", "ChangeLog", "ChangeLogModifiedValue", "LastChangeLogAndHierarchyId" };
		}

		/// <summary>
		/// Each Add... migration first checks CheckColumnExists, so running it again does nothing.
		/// The new column is added nullable and then backfilled, so older rows get the time of the
		/// migration instead of NULL.
		/// </summary>
		public void AddCreationTimeColumnToChangeLog()
		{
			if (!_DbHelper.CheckColumnExists("ChangeLog", "CreationTime"))
			{
				_DbHelper.RunSql("ALTER TABLE ChangeLog ADD COLUMN CreationTime DATETIME DEFAULT NULL;");
				_DbHelper.RunSql("UPDATE ChangeLog SET CreationTime = CURRENT_TIMESTAMP WHERE CreationTime IS NULL;");
			}
		}

		/// <summary>
		/// Existing modified values get NULL captions.
		/// </summary>
		public void AddFieldCaptionColumnToChangeLogModifiedValue()
		{
			if (!_DbHelper.CheckColumnExists("ChangeLogModifiedValue", "FieldCaption"))
			{
				_DbHelper.RunSql("ALTER TABLE ChangeLogModifiedValue ADD COLUMN FieldCaption TEXT NULL;");
			}
		}

		/// <summary>
		/// DEFAULT 1 marks every row that already exists as needing upload.
		/// </summary>
		public void AddUploadNeededColumnToChangeLog()
		{
			if (!_DbHelper.CheckColumnExists("ChangeLog", "UploadNeeded"))
			{
				_DbHelper.RunSql("ALTER TABLE ChangeLog ADD COLUMN UploadNeeded BOOLEAN NOT NULL DEFAULT 1;");
			}
		}

		public void AddUploadNeededColumnToChangeLogModifiedValue()
		{
			if (!_DbHelper.CheckColumnExists("ChangeLogModifiedValue", "UploadNeeded"))
			{
				_DbHelper.RunSql("ALTER TABLE ChangeLogModifiedValue ADD COLUMN UploadNeeded BOOLEAN NOT NULL DEFAULT 1;");
			}
		}

		/// <summary>
		/// Returns true only when the column was actually added, so the caller can tell that a
		/// migration just ran. The other bool-returning Add... methods follow the same rule.
		/// </summary>
		public bool AddKeyColumnToChangeLog()
		{
			if (!_DbHelper.CheckColumnExists("ChangeLog", "NAVKey"))
			{
				_DbHelper.RunSql("ALTER TABLE ChangeLog ADD COLUMN NAVKey TEXT NULL;");
				return true;
			}
			return false;
		}

		/// <summary>
		/// Rebuilds ChangeLog and ChangeLogParentHierarchy through
		/// _DbHelper.RemoveAutoIncrementColumn. Each lambda builds the CREATE TABLE text for the
		/// temporary table name it is given. Afterwards the id counters are seeded.
		/// </summary>
		public void RemoveAutoIncrementColumns()
		{
			_DbHelper.RemoveAutoIncrementColumn("ChangeLog",
				(tempTableName) =>
				{
					return string.Format(@"CREATE TABLE IF NOT EXISTS {0}
			(
			Id INTEGER PRIMARY KEY AUTOINCREMENT,
			PageName TEXT NOT NULL,
			CardId INT NOT NULL,
			Type INT NOT NULL,
			Status INT NOT NULL,
			ErrorText TEXT,
			ErrorType INT NOT NULL,
			HierarchyId INT,
			CreationTime DATETIME NOT NULL);", tempTableName);
				});

			_DbHelper.RemoveAutoIncrementColumn("ChangeLogParentHierarchy",
				(tempTableName) =>
				{
					return string.Format(@"
			CREATE TABLE IF NOT EXISTS {0}
			(
			Id INTEGER PRIMARY KEY,
			PageName TEXT,
			ListPageName TEXT,
			CardId INT,
			FieldName TEXT,
			RelationNo INT,
			ParentHierarchyId INT,
			NAVKey TEXT
			);", tempTableName);
				});

			// Seeds only an empty counter table, so running this again never resets counters that
			// are already in use.
			if (_DbHelper.IsTableEmpty("LastChangeLogAndHierarchyId"))
			{
				// Stores MAX(Id) under the table's name so new ids continue past existing rows.
				// For example, a largest ChangeLog Id of 42 stores ('ChangeLog', 42), and an empty
				// hierarchy table stores ('ChangeLogParentHierarchy', 0) through IFNULL.
				_DbHelper.RunSql(string.Format("INSERT INTO {0} (Id, Name) SELECT IFNULL(MAX({1}), 0), '{2}' FROM [{3}]",
					"LastChangeLogAndHierarchyId", "Id", "ChangeLog", "ChangeLog"));
				_DbHelper.RunSql(string.Format("INSERT INTO {0} (Id, Name) SELECT IFNULL(MAX({1}), 0), '{2}' FROM [{3}]",
					"LastChangeLogAndHierarchyId", "Id", "ChangeLogParentHierarchy", "ChangeLogParentHierarchy"));
			}
		}

		/// <summary>
		/// Existing rows are backfilled with ModifiedTime 1. A "&lt;=" query with any threshold of
		/// 1 or more therefore includes them, and a "&gt;" query excludes them.
		/// </summary>
		public void AddModifiedTimeColumnToChangeLog()
		{
			if (!_DbHelper.CheckColumnExists("ChangeLog", "ModifiedTime"))
			{
				_DbHelper.RunSql("ALTER TABLE ChangeLog ADD COLUMN ModifiedTime INT64 DEFAULT NULL;");
				_DbHelper.RunSql("UPDATE ChangeLog SET ModifiedTime = 1 WHERE ModifiedTime IS NULL;");
			}
		}

		/// <summary>
		/// Only FirstLine is checked, so both columns are expected to be added together.
		/// </summary>
		public void AddFirstAndSecondLineToChangeLog()
		{
			if (!_DbHelper.CheckColumnExists("ChangeLog", "FirstLine"))
			{
				_DbHelper.RunSql("ALTER TABLE ChangeLog ADD COLUMN FirstLine TEXT;");
				_DbHelper.RunSql("ALTER TABLE ChangeLog ADD COLUMN SecondLine TEXT;");
			}
		}

		public bool AddGroupIdToChangeLog()
		{
			if (!_DbHelper.CheckColumnExists("ChangeLog", "GroupId"))
			{
				_DbHelper.RunSql("ALTER TABLE ChangeLog ADD COLUMN GroupId TEXT;");

				return true;
			}
			return false;
		}

		public bool AddParentKeyToChangeLog()
		{
			if (!_DbHelper.CheckColumnExists("ChangeLog", "ParentNAVKey"))
			{
				_DbHelper.RunSql("ALTER TABLE ChangeLog ADD COLUMN ParentNAVKey TEXT NULL;");

				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns true only when the column was added.
		/// </summary>
		public bool AddParentCardIdToChangeLog()
		{
			if (!_DbHelper.CheckColumnExists("ChangeLog", "ParentCardId"))
			{
				_DbHelper.RunSql("ALTER TABLE ChangeLog ADD COLUMN ParentCardId TEXT NULL;");

				return true;
			}
			return false;
		}

		public bool AddParentPageNameToChangeLog()
		{
			if (!_DbHelper.CheckColumnExists("ChangeLog", "ParentPageName"))
			{
				_DbHelper.RunSql("ALTER TABLE ChangeLog ADD COLUMN ParentPageName TEXT NULL;");
				return true;
			}
			return false;
		}

		/// <summary>
		/// This and the next three index methods repeat the index statements from GetCreateSQLs for
		/// databases created before those indexes existed. IF NOT EXISTS makes each one idempotent.
		/// </summary>
		public void AddParentKeyIndexToChangeLog()
		{
			_DbHelper.RunSql("CREATE INDEX IF NOT EXISTS ChangeLog_ParentKey_Index ON ChangeLog (ParentNAVKey);");
		}

		public void AddKeyIndexToChangeLog()
		{
			_DbHelper.RunSql("CREATE INDEX IF NOT EXISTS ChangeLog_Key_Index ON ChangeLog (NAVKey);");
		}

		public void AddPageNameCardIdIndexToChangeLog()
		{
			_DbHelper.RunSql("CREATE INDEX IF NOT EXISTS ChangeLog_PageName_CardId_Index ON ChangeLog (PageName, CardId);");
		}

		public void AddParentPageNameCardIdIndexToChangeLog()
		{
			_DbHelper.RunSql("CREATE INDEX IF NOT EXISTS ChangeLog_Parent_PageName_CardId_Index ON ChangeLog (ParentPageName, ParentCardId);");
		}
			
		public void AddKeyToChangeLogHierarchy()
		{
			if (!_DbHelper.CheckColumnExists("ChangeLogParentHierarchy", "NAVKey"))
			{
				_DbHelper.RunSql("ALTER TABLE ChangeLogParentHierarchy ADD COLUMN NAVKey TEXT NULL;");
			}
		}

		/// <summary>
		/// Card create, update and delete are passed to _Helper, which writes the change row, its
		/// hierarchy and its values through the callbacks in this class.
		/// </summary>
		public void CreateCard(Page page, OfflineCardId cardId, IList<ChangeLogModifiedValue> modifications,
			ChangeLogHierarchyItem hierarchyItem, DateTime creationTime, bool uploadNeeded, string key, Guid? groupId)
		{
			_Helper.CreateCard(page, cardId, modifications, hierarchyItem, creationTime, uploadNeeded, key, groupId);
		}

		public void UpdateCard(Page page, OfflineCardId cardId, IList<ChangeLogModifiedValue> modifications,
			ChangeLogHierarchyItem hierarchyItem, DateTime creationTime, bool uploadNeeded, string key, Guid? groupId)
		{
			_Helper.UpdateCard(page, cardId, modifications, hierarchyItem, creationTime, uploadNeeded, key, groupId);
		}

		public void DeleteCard(Page page, OfflineCardId cardId, ChangeLogHierarchyItem hierarchyItem, DateTime creationTime, 
			bool uploadNeeded, string key, Guid? groupId)
		{
			_Helper.DeleteCard(page, cardId, hierarchyItem, creationTime, uploadNeeded, key, groupId);
		}

		/// <summary>
		/// Uses the given id when one is supplied, otherwise takes the next value from the
		/// ChangeLog counter. Returns the id actually written so the caller can attach modified
		/// values and hierarchy to it.
		/// </summary>
		int IChangeLogDbManagerHelper.InsertChangeLog(int? changeLogId, OfflineCardId cardId, string pageName, CLStatus status,
			CLType type, string errorText, CLErrorType errorType, int hierarchyId, DateTime creationTime, bool uploadNeeded, 
			string key, ulong modifiedTime, string firstLine, string secondLine, Guid? groupId, string parentKey, OfflineCardId parentCardId, 
			string parentPageName)
		{
			if (changeLogId == null)
				changeLogId = GetNextChangeLogId();
			var row = CreateChangeLogRow(changeLogId.Value, cardId, pageName, status, type, errorText, errorType, hierarchyId, 
				creationTime, uploadNeeded, key, (long)modifiedTime, firstLine, secondLine, groupId, parentKey, 
				parentCardId, parentPageName);
			_Connection.Insert(row);
			return changeLogId.Value;
		}

		/// <summary>
		/// GetSelectSql puts the upload-needed filter for uploadNeededType into {0}. Results come
		/// in Id order, which is allocation order because ids come from a rising counter.
		/// </summary>
		public IList<ChangeLogItem> GetChangeLogItems(string pageName, OfflineCardId cardId, UploadNeededType uploadNeededType, bool withModifiedValues)
		{
			const string cmdFormat = "SELECT * FROM ChangeLog WHERE CardId = @CardId AND PageName = @PageName {0} ORDER BY Id";

			var cmd = _Connection.CreateCommand(ChangeLogDbManagerHelper.GetSelectSql(cmdFormat, uploadNeededType));

			BindCardIdWhere(pageName, cardId, cmd);

			// With withModifiedValues set, FillChangeLogItem runs one extra query per row.
			return cmd.ExecuteQuery<ChangeLogRow>().Select(row => FillChangeLogItem(row, withModifiedValues)).ToList();
		}

		/// <summary>
		/// Reads every change that passes the upload filter. There is no ORDER BY, so row order is
		/// whatever SQLite returns.
		/// </summary>
		public IList<ChangeLogItem> GetChangeLogItems(UploadNeededType uploadNeededType, bool withModifiedValues)
		{
			const string cmdFormat = "SELECT * FROM ChangeLog WHERE 1=1 {0}";

			var cmd = _Connection.CreateCommand(ChangeLogDbManagerHelper.GetSelectSql(cmdFormat, uploadNeededType));

			return cmd.ExecuteQuery<ChangeLogRow>().Select(row => FillChangeLogItem(row, withModifiedValues)).ToList();
		}

		/// <summary>
		/// The "&gt;" and "&lt;=" forms split all rows into two sets that never overlap. For
		/// example, with threshold 100 a row with ModifiedTime 100 is returned only when
		/// newerThanModifiedTime is false. Modified values are always loaded.
		/// </summary>
		IList<ChangeLogItem> IChangeLogDbManagerHelper.GetChangeLogItems(ulong modifiedTime, bool newerThanModifiedTime)
		{
			var cmdFormat = string.Format("SELECT * FROM ChangeLog WHERE ModifiedTime {0} @ModifiedTime ORDER BY Id", newerThanModifiedTime ? ">" : "<=");

			var cmd = _Connection.CreateCommand(cmdFormat);

			BindModifiedTime((long)modifiedTime, cmd);

			return cmd.ExecuteQuery<ChangeLogRow>().Select(row => FillChangeLogItem(row, true)).ToList();
		}

		/// <summary>
		/// Formatting with an empty string leaves the plain query "WHERE 1=1 ORDER BY Id", so this
		/// returns every change without its modified values.
		/// </summary>
		List<AldeLin.Offline.ChangeLogItem> IChangeLogDbManagerHelper.GetChangeLogItems()
		{
			var cmdFormat = string.Format("SELECT * FROM ChangeLog WHERE 1=1 {0} ORDER BY Id", string.Empty);
			
			var cmd = _Connection.CreateCommand(cmdFormat);

			var result = cmd.ExecuteQuery<ChangeLogRow>().Select(row => FillChangeLogItem(row, false)).ToList();
			return result;
		}

		public IList<KeyValuePair<ChangeLogItem, ChangeLogHierarchyItem>> GetChangeLogItemsWithHierarchy(ulong modifiedTime, bool newerThanModifiedTime)
		{
			return _Helper.GetChangeLogItemsWithHierarchy(modifiedTime, newerThanModifiedTime);
		}

		/// <summary>
		/// Loads the matching items without modified values, then lets _Helper pair each one with
		/// its hierarchy.
		/// </summary>
		public IList<KeyValuePair<ChangeLogItem, ChangeLogHierarchyItem>> GetChangeLogItemsWithHierarchy(UploadNeededType uploadNeededType)
		{
			return _Helper.GetChangeLogItemsWithHierarchy(GetChangeLogItems(uploadNeededType, false));
		}

		/// <summary>
		/// Returns null when no row has this id.
		/// </summary>
		public ChangeLogItem GetChangeLogItem(int changeLogId, bool withModifiedValues)
		{
			const string cmdFormat = "SELECT * FROM ChangeLog WHERE id = @Id";

			var cmd = _Connection.CreateCommand(cmdFormat);

			BindId(changeLogId, cmd);

			return cmd.ExecuteQuery<ChangeLogRow>().Select(row => FillChangeLogItem(row, withModifiedValues)).FirstOrDefault();
		}

		/// <summary>
		/// Returns every hierarchy row in Id order. Items are linked only by ParentHierarchyId;
		/// their ParentHierarchy objects are not set.
		/// </summary>
		List<ChangeLogHierarchyItem> IChangeLogDbManagerHelper.GetHierarchyItems()
		{
			const string cmdFormat = "SELECT * FROM ChangeLogParentHierarchy ORDER BY Id";

			var cmd = _Connection.CreateCommand(cmdFormat);

			return cmd.ExecuteQuery<ChangeLogHierarchyRow>().Select(row => FillHierarchyItem(row)).ToList();
		}

		/// <summary>
		/// Returns all modified values of all changes in one query.
		/// </summary>
		List<ChangeLogModifiedValue> IChangeLogDbManagerHelper.GetModifiedValues()
		{
			const string cmdFormat = "SELECT * FROM ChangeLogModifiedValue";

			var cmd = _Connection.CreateCommand(cmdFormat);

			return cmd.ExecuteQuery<ChangeLogModifiedValueRow>().Select(row => FillModifiedValue(row)).ToList();
		}

		void IChangeLogDbManagerHelper.ExecuteNonQuery(string sql)
		{
			_Connection.CreateCommand(sql).ExecuteNonQuery();
		}

		/// <summary>
		/// Stamps a new ModifiedTime from CreateModifiedTime, so this change shows up in later
		/// "newer than" queries. Throws unless exactly one row changed, for example when the id
		/// does not exist.
		/// </summary>
		public void ModifyChangeLogState(int changeLogId, CLStatus status)
		{
			const string cmdFormat = "UPDATE ChangeLog SET Status = @Status, ModifiedTime = @ModifiedTime WHERE Id = @Id";

			var cmd = _Connection.CreateCommand(cmdFormat);

			BindId(changeLogId, cmd);
			BindStatus(status, cmd);
			BindModifiedTime((long)ChangeLogDbManagerHelper.CreateModifiedTime(), cmd);

			if (cmd.ExecuteNonQuery() != 1)
				throw new Exception("ChangeLog update failed");
		}

		/// <summary>
		/// Also overwrites the error and NAVKey. A null cardKey is bound as NULL and clears any
		/// stored key.
		/// </summary>
		public void ModifyChangeLogState(int changeLogId, CLStatus status, CLErrorType errorType, string errorText, string cardKey)
		{
			const string cmdFormat = "UPDATE ChangeLog SET Status = @Status, ErrorType = @ErrorType, ErrorText = @ErrorText, ModifiedTime = @ModifiedTime, NAVKey = @NAVKey WHERE Id = @Id";

			var cmd = _Connection.CreateCommand(cmdFormat);

			BindId(changeLogId, cmd);
			BindStatus(status, cmd);
			BindError(errorType, errorText, cmd);
			BindModifiedTime((long)ChangeLogDbManagerHelper.CreateModifiedTime(), cmd);
			BindKey(cardKey, cmd);

			if (cmd.ExecuteNonQuery() != 1)
				throw new Exception("ChangeLog update failed");
		}

		/// <summary>
		/// _Helper fills {0} with the status value and {1} with the row condition.
		/// </summary>
		public void ModifyChangesLogStateToDismissed()
		{
			_Helper.ModifyChangesLogStateToDismissed("UPDATE ChangeLog SET Status = {0} WHERE {1}");
		}

		/// <summary>
		/// Changes only the key. ModifiedTime is left as it is, unlike ModifyChangeLogState.
		/// </summary>
		public void SetChangeLogKey(int changeLogId, string key)
		{
			const string cmdFormat = "UPDATE ChangeLog SET NAVKey = @NAVKey WHERE Id = @Id";

			var cmd = _Connection.CreateCommand(cmdFormat);

			BindKey(key, cmd);
			BindId(changeLogId, cmd);

			if (cmd.ExecuteNonQuery() != 1)
				throw new Exception("ChangeLog update failed");
		}

		public void SetChangeLogKeyAndParentKey(int changeLogId, string key, string parentKey)
		{
			const string cmdFormat = "UPDATE ChangeLog SET NAVKey = @NAVKey, ParentNAVKey = @ParentNAVKey WHERE Id = @Id";

			var cmd = _Connection.CreateCommand(cmdFormat);

			BindKey(key, cmd);
			BindParentKey(parentKey, cmd);
			BindId(changeLogId, cmd);

			if (cmd.ExecuteNonQuery() != 1)
				throw new Exception("ChangeLog update failed");
		}

		/// <summary>
		/// Re-keys every change whose key (or parent key when isParentKey is set) starts with
		/// currentKeyWithoutVersion, limited to the given statuses. "%%" in LIKE matches any
		/// suffix, so prefix "ABC" gives pattern "ABC%%" and matches "ABC" and "ABC7". The rows
		/// checked are those in the given statuses.
		/// </summary>
		public void SetChangeLogsKey(string currentKeyWithoutVersion, string newKey, CLStatus[] statuses, bool isParentKey)
		{
			const string cmdFormat = "UPDATE ChangeLog SET ParentNAVKey = @ParentNAVKey1 WHERE ({0}) AND ParentNAVKey LIKE @ParentNAVKey2";
			const string cmdFormat1 = "UPDATE ChangeLog SET NAVKey = @NAVKey1 WHERE ({0}) AND NAVKey LIKE @NAVKey2";

			var cmdText = string.Format(isParentKey ? cmdFormat : cmdFormat1, ChangeLogDbManagerHelper.GetStatusCondition(statuses));

			var cmd = _Connection.CreateCommand(cmdText);

			if (isParentKey)
			{
				BindParentKeys(newKey, currentKeyWithoutVersion + "%%", cmd);
			}
			else
			{
				BindKeys(newKey, currentKeyWithoutVersion + "%%", cmd);
			}

			var affectedItems = cmd.ExecuteNonQuery();
			// Several rows may match, so only zero affected rows counts as failure.
			if (affectedItems == 0)
				throw new Exception("ChangeLogs update failed");
		}

		public void SetChangeLogsKey(OfflineCardId cardId, string pageName, string newKey, CLStatus[] statuses, bool isParentKey)
		{
			const string cmdFormat = "UPDATE ChangeLog SET ParentNAVKey = @NAVKey WHERE ({0}) AND ParentCardId = @CardId AND ParentPageName = @PageName";
			const string cmdFormat1 = "UPDATE ChangeLog SET NAVKey = @NAVKey WHERE ({0}) AND CardId = @CardId AND PageName = @PageName";

			var cmdText = string.Format(isParentKey ? cmdFormat : cmdFormat1, ChangeLogDbManagerHelper.GetStatusCondition(statuses));

			var cmd = _Connection.CreateCommand(cmdText);

			BindKey(newKey, cmd);

			BindCardId(cardId, cmd);
			BindPageName(pageName, cmd);

			var affectedItems = cmd.ExecuteNonQuery();
			if (affectedItems == 0)
				throw new Exception("ChangeLogs update failed");
		}

		/// <summary>
		/// Overwrites only the new value, new visible value and caption. The original values stay
		/// as first recorded. Throws unless exactly one row matches the pair of ChangeLogId and
		/// FieldName.
		/// </summary>
		public void UpdateModifiedValue(int changeLogId, ChangeLogModifiedValue modifiedValue)
		{
			const string cmdFormat = "UPDATE ChangeLogModifiedValue SET NewValue = @NewValue, NewVisibleValue = @NewVisibleValue, FieldCaption = @FieldCaption WHERE ChangeLogId = @ChangeLogId AND FieldName = @FieldName";

			var cmd = _Connection.CreateCommand(cmdFormat);

			BindNewModifiedValue(changeLogId, modifiedValue.FieldName, modifiedValue.FieldCaption, 
				modifiedValue.NewValue, modifiedValue.NewVisibleValue, cmd);

			if (cmd.ExecuteNonQuery() != 1)
				throw new Exception("ChangeLog modified value update failed");
		}

		/// <summary>
		/// Goes through the explicit interface member, which is the method that inserts the row.
		/// </summary>
		public void InsertModifiedValue(int changeLogId, ChangeLogModifiedValue modifiedValue, int order)
		{
			((Database.IChangeLogDbManagerHelper)this).InsertModifiedValue(changeLogId, modifiedValue.FieldName, 
				modifiedValue.FieldCaption, modifiedValue.OriginalValue, modifiedValue.OriginalVisibleValue, 
				modifiedValue.NewValue, modifiedValue.NewVisibleValue, order, modifiedValue.IsUploadNeeded);
		}

		/// <summary>
		/// Unlike ModifyChangeLogState, the caller supplies modifiedTime, along with the display
		/// lines and the key.
		/// </summary>
		void IChangeLogDbManagerHelper.UpdateChangeLog(int changeLogId, CLStatus status, 
			CLErrorType errorType, string errorText, ulong modifiedTime, string key, string firstLine, string secondLine)
		{
			const string cmdFormat = "UPDATE ChangeLog SET Status = @Status, ErrorType = @ErrorType, ErrorText = @ErrorText, ModifiedTime = @ModifiedTime, NAVKey = @NAVKey, FirstLine = @FirstLine, SecondLine = @SecondLine WHERE Id = @Id";
			
			var cmd = _Connection.CreateCommand(cmdFormat);

			BindId(changeLogId, cmd);
			BindStatus(status, cmd);
			BindError(errorType, errorText, cmd);
			BindModifiedTime((long)modifiedTime, cmd);
			BindKey(key, cmd);
			BindFirstAndSecondLine(firstLine, secondLine, cmd);
			if (cmd.ExecuteNonQuery() != 1)
				throw new Exception("ChangeLog update failed");
		}

		public void CallFunction(Page page, Field field, string caption, OfflineCardId cardId, ChangeLogHierarchyItem hierarchyItem, 
			IList<KeyValuePair<ChangeLogModifiedValue, bool>> modifications, DateTime creationTime, bool uploadNeeded, string key, 
			Guid? groupId, CLType type)
		{
			_Helper.CallFunction(page, field, caption, cardId, hierarchyItem, modifications, creationTime, uploadNeeded, key, groupId, type);
		}

		/// <summary>
		/// UploadBlob and DeleteBlob differ only in the delete flag passed to HandleBlob.
		/// </summary>
		public int UploadBlob(Page page, Field field, string caption, OfflineCardId cardId, ChangeLogHierarchyItem hierarchyItem, 
			DateTime creationTime, bool uploadNeeded, string key, IList<ChangeLogModifiedValue> modifications, Guid? groupId)
		{
			return HandleBlob(page, field, caption, cardId, hierarchyItem, false, creationTime, uploadNeeded, key, modifications, groupId);
		}

		public int DeleteBlob(Page page, Field field, string caption, OfflineCardId cardId, ChangeLogHierarchyItem hierarchyItem, 
			DateTime creationTime, bool uploadNeeded, string key, IList<ChangeLogModifiedValue> modifications, Guid? groupId)
		{
			return HandleBlob(page, field, caption, cardId, hierarchyItem, true, creationTime, uploadNeeded, key, modifications, groupId);
		}

		public int HandleBlob(Page page, Field field, string caption, OfflineCardId cardId, 
			ChangeLogHierarchyItem hierarchyItem, bool delete, DateTime creationTime, bool uploadNeeded, string key, 
			IList<ChangeLogModifiedValue> modifications, Guid? groupId)
		{
			return _Helper.HandleBlob(page, field, caption, cardId, hierarchyItem, 
				delete, creationTime, uploadNeeded, key, modifications, groupId);

		}

		public void InsertChangeLog(ChangeLogItem changeLogItem, ChangeLogHierarchyItem hierarchyItem)
		{
			_Helper.InsertChangeLog(changeLogItem, hierarchyItem);
		}

		public void InsertChangeLogs(IList<KeyValuePair<ChangeLogItem, IList<ChangeLogHierarchyItem>>> changeLogInfos)
		{
			_Helper.InsertChangeLogs(changeLogInfos);
		}

		public void UpdateChangeLog(ChangeLogItem changeLogItem)
		{
			_Helper.UpdateChangeLog(changeLogItem);
		}

		/// <summary>
		/// Marks CreationTime as UTC without converting it. NULL HierarchyId becomes -1. The parent
		/// card id is set only when ParentPageName is non-empty, because the stored ParentCardId is
		/// 0 rather than NULL when there is no parent.
		/// </summary>
		private ChangeLogItem FillChangeLogItem(ChangeLogRow row, bool withModifiedValues)
		{
			ChangeLogItem item = new ChangeLogItem
			{
				Id = row.Id.Value,
				CreationTime = DateTime.SpecifyKind(row.CreationTime, DateTimeKind.Utc),
				PageName = row.PageName,
				CardId = new OfflineCardId(row.CardId),
				Status = (CLStatus)row.Status,
				Type = (CLType)row.Type,
				ErrorText = row.ErrorText,
				ErrorType = (CLErrorType)row.ErrorType,
				HierarchyId = row.HierarchyId ?? -1,
				IsUploadNeeded = row.UploadNeeded,
				CardKey = row.NAVKey,
				ModifiedTime = (ulong)row.ModifiedTime,
				FirstLine = row.FirstLine,
				SecondLine = row.SecondLine,
				GroupId = row.GroupId == null ? (Guid?)null : new Guid(row.GroupId),
				ParentCardKey = row.ParentNAVKey,
				ParentCardId = (string.IsNullOrEmpty(row.ParentPageName) ? (OfflineCardId)null : new OfflineCardId(row.ParentCardId)),
				ParentPageName = row.ParentPageName
			};
			// Loads values with a separate query keyed on this item's Id.
			if (withModifiedValues)
			{
				foreach (var modVal in GetModifiedValues(item.Id))
					item.ModifiedValues.Add(modVal);
			}
			return item;
		}

		/// <summary>
		/// Each Bind helper pairs a column name with a value. The names must match the @
		/// placeholders in the statement the command was created from.
		/// </summary>
		private static void BindCardIdWhere(string pageName, OfflineCardId cardId, SQLiteCommand cmd)
		{
			cmd.Bind(SQLScriptGenerator.GetBindableColumnId("CardId"), cardId.Value);
			cmd.Bind(SQLScriptGenerator.GetBindableColumnId("PageName"), pageName);
		}

		private static void BindChangeLogId(int changeLogId, SQLiteCommand cmd)
		{
			cmd.Bind(SQLScriptGenerator.GetBindableColumnId("ChangeLogId"), changeLogId);
		}

		private static void BindError(CLErrorType errorType, string error, SQLiteCommand cmd)
		{
			cmd.Bind(SQLScriptGenerator.GetBindableColumnId("ErrorText"), error);
			cmd.Bind(SQLScriptGenerator.GetBindableColumnId("ErrorType"), (int)errorType);
		}

		private static void BindFirstAndSecondLine(string firstLine, string secondLine, SQLiteCommand cmd)
		{
			cmd.Bind(SQLScriptGenerator.GetBindableColumnId("FirstLine"), firstLine);
			cmd.Bind(SQLScriptGenerator.GetBindableColumnId("SecondLine"), secondLine);
		}

		private static void BindStatus(CLStatus status, SQLiteCommand cmd)
		{
			cmd.Bind(SQLScriptGenerator.GetBindableColumnId("Status"), (int)status);
		}

		private static void BindModifiedTime(long modifiedTime, SQLiteCommand cmd)
		{
			cmd.Bind(SQLScriptGenerator.GetBindableColumnId("ModifiedTime"), modifiedTime);
		}

		private static void BindId(int changeLogId, SQLiteCommand cmd)
		{
			cmd.Bind(SQLScriptGenerator.GetBindableColumnId("Id"), changeLogId);
		}

		private static void BindKey(string key, SQLiteCommand cmd)
		{
			cmd.Bind(SQLScriptGenerator.GetBindableColumnId("NAVKey"), key);
		}

		private static void BindParentKey(string key, SQLiteCommand cmd)
		{
			cmd.Bind(SQLScriptGenerator.GetBindableColumnId("ParentNAVKey"), key);
		}

		private static void BindKeys(string key1, string key2, SQLiteCommand cmd)
		{
			cmd.Bind(SQLScriptGenerator.GetBindableColumnId("NAVKey1"), key1);
			cmd.Bind(SQLScriptGenerator.GetBindableColumnId("NAVKey2"), key2);
		}

		private static void BindParentKeys(string parentKey1, string parentKey2, SQLiteCommand cmd)
		{
			cmd.Bind(SQLScriptGenerator.GetBindableColumnId("ParentNAVKey1"), parentKey1);
			cmd.Bind(SQLScriptGenerator.GetBindableColumnId("ParentNAVKey2"), parentKey2);
		}

		private void BindCardId(OfflineCardId cardId, SQLiteCommand cmd)
		{
			cmd.Bind(SQLScriptGenerator.GetBindableColumnId("CardId"), cardId.Value);
		}

		private void BindPageName(string pageName, SQLiteCommand cmd)
		{
			cmd.Bind(SQLScriptGenerator.GetBindableColumnId("PageName"), pageName);
		}

		private static void BindGroupId(Guid groupId, SQLiteCommand cmd)
		{
			cmd.Bind(SQLScriptGenerator.GetBindableColumnId("GroupId"), groupId.ToString());
		}

		/// <summary>
		/// Passed to _Helper, which reads the chain through GetHierarchyItem.
		/// </summary>
		public ChangeLogHierarchyItem GetHierarchyItems(int hierachyItemId)
		{
			return _Helper.GetHierarchyItems(hierachyItemId);
		}

		/// <summary>
		/// Throws when no row has the id, unlike GetChangeLogItem, which returns null.
		/// </summary>
		ChangeLogHierarchyItem IChangeLogDbManagerHelper.GetHierarchyItem(int hierachyItemId)
		{
			const string cmdFormat = "SELECT * FROM ChangeLogParentHierarchy WHERE Id = @Id";

			var cmd = _Connection.CreateCommand(cmdFormat);

			BindHierachyItemId(hierachyItemId, cmd);

			ChangeLogHierarchyRow hierarchyRow = cmd.ExecuteQuery<ChangeLogHierarchyRow>().FirstOrDefault();

			if (hierarchyRow == null)
				throw new Exception("Hierachy item query failed");

			return FillHierarchyItem(hierarchyRow);
		}

		/// <summary>
		/// Walks ParentHierarchy from the given item up to the root, then inserts from the root
		/// down so that each row can store its parent's id. The root gets -1, which
		/// CreateHierarchyRow writes as NULL. With existing set, each item keeps its own Id;
		/// otherwise new ids come from the hierarchy counter. Example: chain C to B to A with
		/// counter at 4 gives A=5 (parent NULL), B=6 (parent 5), C=7 (parent 6), and returns 7.
		/// Each item's ParentHierarchyId is changed in place.
		/// </summary>
		int IChangeLogDbManagerHelper.InsertHierarchy(ChangeLogHierarchyItem hierarchyItem, bool existing)
		{
			var items = new List<ChangeLogHierarchyItem>();
			var tempItem = hierarchyItem;
			do
			{
				items.Add(tempItem);
				tempItem = tempItem.ParentHierarchy;
			} while (tempItem != null);

			var cmdText = "INSERT INTO ChangeLogParentHierarchy (Id, PageName, ListPageName, CardId, FieldName, RelationNo, ParentHierarchyId, NAVKey) " +
				"VALUES (@Id, @PageName, @ListPageName, @CardId, @FieldName, @RelationNo, @ParentHierarchyId, @NAVKey)";

			var cmd = _Connection.CreateCommand(cmdText);

			int newParentHierarchyId = -1;
			for (var i = items.Count - 1; i >= 0; i--)
			{
				tempItem = items[i];
				tempItem.ParentHierarchyId = newParentHierarchyId;
				if (existing)
				{
					newParentHierarchyId = tempItem.Id;
				}
				else
				{
					newParentHierarchyId = GetNextHierarchyId();
				}

				_Connection.Insert(CreateHierarchyRow(newParentHierarchyId, tempItem));
			}

			return newParentHierarchyId;
		}

		/// <summary>
		/// Inserts one row with the item's own Id and whatever ParentHierarchyId the item already
		/// holds. Its parents are not written.
		/// </summary>
		void IChangeLogDbManagerHelper.InsertHierarchy(ChangeLogHierarchyItem hierarchyItem)
		{
			var cmdText = "INSERT INTO ChangeLogParentHierarchy (Id, PageName, ListPageName, CardId, FieldName, RelationNo, ParentHierarchyId, NAVKey) " +
				"VALUES (@Id, @PageName, @ListPageName, @CardId, @FieldName, @RelationNo, @ParentHierarchyId, @NAVKey)";

			var cmd = _Connection.CreateCommand(cmdText);

			_Connection.Insert(CreateHierarchyRow(hierarchyItem.Id, hierarchyItem));
		}

		private static void BindHierachyItemId(int hierachyItemId, SQLiteCommand cmd)
		{
			cmd.Bind(SQLScriptGenerator.GetBindableColumnId("Id"), hierachyItemId);
		}

		/// <summary>
		/// Builds a UnifiedCardId when either a card id or a key is stored. NULL RelationNo and
		/// ParentHierarchyId become -1, the reverse of CreateHierarchyRow.
		/// </summary>
		private static ChangeLogHierarchyItem FillHierarchyItem(ChangeLogHierarchyRow row)
		{
			return new ChangeLogHierarchyItem
			{
				Id = row.Id,
				ListPageName = row.ListPageName,
				PageName = row.PageName,
				FieldName = row.FieldName,
				UnifiedCardId = ((row.CardId != null) || (row.NAVKey != null)) ? new UnifiedCardId(row.PageName, row.CardId != null ? new OfflineCardId(row.CardId.Value) : null, row.NAVKey) : null,
				RelationNo = row.RelationNo == null ? -1 : row.RelationNo.Value,
				ParentHierarchyId = row.ParentHierarchyId == null ? -1 : row.ParentHierarchyId.Value
			};
		}

		private ChangeLogModifiedValue FillModifiedValue(ChangeLogModifiedValueRow row)
		{
			return new ChangeLogModifiedValue
			{
				ChangeLogItemId = row.ChangeLogId,
				FieldName = row.FieldName,
				FieldCaption = row.FieldCaption,
				OriginalValue = row.OriginalValue,
				OriginalVisibleValue = row.OriginalVisibleValue,
				NewValue = row.NewValue,
				NewVisibleValue = row.NewVisibleValue,
				IsUploadNeeded = row.UploadNeeded
			};
		}

		/// <summary>
		/// Inserts through sqlite-net using the row mapping. The new row's UploadNeeded comes from
		/// the argument, not from the column default.
		/// </summary>
		void IChangeLogDbManagerHelper.InsertModifiedValue(int changeLogId, string fieldName, string fieldCaption, string oriValue, 
			string oriVisibleValue, string newValue, string newVisibleValue, int order, bool uploadNeeded)
		{
			_Connection.Insert(CreateModifiedValueRow(changeLogId, fieldName, fieldCaption, oriValue, oriVisibleValue, newValue, newVisibleValue, uploadNeeded));
		}

		/// <summary>
		/// Binds the parameters of the UPDATE in UpdateModifiedValue. Null strings are bound as
		/// NULL, so a null caption clears the stored caption.
		/// </summary>
		private static void BindNewModifiedValue(int changeLogId, string fieldName, string fieldCaption, string newValue, string newVisibleValue, SQLiteCommand cmd)
		{
			if (newValue == null)
				cmd.Bind(SQLScriptGenerator.GetBindableColumnId("NewValue"), null);
			else
				cmd.Bind(SQLScriptGenerator.GetBindableColumnId("NewValue"), newValue);

			if (newVisibleValue == null)
				cmd.Bind(SQLScriptGenerator.GetBindableColumnId("NewVisibleValue"), null);
			else
				cmd.Bind(SQLScriptGenerator.GetBindableColumnId("NewVisibleValue"), newVisibleValue);

			cmd.Bind(SQLScriptGenerator.GetBindableColumnId("ChangeLogId"), changeLogId);
			cmd.Bind(SQLScriptGenerator.GetBindableColumnId("FieldName"), fieldName);

			if (fieldCaption == null)
				cmd.Bind(SQLScriptGenerator.GetBindableColumnId("FieldCaption"), null);
			else
				cmd.Bind(SQLScriptGenerator.GetBindableColumnId("FieldCaption"), fieldCaption);
		}

		/// <summary>
		/// No ORDER BY, so values come back in whatever order SQLite returns them.
		/// </summary>
		public IList<ChangeLogModifiedValue> GetModifiedValues(int changeLogId)
		{
			const string cmdFormat = "SELECT * FROM ChangeLogModifiedValue WHERE ChangeLogId = @ChangeLogId";

			var cmd = _Connection.CreateCommand(cmdFormat);

			BindChangeLogId(changeLogId, cmd);

			return cmd.ExecuteQuery<ChangeLogModifiedValueRow>().Select(row => FillModifiedValue(row)).ToList();
		}

		/// <summary>
		/// Any row matching the pending-changes condition makes this true. Only the count is used,
		/// so the row type does not need to fit the selected Id column.
		/// </summary>
		public bool ArePendingOfflineChanges()
		{
			string sql = ChangeLogDbManagerHelper.GetSelectSql("SELECT Id FROM ChangeLog WHERE 1=1 {0}", ChangeLogDbManagerHelper.GetPendingOfflineChangesWhere(), UploadNeededType.All, false);
			return _Connection.CreateCommand(sql).ExecuteQuery<ChangeLogModifiedValueRow>().Count() > 0;
		}
		/// <summary>
		/// Returns the first change in the error-or-warning upload filter, or null when there is
		/// none. There is no ORDER BY, so if several match, which one is returned is not fixed.
		/// </summary>
		public ChangeLogItem GetErrorOrWarningChangeLog()
		{
			string sql = ChangeLogDbManagerHelper.GetSelectSql("SELECT * FROM ChangeLog WHERE 1=1 {0}", UploadNeededType.UploadedNeededErrorOrWarning);
			var changeLogRows = _Connection.CreateCommand(sql).ExecuteQuery<ChangeLogRow>();
			if (changeLogRows.Count() == 0)
			{
				return null;
			}
			return FillChangeLogItem(changeLogRows.First(), false);
		}
		/// <summary>
		/// Like ArePendingOfflineChanges, but with the not-uploaded condition and the
		/// UploadedNeeded filter.
		/// </summary>
		public bool AreNotUploadedPendingOfflineChanges()
		{
			string sql = ChangeLogDbManagerHelper.GetSelectSql("SELECT Id FROM ChangeLog WHERE 1=1 {0}",
				ChangeLogDbManagerHelper.GetNotUploadedPendingOfflineChangesWhere(), UploadNeededType.UploadedNeeded, false);
			return _Connection.CreateCommand(sql).ExecuteQuery<ChangeLogModifiedValueRow>().Count() > 0;
		}

		/// <summary>
		/// Deletes child values before their changes, then the hierarchy. The
		/// LastChangeLogAndHierarchyId counters are left alone, so ids keep rising after a clear.
		/// </summary>
		internal void ClearChangeLogs()
		{
			_Connection.CreateCommand("DELETE FROM ChangeLogModifiedValue").ExecuteNonQuery();
			_Connection.CreateCommand("DELETE FROM ChangeLog").ExecuteNonQuery();
			_Connection.CreateCommand("DELETE FROM ChangeLogParentHierarchy").ExecuteNonQuery();
		}

		/// <summary>
		/// Deletes the item's values first; there may be none, so that count is not checked. Then
		/// the change row must delete exactly one row. Last, the hierarchy chain is removed when
		/// the item has one, with -1 meaning none.
		/// </summary>
		public void DeleteChangeLogItem(ChangeLogItem changeLogItem)
		{
			const string deleteValueFormat = "DELETE FROM ChangeLogModifiedValue WHERE ChangeLogId = @ChangeLogId";
			const string deleteItemFormat = "DELETE FROM ChangeLog WHERE Id = @ChangeLogId";

			var cmd = _Connection.CreateCommand(deleteValueFormat);
			BindChangeLogId(changeLogItem.Id, cmd);
			cmd.ExecuteNonQuery();

			cmd = _Connection.CreateCommand(deleteItemFormat);
			BindChangeLogId(changeLogItem.Id, cmd);

			if (cmd.ExecuteNonQuery() != 1)
				throw new Exception("ChangeLog deletion failed");

			if (changeLogItem.HierarchyId > -1)
				DeleteHierarchyItems(changeLogItem.HierarchyId);
		}

		/// <summary>
		/// _Helper walks the chain and deletes each link through DeleteHierarchyItem.
		/// </summary>
		private void DeleteHierarchyItems(int hierachyItemId)
		{
			_Helper.DeleteHierarchyItems(hierachyItemId);
		}

		/// <summary>
		/// Throws unless exactly one row was deleted, so a missing link in the chain surfaces as an
		/// exception.
		/// </summary>
		void IChangeLogDbManagerHelper.DeleteHierarchyItem(int hierachyItemId)
		{
			const string deleteItemFormat = "DELETE FROM ChangeLogParentHierarchy WHERE Id = @Id";

			var cmd = _Connection.CreateCommand(deleteItemFormat);

			BindHierachyItemId(hierachyItemId, cmd);

			if (cmd.ExecuteNonQuery() != 1)
				throw new Exception("Hierarchy item deletion failed");
		}

		/// <summary>
		/// A negative hierarchyId leaves HierarchyId NULL, and a null parentCardId leaves
		/// ParentCardId at 0. GroupId is written with Guid's default string form, which new
		/// Guid(string) parses back in FillChangeLogItem.
		/// </summary>
		private ChangeLogRow CreateChangeLogRow(int changeLogId, OfflineCardId cardId, string pageName, CLStatus status,
			CLType type, string errorText, CLErrorType errorType, int hierarchyId, DateTime creationTime, bool uploadNeeded, 
			string key, long modifiedTime, string firstLine, string secondLine, Guid? groupId, string parentKey, OfflineCardId parentCardId, 
			string parentPageName)
		{
			var row = new ChangeLogRow
			{
				Id = changeLogId,
				PageName = pageName,
				CreationTime = creationTime,
				CardId = cardId.Value,
				Status = (int)status,
				Type = (int)type,
				ErrorText = errorText,
				ErrorType = (int)errorType,
				UploadNeeded = uploadNeeded,
				NAVKey = key,
				ModifiedTime = modifiedTime,
				FirstLine = firstLine,
				SecondLine = secondLine,
				GroupId = groupId.HasValue ? groupId.ToString() : null,
				ParentNAVKey = parentKey,
				ParentPageName = parentPageName
			};
			if (hierarchyId >= 0)
				row.HierarchyId = hierarchyId;
			if (parentCardId != (OfflineCardId)null)
				row.ParentCardId = parentCardId.Value;
			return row;
		}

		/// <summary>
		/// Sentinels of -1 for RelationNo and ParentHierarchyId are written as NULL. The key and
		/// card id are copied only when a UnifiedCardId is present.
		/// </summary>
		private ChangeLogHierarchyRow CreateHierarchyRow(int hierarchyItemId, ChangeLogHierarchyItem hierarchyItem)
		{
			var row = new ChangeLogHierarchyRow
			{
				Id = hierarchyItemId,
				PageName = hierarchyItem.PageName,
				ListPageName = hierarchyItem.ListPageName,
				FieldName = hierarchyItem.FieldName
			};
			if (hierarchyItem.UnifiedCardId != (UnifiedCardId)null)
			{
				row.NAVKey = hierarchyItem.UnifiedCardId.Key;
				if (hierarchyItem.UnifiedCardId.CardId != (OfflineCardId)null)
					row.CardId = hierarchyItem.UnifiedCardId.CardId.Value;
			}
			if (hierarchyItem.RelationNo >= 0)
				row.RelationNo = hierarchyItem.RelationNo;
			if (hierarchyItem.ParentHierarchyId >= 0)
				row.ParentHierarchyId = hierarchyItem.ParentHierarchyId;
			return row;
		}

		/// <summary>
		/// Ids come from counters in LastChangeLogAndHierarchyId, one per table name. .Value throws
		/// if the counter helper returns null.
		/// </summary>
		protected int GetNextChangeLogId()
		{
			return GetNextId(false).Value;
		}

		protected int GetNextHierarchyId()
		{
			return GetNextId(true).Value;
		}
		
		protected int? GetNextId(bool forHierarchy)
		{
			return _DbHelper.GetNextId(this.TableNames.Last(), forHierarchy ? "ChangeLogParentHierarchy" : "ChangeLog");
		}

		/// <summary>
		/// Returns the counter table as a map from table name to last used id.
		/// </summary>
		public IDictionary<string, int> GetLastChangeLogIds()
		{
			return _DbHelper.GetLastIds(this.TableNames.Last());
		}

		/// <summary>
		/// Updates the helper's own copy of the counters first, then rewrites the counter table, so
		/// both hold the same values.
		/// </summary>
		public void SetLastChangeLogIds(IDictionary<string, int> lastChangeLogIds)
		{
			ChangeLogDbManagerHelper.InitLastChangeLogIds(lastChangeLogIds);
			_DbHelper.ResetLastIds(this.TableNames.Last(), lastChangeLogIds);
		}

		private ChangeLogModifiedValueRow CreateModifiedValueRow(int changeLogId, string fieldName, string fieldCaption, 
			string oriValue, string oriVisibleValue, string newValue, string newVisibleValue, bool uploadNeeded)
		{
			return new ChangeLogModifiedValueRow
			{
				ChangeLogId = changeLogId,
				FieldName = fieldName,
				FieldCaption = fieldCaption,
				OriginalValue = oriValue,
				OriginalVisibleValue = oriVisibleValue,
				NewValue = newValue,
				NewVisibleValue = newVisibleValue,
				UploadNeeded = uploadNeeded
			};
		}

		/// <summary>
		/// Releases _DbHelper, which shares this connection, before the base class disposes.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			_DbHelper.Dispose();
			base.Dispose(disposing);
		}
	}
}
