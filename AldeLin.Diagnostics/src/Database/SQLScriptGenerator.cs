/*
 * Supplies the SQL text for the local store: fixed statements for settings, user key selection,
 * flow filters, GPS points, the change log with its hierarchy and modified values, and last-id
 * tables, plus scripts built per page from Page.Fields. The card create, insert and update
 * builders all emit columns in one order: CardId, NAVKey, the column fields in Page.Fields order,
 * then the four parent relation columns. Because GetColumnId always yields "?", parameters are
 * bound by position, so callers must follow that same order. The base class supplies shared
 * helpers such as AddBracketNotation, IsColumnField and the WHERE builders, and calls back into
 * the overrides here for column types, limits and collation. One shared instance is reached
 * through Instance.
 */
using AldeLin.Database;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using System;
using System.Collections.Generic;
using System.Text;

namespace AldeLin.Database
{
	public class SQLScriptGenerator : SQLScriptGeneratorBase
	{
		/// <summary>
		/// Name is the primary key, so each name holds at most one value.
		/// </summary>
		public const string CREATE_SQL_USER_INFO = "CREATE TABLE IF NOT EXISTS [UserInfo] ([Name] TEXT, [Value] TEXT, PRIMARY KEY ([Name]))";

		/// <summary>
		/// One row per PageNo. ModifiedTime is nullable to match the column that
		/// ADD_MODIFIED_TIME_TO_USER_KEY_SELECTION_SQL adds to tables created without it.
		/// </summary>
		public const string CREATE_SQL_USER_KEY_SELECTION =
			@"CREATE TABLE IF NOT EXISTS UserKeySelection
			(
			PageNo INT PRIMARY KEY NOT NULL,
			KeyNo INT NOT NULL,
			Ascending INTEGER NOT NULL,
			Status INTEGER NOT NULL,
			ModifiedTime INT64 NULL
			);";

		/// <summary>
		/// PageNo is the primary key, so this changes at most one row.
		/// </summary>
		public const string UPDATE_SQL_USER_KEY_SELECTION =
			"UPDATE UserKeySelection SET KeyNo = @KeyNo, Ascending = @Ascending, Status = @Status, ModifiedTime = @ModifiedTime WHERE PageNo = @PageNo";

		public const string INSERT_SQL_USER_KEY_SELECTION =
			@"INSERT INTO UserKeySelection (PageNo,KeyNo,Ascending,Status,ModifiedTime) VALUES (@PageNo,@KeyNo,@Ascending,@Status,@ModifiedTime)";

		/// <summary>
		/// {0} is filled by string.Format with the page number as literal text, not as a bound
		/// parameter.
		/// </summary>
		public const string SELECT_SQL_USER_KEY_SELECTION =
			"SELECT * FROM UserKeySelection WHERE PageNo = {0}";

		public const string SELECT_ALL_SQL_USER_KEY_SELECTION =
			"SELECT * FROM UserKeySelection";

		public const string ADD_MODIFIED_TIME_TO_USER_KEY_SELECTION_SQL =
			@"ALTER TABLE UserKeySelection ADD COLUMN ModifiedTime INT64 NULL;";

		/// <summary>
		/// Only rows with a NULL ModifiedTime and a Status equal to one of the two formatted values
		/// get 1. All other NULL rows stay NULL.
		/// </summary>
		public const string SET_MODIFIED_TIME_USER_KEY_SELECTION_SQL =
			@"UPDATE UserKeySelection SET ModifiedTime = 1 WHERE ModifiedTime IS NULL AND (Status = {0} OR Status = {1});";

		public const string CREATE_SQL_EXCHANGE_RATE = "CREATE TABLE IF NOT EXISTS [ExchangeRate] ([Code] TEXT, [Rate] DECIMAL, PRIMARY KEY ([Code]))";
		public const string CREATE_SQL_SETTINGS = "CREATE TABLE IF NOT EXISTS [Setting] ([Name] TEXT, [Value] TEXT, PRIMARY KEY ([Name]))";
		/// <summary>
		/// The key is PageName alone, so a page holds a single series whatever its FieldName.
		/// </summary>
		public const string CREATE_SQL_NO_SERIES = "CREATE TABLE IF NOT EXISTS [NoSeries] ([PageName] TEXT, [FieldName] TEXT, [Last] TEXT, [Increment] INT, PRIMARY KEY ([PageName]))";

		public const string UPDATE_SQL_NO_SERIES =
			"UPDATE NoSeries SET FieldName=@FieldName, Last=@Last, Increment=@Increment WHERE PageName=@PageName";

		/// <summary>
		/// The key is the (PageName, FieldName) pair, so each field of a page holds one filter row.
		/// </summary>
		public const string CREATE_SQL_FLOW_FILTER =
			@"CREATE TABLE IF NOT EXISTS [FlowFilter] 
			(
			[PageName] TEXT, 
			[FieldName] TEXT, 
			[RealValue] TEXT, 
			[VisibleValue] TEXT, 
			[Modified] BOOLEAN, 
			[ModifiedTime] INT64 NULL,
			PRIMARY KEY ([PageName], [FieldName]))";

		public const string INSERT_SQL_FLOW_FILTER =
			@"INSERT INTO FlowFilter (PageName, FieldName, RealValue, VisibleValue, Modified, ModifiedTime) VALUES (@PageName, @FieldName, @RealValue, @VisibleValue, @Modified, @ModifiedTime)";

		public const string UPDATE_SQL_FLOW_FILTER =
			"UPDATE FlowFilter SET RealValue=@RealValue, VisibleValue=@VisibleValue, Modified=@Modified, ModifiedTime=@ModifiedTime WHERE PageName=@PageName AND FieldName=@FieldName";

		public const string ADD_MODIFIED_TIME_TO_FLOW_FILTER_SQL =
			@"ALTER TABLE FlowFilter ADD COLUMN ModifiedTime INT64 NULL;";

		/// <summary>
		/// The backfill reaches only rows with Modified = 1. Unmodified rows keep a NULL
		/// ModifiedTime.
		/// </summary>
		public const string SET_MODIFIED_TIME_FLOW_FILTER_SQL =
			"UPDATE FlowFilter SET ModifiedTime = 1 WHERE ModifiedTime IS NULL AND Modified = 1;";

		/// <summary>
		/// Time is the primary key, so two points with the same Time conflict on insert.
		/// </summary>
		public const string CREATE_SQL_GPS_TRACKING =
			@"CREATE TABLE IF NOT EXISTS GPSTracking
		(
		Time DATETIME,
		Longitude DOUBLE,
		Latitude DOUBLE,
		Accuracy DOUBLE,
		PRIMARY KEY (Time)
		);";

		public const string GPS_TRACKING_TIME_PARAM_NAME = "@Time";

		public const string INSERT_SQL_GPS_TRACKING =
			"INSERT INTO GPSTracking (Time, Longitude, Latitude, Accuracy) VALUES (@Time, @Longitude, @Latitude, @Accuracy)";

		public const string SELECT_SQL_GPS_TRACKING = "SELECT * FROM GPSTracking WHERE Time <= @Time ORDER BY Time ASC";
		public const string DELETE_SQL_GPS_TRACKING = "DELETE FROM GPSTracking WHERE Time <= @Time";
		public const string GET_COUNT_SQL_GPS_TRACKING = "SELECT Count(*) FROM GPSTracking";
		/// <summary>
		/// An aggregate with no GROUP BY returns one row even on an empty table, with every column
		/// NULL in that case.
		/// </summary>
		public const string GET_MAX_TIME_SQL_GPS_TRACKING = "SELECT MAX(Time) AS Time, Longitude, Latitude, Accuracy FROM GPSTRACKING";

		/// <summary>
		/// {0} is the target table, {1} the source column, {2} the name written as a quoted
		/// literal, and {3} the bracketed source table. IFNULL stores 0 when the source table has
		/// no rows.
		/// </summary>
		public const string INSERT_SQL_LAST_ID_FROM_TABLE = "INSERT INTO {0} (Id, Name) SELECT IFNULL(MAX({1}), 0), '{2}' FROM [{3}]";
		public const string INSERT_SQL_LAST_ID = "INSERT INTO {0} (Id, Name) VALUES ({1}, '{2}')";
		/// <summary>
		/// The ? placeholders are positional. Here the only one is the Name.
		/// </summary>
		public const string SELECT_SQL_LAST_ID = "SELECT Id FROM {0} WHERE Name = ?";
		public const string SELECT_SQL_LAST_ID_ALL = "SELECT * FROM {0}";
		/// <summary>
		/// The first ? is the new Id and the second is the Name.
		/// </summary>
		public const string UPDATE_SQL_LAST_ID = "UPDATE {0} SET Id = ? WHERE Name = ?";

		/// <summary>
		/// {0} names the table, but the trailing index statements name ChangeLog directly. Id is
		/// INTEGER PRIMARY KEY without AUTOINCREMENT, and INSERT_SQL_CHANGE_LOG supplies Id
		/// explicitly.
		/// </summary>
		public const string CREATE_SQL_CHANGE_LOG =
			@"CREATE TABLE IF NOT EXISTS {0}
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
			ParentCardId INT);CREATE INDEX IF NOT EXISTS ChangeLog_Key_Index ON ChangeLog (NAVKey);CREATE INDEX IF NOT EXISTS ChangeLog_ParentKey_Index ON ChangeLog (ParentNAVKey);CREATE INDEX IF NOT EXISTS ChangeLog_PageName_CardId_Index ON ChangeLog (PageName, CardId);CREATE INDEX IF NOT EXISTS ChangeLog_Parent_PageName_CardId_Index ON ChangeLog (ParentPageName, ParentCardId);";

		/// <summary>
		/// This shorter layout uses AUTOINCREMENT. The ALTER statements that follow add the
		/// remaining columns of CREATE_SQL_CHANGE_LOG to such a table.
		/// </summary>
		public const string CREATE_SQL_CHANGE_LOG_BEFORE_BG_SYNC =
			@"CREATE TABLE IF NOT EXISTS {0}
			(
			Id INTEGER PRIMARY KEY AUTOINCREMENT,
			PageName TEXT NOT NULL,
			CardId INT NOT NULL,
			Type INT NOT NULL,
			Status INT NOT NULL,
			ErrorText TEXT,
			ErrorType INT NOT NULL,
			HierarchyId INT,
			CreationTime DATETIME NOT NULL);";

		/// <summary>
		/// The column is added with a NULL default. SET_CREATION_TIME_CHANGE_LOG_SQL then fills
		/// existing rows with the current timestamp.
		/// </summary>
		public const string ADD_CREATION_TIME_TO_CHANGE_LOG_SQL =
			"ALTER TABLE ChangeLog ADD COLUMN CreationTime DATETIME DEFAULT NULL;";

		public const string SET_CREATION_TIME_CHANGE_LOG_SQL =
			"UPDATE ChangeLog SET CreationTime = CURRENT_TIMESTAMP WHERE CreationTime IS NULL;";

		/// <summary>
		/// A NOT NULL column added by ALTER needs a default, so existing rows get 1.
		/// </summary>
		public const string ADD_UPLOAD_NEEDED_TO_CHANGE_LOG_SQL =
			"ALTER TABLE ChangeLog ADD COLUMN UploadNeeded BOOLEAN NOT NULL DEFAULT 1;";

		public const string ADD_KEY_TO_CHANGE_LOG_SQL =
			"ALTER TABLE ChangeLog ADD COLUMN NAVKey TEXT NULL;";

		/// <summary>
		/// The column is added as nullable even though the full layout declares it NOT NULL.
		/// SET_MODIFIED_TIME_CHANGE_LOG_SQL then sets existing NULLs to 1.
		/// </summary>
		public const string ADD_MODIFIED_TIME_TO_CHANGE_LOG_SQL =
			"ALTER TABLE ChangeLog ADD COLUMN ModifiedTime INT64 DEFAULT NULL;";

		public const string SET_MODIFIED_TIME_CHANGE_LOG_SQL =
			"UPDATE ChangeLog SET ModifiedTime = 1 WHERE ModifiedTime IS NULL;";

		public const string ADD_FIRST_LINE_TO_CHANGE_LOG_SQL =
			"ALTER TABLE ChangeLog ADD COLUMN FirstLine TEXT;";

		public const string ADD_SECOND_LINE_TO_CHANGE_LOG_SQL =
			"ALTER TABLE ChangeLog ADD COLUMN SecondLine TEXT;";

		public const string ADD_GROUP_ID_TO_CHANGE_LOG_SQL =
			"ALTER TABLE ChangeLog ADD COLUMN GroupId TEXT;";

		/// <summary>
		/// There is no primary key. The update and delete statements address rows by ChangeLogId,
		/// together with FieldName for updates.
		/// </summary>
		public const string CREATE_SQL_MODIFIED_VALUE =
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
			);";

		public const string ADD_FIELD_CAPTION_TO_CHANGE_LOG_MODIFIED_VALUE_SQL =
			"ALTER TABLE ChangeLogModifiedValue ADD COLUMN FieldCaption TEXT NULL;";

		public const string ADD_UPLOAD_NEEDED_TO_CHANGE_LOG_MODIFIED_VALUE_SQL =
			"ALTER TABLE ChangeLogModifiedValue ADD COLUMN UploadNeeded BOOLEAN NOT NULL DEFAULT 1;";


		public const string ADD_PARENT_KEY_TO_CHANGE_LOG_SQL =
			"ALTER TABLE ChangeLog ADD COLUMN ParentNAVKey TEXT NULL;";

		public const string ADD_PARENT_CARD_ID_TO_CHANGE_LOG_SQL =
			"ALTER TABLE ChangeLog ADD COLUMN ParentCardId TEXT NULL;";

		public const string ADD_PARENT_PAGE_NAME_TO_CHANGE_LOG_SQL =
			"ALTER TABLE ChangeLog ADD COLUMN ParentPageName TEXT NULL;";

		public const string ADD_KEY_TO_CHANGE_LOG_HIERARCHY_SQL =
			"ALTER TABLE ChangeLogParentHierarchy ADD COLUMN NAVKey TEXT NULL;";

		public const string ADD_PARENT_KEY_INDEX_TO_CHANGE_LOG_SQL =
			"CREATE INDEX IF NOT EXISTS ChangeLog_ParentKey_Index ON ChangeLog (ParentNAVKey);";

		public const string ADD_KEY_INDEX_TO_CHANGE_LOG_SQL =
			"CREATE INDEX IF NOT EXISTS ChangeLog_Key_Index ON ChangeLog (NAVKey);";

		public const string ADD_PAGE_NAME_CARD_ID_INDEX_TO_CHANGE_LOG_SQL =
			"CREATE INDEX IF NOT EXISTS ChangeLog_PageName_CardId_Index ON ChangeLog (PageName, CardId);";

		public const string ADD_PARENT_PAGE_NAME_CARD_ID_INDEX_TO_CHANGE_LOG_SQL =
			"CREATE INDEX IF NOT EXISTS ChangeLog_Parent_PageName_CardId_Index ON ChangeLog (ParentPageName, ParentCardId);";

		/// <summary>
		/// {0} names the table. The select, insert and delete statements below target
		/// ChangeLogParentHierarchy, and ParentHierarchyId points at another row's Id.
		/// </summary>
		public const string CREATE_SQL_HIERARCHY =
			@"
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
			);";

		/// <summary>
		/// {0} is inserted verbatim, so it must be empty or begin with AND.
		/// </summary>
		public const string SELECT_SQL_CHANGE_LOG_ORDERED =
			"SELECT * FROM ChangeLog WHERE CardId = @CardId AND PageName = @PageName {0} ORDER BY Id";

		public const string SELECT_SQL_CHANGE_LOG_BY_MODIFIED_TIME_ORDERED = "SELECT * FROM ChangeLog WHERE ModifiedTime {0} @ModifiedTime ORDER BY Id";

		/// <summary>
		/// WHERE 1=1 lets {0} be empty or a chain of AND clauses without special-casing the first
		/// one.
		/// </summary>
		public const string SELECT_SQL_CHANGE_LOG_ALL_ORDERED = "SELECT * FROM ChangeLog WHERE 1=1 {0} ORDER BY Id";

		public const string SELECT_SQL_CHANGE_LOG_ALL = "SELECT * FROM ChangeLog WHERE 1=1 {0}";

		public const string SELECT_SQL_CHANGE_LOG_ID = "SELECT Id FROM ChangeLog WHERE 1=1 {0}";

		public const string SELECT_SQL_CHANGE_LOG =
			"SELECT * FROM ChangeLog WHERE id = @Id";

		/// <summary>
		/// Returns -1 instead of NULL when the table is empty.
		/// </summary>
		public const string SELECT_SQL_CHANGE_LOG_MAX_ID =
			"SELECT IFNULL(MAX(Id), -1) FROM ChangeLog";

		public const string INSERT_SQL_CHANGE_LOG =
			@"INSERT INTO ChangeLog (Id, CreationTime, PageName, CardId, Type, Status, ErrorType, ErrorText, HierarchyId, UploadNeeded, NAVKey, ModifiedTime, FirstLine, SecondLine, GroupId, ParentNAVKey, ParentPageName, ParentCardId) VALUES (@Id, @CreationTime, @PageName, @CardId, @Type, @Status, @ErrorType, @ErrorText, @HierarchyId, @UploadNeeded, @NAVKey, @ModifiedTime, @FirstLine, @SecondLine, @GroupId, @ParentNAVKey, @ParentPageName, @ParentCardId)";

		public const string UPDATE_SQL_CHANGE_LOG_STATE_WITH_ERROR =
			@"UPDATE ChangeLog SET Status = @Status, ErrorType = @ErrorType, ErrorText = @ErrorText, ModifiedTime = @ModifiedTime, NAVKey = @NAVKey WHERE Id = @Id";

		public const string UPDATE_SQL_CHANGE_LOG_STATE =
			@"UPDATE ChangeLog SET Status = @Status, ModifiedTime = @ModifiedTime WHERE Id = @Id";

		public const string UPDATE_SQL_CHANGE_LOG_STATE_BY_PAGE_AND_CARD_ID =
			@"UPDATE ChangeLog SET Status = @Status, ModifiedTime = @ModifiedTime WHERE CardId = @CardId AND PageName = @PageName";

		/// <summary>
		/// {0} is the status value and {1} the whole condition. Unlike the other state updates,
		/// this one leaves ModifiedTime untouched.
		/// </summary>
		public const string UPDATE_SQL_CHANGE_LOG_STATE_TO_DISMISSED = @"UPDATE ChangeLog SET Status = {0} WHERE {1}";

		public const string UPDATE_SQL_CHANGE_LOG_KEY =
			"UPDATE ChangeLog SET NAVKey = @NAVKey WHERE Id = @Id";

		public const string UPDATE_SQL_CHANGE_LOG_KEY_AND_PARENT_KEY =
			"UPDATE ChangeLog SET NAVKey = @NAVKey, ParentNAVKey = @ParentNAVKey WHERE Id = @Id";

		public const string UPDATE_SQL_CHANGE_LOG_KEYS =
			"UPDATE ChangeLog SET NAVKey = @NAVKey1 WHERE ({0}) AND NAVKey LIKE @NAVKey2";

		public const string UPDATE_SQL_CHANGE_LOG_KEYS_CARD_ID =
			"UPDATE ChangeLog SET NAVKey = @NAVKey WHERE ({0}) AND CardId = @CardId AND PageName = @PageName";

		public const string UPDATE_SQL_CHANGE_LOG_PARENT_KEYS =
			@"UPDATE ChangeLog SET ParentNAVKey = @ParentNAVKey1 WHERE ({0}) AND ParentNAVKey LIKE @ParentNAVKey2";

		public const string UPDATE_SQL_CHANGE_LOG_PARENT_KEYS_CARD_ID =
			@"UPDATE ChangeLog SET ParentNAVKey = @NAVKey WHERE ({0}) AND ParentCardId = @CardId AND ParentPageName = @PageName";

		public const string UPDATE_SQL_CHANGE_LOG_MODIFIED_TIME =
			"UPDATE ChangeLog SET ModifiedTime = @ModifiedTime WHERE Id = @Id";

		public const string UPDATE_SQL_CHANGE_LOG =
			"UPDATE ChangeLog SET Status = @Status, ErrorType = @ErrorType, ErrorText = @ErrorText, ModifiedTime = @ModifiedTime, NAVKey = @NAVKey, FirstLine = @FirstLine, SecondLine = @SecondLine WHERE Id = @Id";

		public const string DELETE_SQL_CHANGE_LOG_ALL =
			"DELETE FROM ChangeLog";

		public const string DELETE_SQL_CHANGE_LOG_BY_ID =
			"DELETE FROM ChangeLog WHERE Id = @ChangeLogId";

		public const string SELECT_SQL_HIERARCHY =
			@"SELECT * FROM ChangeLogParentHierarchy WHERE Id = @Id";

		public const string SELECT_SQL_HIERARCHY_ORDERED =
			@"SELECT * FROM ChangeLogParentHierarchy ORDER BY Id";

		public const string INSERT_SQL_HIERARCHY =
			@"INSERT INTO ChangeLogParentHierarchy (Id, PageName, ListPageName, CardId, FieldName, RelationNo, ParentHierarchyId, NAVKey) VALUES (@Id, @PageName, @ListPageName, @CardId, @FieldName, @RelationNo, @ParentHierarchyId, @NAVKey)";

		public const string DELETE_SQL_HIERARCHY_ALL =
			"DELETE FROM ChangeLogParentHierarchy";

		public const string DELETE_SQL_HIERARCHY =
			@"DELETE FROM ChangeLogParentHierarchy WHERE Id = @Id";

		public const string INSERT_SQL_MODIFIED_VALUE =
			@"INSERT INTO ChangeLogModifiedValue (ChangeLogId, FieldName, OriginalValue, OriginalVisibleValue, NewValue, NewVisibleValue, FieldCaption, UploadNeeded) VALUES (@ChangeLogId, @FieldName, @OriginalValue, @OriginalVisibleValue, @NewValue, @NewVisibleValue, @FieldCaption, @UploadNeeded)";

		/// <summary>
		/// Rows are matched by ChangeLogId and FieldName together. OriginalValue and UploadNeeded
		/// are left unchanged.
		/// </summary>
		public const string UPDATE_SQL_MODIFIED_VALUE =
			@"UPDATE ChangeLogModifiedValue SET NewValue = @NewValue, NewVisibleValue = @NewVisibleValue, FieldCaption = @FieldCaption WHERE ChangeLogId = @ChangeLogId AND FieldName = @FieldName";

		public const string SELECT_SQL_MODIFIED_VALUE =
			"SELECT * FROM ChangeLogModifiedValue WHERE ChangeLogId = @ChangeLogId";

		public const string SELECT_SQL_MODIFIED_VALUE_ORDERED =
					@"SELECT * FROM ChangeLogModifiedValue";

		public const string DELETE_SQL_MODIFIED_VALUE_ALL =
			"DELETE FROM ChangeLogModifiedValue";

		public const string DELETE_SQL_MODIFIED_VALUE =
			"DELETE FROM ChangeLogModifiedValue WHERE ChangeLogId = @ChangeLogId";

		/// <summary>
		/// {0} names the table. Each Name holds one Id, which defaults to 0. The LAST_ID statements
		/// above read and write it.
		/// </summary>
		public const string CREATE_SQL_LAST_ID =
			@"CREATE TABLE IF NOT EXISTS {0}
			(
				Name TEXT PRIMARY KEY,
				Id INTEGER DEFAULT 0
			);";

		private static SQLScriptGenerator __Instance;

		/// <summary>
		/// Created on first access and reused after that.
		/// </summary>
		public static SQLScriptGenerator Instance
		{
			get
			{
				if (__Instance == null)
				{
					__Instance = new SQLScriptGenerator();
				}
				return __Instance;
			}
		}

		public string GenerateCardCreateTableScript(Page page)
		{
			return GenerateCardCreateTableScript(page, null);
		}

		/// <summary>
		/// The name, when given, replaces page.Name as the table name. CardId's fragment ends in
		/// ",\n" and NAVKey's has no comma. Every later fragment (the field columns from the
		/// overrides below, the parent columns, MarkedForDelete) starts with a comma, so the list
		/// stays valid whatever number of fields are columns. Fields that IsColumnField rejects get
		/// no column.
		/// </summary>
		public string GenerateCardCreateTableScript(Page page, string name)
		{
			string tableName = AddBracketNotation(name != null ? name : page.Name);
			var cardTable = new StringBuilder();
			cardTable.AppendFormat("CREATE TABLE IF NOT EXISTS {0}\n", tableName);
			cardTable.Append("(\n");
			cardTable.AppendFormat("{0},\n", MakeCardIdColumn());
			cardTable.AppendFormat("{0}\n", MakeKeyColumn());

			foreach (var field in page.Fields)
			{
				if (IsColumnField(field))
				{
					cardTable.Append(MakeFieldColumn(field));
				}
			}

			cardTable.Append(MakeParentRelationColumns());

			cardTable.Append(MakeDeletedColumn());

			cardTable.Append(");\n");

			return cardTable.ToString();
		}

		public string GenerateCardTableIndexScript(Page page)
		{
			return GenerateCardTableIndexScript(page, null);
		}

		/// <summary>
		/// The index is named "KeyIndex_" plus the table name. It lists the key fields in
		/// Page.Fields order, separated by ", " through the firstAppend flag. With no key fields
		/// the column list is empty.
		/// </summary>
		public string GenerateCardTableIndexScript(Page page, string name)
		{
			string tableName = name != null ? name : page.Name;
			StringBuilder index = new StringBuilder();

			index.AppendFormat(" CREATE INDEX IF NOT EXISTS {0} ON {1} ", AddBracketNotation("KeyIndex_" + tableName), AddBracketNotation(tableName));
			index.Append("(");

			bool firstAppend = true;
			foreach (Field field in page.Fields)
			{
				if (field.IsKeyField)
				{
					if (!firstAppend)
					{
						index.Append(", ");
					}
					else
					{
						firstAppend = false;
					}
					index.Append(AddBracketNotation(field.Name));
				}
			}
			index.Append(");\n");

			return index.ToString();
		}

		private static string MakeCardIdColumn()
		{
			return string.Format("[{0}] INTEGER PRIMARY KEY", "CardId");
		}

		/// <summary>
		/// The table name comes from the GetTableName overload that takes the page, the instance id
		/// and the postfix.
		/// </summary>
		public string GenerateRemovingAutoIncrementFromCardIdScript(Page page, string aldeLinInstanceId, string dbTypePostFix)
		{
			return string.Format("ALTER TABLE {0} MODIFY COLUMN {1} INTEGER PRIMARY KEY;", GetTableName(page, aldeLinInstanceId, dbTypePostFix), "CardId");
		}

		private static string MakeKeyColumn()
		{
			return string.Format("[{0}] TEXT", "NAVKey");
		}

		private static string MakeParentRelationColumns()
		{
			return string.Format(",\n[{0}] TEXT,\n[{1}] INT,\n[{2}] TEXT,\n[{3}] INT",
				"ParentPageName",
				"ParentCardId",
				"ParentFieldName",
				"ParentRelationNo");
		}

		private static string MakeDeletedColumn()
		{
			return string.Format(",\n[{0}] BOOLEAN DEFAULT 0 NOT NULL\n",
				"MarkedForDelete");
		}

		/// <summary>
		/// Columns match the create script except MarkedForDelete, which takes its default of 0.
		/// Each column gets one "?". Example: a page with two column fields A and B gives eight
		/// columns, CardId, NAVKey, A, B and the four parent columns, followed by VALUES with eight
		/// "?".
		/// </summary>
		public static string GenerateCardInsertSql(Page page)
		{
			StringBuilder sql = new StringBuilder();
			StringBuilder sqlValues = new StringBuilder();

			sql = sql.AppendFormat("INSERT INTO {0} (", AddBracketNotation(page.Name));

			CollectInsertSqlValue(sql, sqlValues, "CardId", true);
			CollectInsertSqlValue(sql, sqlValues, "NAVKey");

			foreach (var field in page.Fields)
			{
				if (IsColumnField(field))
				{
					CollectInsertSqlValue(sql, sqlValues, field.Name);
				}
			}

			CollectInsertSqlValue(sql, sqlValues, "ParentPageName");
			CollectInsertSqlValue(sql, sqlValues, "ParentCardId");
			CollectInsertSqlValue(sql, sqlValues, "ParentFieldName");
			CollectInsertSqlValue(sql, sqlValues, "ParentRelationNo");

			sql.AppendFormat(") VALUES({0})", sqlValues);

			return sql.ToString();
		}

		private static void CollectInsertSqlValue(StringBuilder sql, StringBuilder sqlValues, string column)
		{
			CollectInsertSqlValue(sql, sqlValues, column, false);
		}

		/// <summary>
		/// Only the first call of a statement passes true, which writes the column and "?" without
		/// a leading comma. Here that is CardId, so CardId must stay the first call.
		/// </summary>
		private static void CollectInsertSqlValue(StringBuilder sql, StringBuilder sqlValues, string column, bool first)
		{
			if (first)
			{
				sql.AppendFormat("{0}", AddBracketNotation(column));
				sqlValues.Append("?");
			}
			else
			{
				sql.AppendFormat(", {0}", AddBracketNotation(column));
				sqlValues.Append(", ?");
			}
		}

		/// <summary>
		/// The first positional parameter binds NAVKey and the next ones bind the column fields in
		/// order. Those are followed by whatever MakeKeysWhere needs for dataItem. notDeletedOnly
		/// adds MakeDeletedCondition(false) after that.
		/// </summary>
		public string GenerateCardUpdateSql(Page page, DataItem dataItem, bool notDeletedOnly)
		{
			StringBuilder sql = GenerateCardUpdateWithoutConditionSql(page);

			sql.Append(MakeKeysWhere(page, dataItem));

			if (notDeletedOnly)
			{
				sql.Append(MakeDeletedCondition(false));
			}

			return sql.ToString();
		}

		/// <summary>
		/// Same SET list as the update above, but it is followed by MakeCardIdWhere instead of a
		/// key match.
		/// </summary>
		public string GenerateCardUpdateByCardIdSql(Page page)
		{
			StringBuilder sql = GenerateCardUpdateWithoutConditionSql(page);

			sql.Append(MakeCardIdWhere());

			return sql.ToString();
		}

		private static StringBuilder GenerateCardUpdateWithoutConditionSql(Page page)
		{
			StringBuilder sql = new StringBuilder();
			sql.AppendFormat("UPDATE {0} SET {1} = ?", AddBracketNotation(page.Name), 
				AddBracketNotation("NAVKey"));

			foreach (var field in page.Fields)
			{
				if (IsColumnField(field))
				{
					sql.AppendFormat(", {0} = ?", AddBracketNotation(field.Name));
				}
			}
			return sql;
		}

		/// <summary>
		/// NAVKey appears twice. The first ? is the new key and the second is a LIKE pattern
		/// matched against the current key.
		/// </summary>
		public static string GenerateUpdateSqlForKey(Page page)
		{
			return string.Format("UPDATE {0} SET {1} = ? WHERE {1} LIKE ?",
				AddBracketNotation(page.Name), "NAVKey");
		}

		public static string GenerateUpdateSqlForKeyByPageAndCardId(Page page)
		{
			return string.Format("UPDATE {0} SET {1} = ? WHERE {2} = ?",
				AddBracketNotation(page.Name), "NAVKey", "CardId");
		}

		/// <summary>
		/// Replaces NULL with an empty string in one column across the whole table.
		/// </summary>
		public string GenerateUpdateSqlForNullValues(Page page, Field field)
		{
			return string.Format("UPDATE {0} SET {1} = '' WHERE {1} IS NULL", AddBracketNotation(page.Name), AddBracketNotation(field.Name));
		}

		/// <summary>
		/// Each column fragment begins with ", " because GenerateCardCreateTableScript places it
		/// after the NAVKey column, which has no trailing comma.
		/// </summary>
		protected override string MakeOptionColumn(Field field)
		{
			return ", " + AddBracketNotation(field.Name) + " TEXT";
		}

		protected override string MakeBooleanColumn(Field field)
		{
			return ", " + AddBracketNotation(field.Name) + " BOOLEAN";
		}

		protected override string MakeDecimalColumn(Field field)
		{
			return ", " + AddBracketNotation(field.Name) + " DECIMAL";
		}

		protected override string MakeTextColumn(Field field)
		{
			return ", " + AddBracketNotation(field.Name) + " TEXT";
		}

		/// <summary>
		/// Time fields use the same column definition as date fields.
		/// </summary>
		protected override string MakeTimeColumn(Field field)
		{
			return MakeDateColumn(field);
		}

		public static string GetBindableColumnId(string colName)
		{
			return "@" + colName;
		}

		/// <summary>
		/// Nothing goes before the select list. The limit goes at the end through MakeLimitPostfix.
		/// </summary>
		protected override string MakeLimitPrefix(int limit)
		{
			return string.Empty;
		}

		protected override string MakeLimitPostfix(int limit)
		{
			return MakeLimit(limit);
		}

		/// <summary>
		/// 0 means no limit and gives an empty string. For example, 50 gives "LIMIT 50".
		/// </summary>
		private static string MakeLimit(int limit)
		{
			if (limit == 0)
			{
				return string.Empty;
			}
			else
			{
				return string.Format("LIMIT {0}", limit);
			}
		}

		/// <summary>
		/// The clause begins with AND and keeps only rows whose NAVKey is not NULL and has a length
		/// above zero.
		/// </summary>
		protected override string MakeKeyNotSetCondition()
		{
			return string.Format("AND ([{0}] IS NOT NULL AND LENGTH([{0}]) > 0)", "NAVKey");
		}

		/// <summary>
		/// Every column maps to "?" whatever its name, so values bind by position.
		/// </summary>
		public override string GetColumnId(string name)
		{
			return "?";
		}

		/// <summary>
		/// The index dictionary is ignored. This gives the same "?" as the single-argument form.
		/// </summary>
		public override string GetColumnId(string name, Dictionary<string, int> lastColIdIndices)
		{
			return GetColumnId(name);
		}

		/// <summary>
		/// Only Contains comparisons become case-insensitive. Every other search type keeps the
		/// default collation.
		/// </summary>
		protected override void AppendEqualOperatorNoCaseString(StringBuilder sql, FilterSearchType filterSearchType)
		{
			if (filterSearchType == FilterSearchType.Contains)
			{
				sql.Append(" COLLATE NOCASE");
			}
		}

		/// <summary>
		/// Returns the page name unchanged. The instance id and postfix do not affect the table
		/// name.
		/// </summary>
		protected override string GetTableName(string pageName, string aldeLinInstanceId, string dbTypePostFix)
		{
			return pageName;
		}
	}
}
