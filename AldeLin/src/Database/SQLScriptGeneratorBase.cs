/*
 * Builds the SQL text for page tables: column definitions, key clauses, WHERE clauses built from
 * filter criteria, and complete SELECT, UPDATE and DELETE statements. Most values are not written
 * into the text; they appear as placeholders from GetColumnId. A derived class supplies that
 * placeholder form for its database, along with table naming, typed column definitions, row limits
 * and case-insensitive comparison. Filter criteria flow through MakeFilterWhere, which picks a
 * branch for each field type and hands operator expressions to AppendExpression. Names pass
 * through AddBracketNotation, and CollectColumns fixes the select column order as card id, key,
 * then the column fields.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AldeLin.Card;
using AldeLin.Card.FieldValues;
using AldeLin.Model;
using AldeLin.Model.Configuration;

namespace AldeLin.Database
{
    /// <summary>
    /// Derived classes supply the dialect-specific pieces: placeholders, column types, limits,
    /// table names and no-case comparison. Everything else here is shared string assembly over Page
    /// and Field metadata.
    /// </summary>
    public abstract class SQLScriptGeneratorBase
    {
        #region Table names

        /// <summary>
        /// Fixed table and column names used in generated SQL. Page data tables are instead named
        /// per page through GetTableName.
        /// </summary>
        public const string TABLE_PAGE = "Page";
        public const string TABLE_FIELD = "Field";
        public const string TABLE_RELATION = "Relation";
        public const string TABLE_OPERATION = "Operation";
        public const string TABLE_FILTER = "Filter";
        public const string TABLE_CONDITION = "Condition";
        /// <summary>
        /// Columns a page table carries besides its field columns. CardId identifies a row, and
        /// CollectColumns selects NAVKey right after it. The four Parent columns link a row to a
        /// parent card in MakeParentRelationWhere, and MarkedForDelete holds 1 for flagged rows and
        /// 0 for live ones.
        /// </summary>
        public const string COLUMN_NAME_KEY = "NAVKey";
        public const string COLUMN_NAME_CARD_ID = "CardId";
        public const string COLUMN_NAME_PARENT_PAGE_NAME = "ParentPageName";
        public const string COLUMN_NAME_PARENT_CARD_ID = "ParentCardId"; 
        public const string COLUMN_NAME_PARENT_FIELD_NAME = "ParentFieldName";
        public const string COLUMN_NAME_PARENT_RELATION_NO = "ParentRelationNo";
        public const string COLUMN_NAME_DELETED = "MarkedForDelete";
        public const string TABLE_USER_INFO = "UserInfo";
        public const string TABLE_USER_KEY_SELECTION = "UserKeySelection";
        public const string TABLE_SETTING = "Setting";
        public const string TABLE_FLOW_FILTER = "FlowFilter";
        public const string TABLE_NOSERIES = "NoSeries";
        public const string TABLE_GPS_TRACKING = "GPSTracking";
        public const string TABLE_EXCHANGE_RATE = "ExchangeRate";

        public const string TABLE_NAME_CHANGELOG = "ChangeLog";
        public const string TABLE_NAME_CHANGELOG_MODIFIED_VALUE = "ChangeLogModifiedValue";
        public const string TABLE_NAME_CHANGELOG_HIERARCHY = "ChangeLogParentHierarchy";
        public const string COLUMN_NAME_MODIFIED_TIME = "ModifiedTime";

        public const string COLUMN_NAME_ID = "Id";
        public const string COLUMN_NAME_PAGE_NAME = "PageName";
        public const string COLUMN_NAME_LIST_PAGE_NAME = "ListPageName";
        public const string COLUMN_NAME_FIELD_NAME = "FieldName";
        public const string COLUMN_NAME_FIELD_CAPTION = "FieldCaption";
        public const string COLUMN_NAME_RELATION_NO = "RelationNo";
        public const string COLUMN_NAME_PARENT_HIERARCHY_ID = "ParentHierarchyId";
        /// <summary>
        /// Same text as COLUMN_NAME_ID, so both name the column Id.
        /// </summary>
        public const string COLUMN_NAME_HIERARCHY_ITEM_ID = "Id";
        public const string COLUMN_NAME_UPLOAD_NEEDED = "UploadNeeded";
        public const string COLUMN_NAME_FIRST_LINE = "FirstLine";
        public const string COLUMN_NAME_SECOND_LINE = "SecondLine";
        public const string COLUMN_NAME_TYPE = "Type";
        public const string COLUMN_NAME_STATUS = "Status";
        public const string COLUMN_NAME_ERROR_TEXT = "ErrorText";
        public const string COLUMN_NAME_ERROR_TYPE = "ErrorType";
        public const string COLUMN_NAME_HIERARCHY_ID = "HierarchyId";

        public const string COLUMN_NAME_CREATION_TIME = "CreationTime";
        public const string COLUMN_NAME_GROUP_ID = "GroupId";
        public const string COLUMN_NAME_PARENT_KEY = "ParentNAVKey";
        public const string COLUMN_NAME_PARENT_CHANGE_LOG_ID = "ParentChangeLogId";
        public const string COLUMN_NAME_CHANGE_LOG_ID = "ChangeLogId";
        public const string COLUMN_NAME_ORIGINAL_VALUE = "OriginalValue";
        public const string COLUMN_NAME_ORIGINAL_VISIBLE_VALUE = "OriginalVisibleValue";
        public const string COLUMN_NAME_NEW_VALUE = "NewValue";
        public const string COLUMN_NAME_NEW_VISIBLE_VALUE = "NewVisibleValue";
        public const string COLUMN_NAME_INSERTION_ORDER = "InsertOrder";
        public const string TABLE_NAME_LAST_CARD_ID = "LastCardId";
        public const string TABLE_NAME_LAST_CHANGELOG_AND_HIERARCHY_ID = "LastChangeLogAndHierarchyId";

        #endregion Table names

        #region Basic Script Generation
        /// <summary>
        /// Returns a string thats name is based on a parameter (name of field, cardId, parentID etc). 
        /// For the DBs to be able identify every variable, that wee need different indices depending on the database type. (Android and SQlite supports the form ?index, IOS supports name)
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public abstract string GetColumnId(string name);

        /// <summary>
        /// Variant used while building filter clauses. The same dictionary instance is passed to
        /// every call for one statement, so an implementation can keep per-name state for repeated
        /// placeholders of one column within that statement.
        /// </summary>
        public abstract string GetColumnId(string name, Dictionary<string, int> lastColIdIndices);

        /// <summary>
        /// Typed column definition fragments, chosen by MakeFieldColumn from the field's type
        /// flags.
        /// </summary>
        protected abstract string MakeOptionColumn(Field field);
        protected abstract string MakeBooleanColumn(Field field);
        protected abstract string MakeTextColumn(Field field);
        protected abstract string MakeDecimalColumn(Field field);
        protected abstract string MakeTimeColumn(Field field);
        /// <summary>
        /// The row limit is split into a fragment placed right after SELECT and one placed at the
        /// very end of the statement. An implementation can write its limit syntax in either
        /// position and return empty for the other.
        /// </summary>
        protected abstract string MakeLimitPrefix(int limit);

        protected abstract string MakeLimitPostfix(int limit);
        /// <summary>
        /// Inserted only when onlineOnly is true in the select builders, right after the deleted
        /// condition.
        /// </summary>
        protected abstract string MakeKeyNotSetCondition();

        /// <summary>
        /// Returns the unbracketed table name for a page; the Page overload below wraps it in
        /// brackets. The short public overloads pass null for both aldeLinInstanceId and
        /// dbTypePostFix.
        /// </summary>
        protected abstract string GetTableName(string pageName, string aldeLinInstanceId, string dbTypePostFix);
        #endregion Basic Script Generation

        #region Temporary cardId column
        /// <summary>
        /// Holding column for CardId values, used by the two scripts below, which copy CardId into
        /// it and back again. The column must exist in the table when either script runs.
        /// </summary>
        protected static string GetTempCardIdColumnName()
        {
            return "CardId2";
        }

        /// <summary>
        /// Generates a script that copies the cardID value to the temporary cardID column
        /// </summary>
        /// <param name="page"></param>
        /// <returns></returns>
        public string GenerateRemoveAutoIncMoveCardIdToTempScript(Page page, string aldeLinInstanceId, string dbTypePostFix)
        {
            // The UPDATE has no WHERE clause, so CardId is copied for every row.
            return string.Format(
                "UPDATE {0} SET {1} = {2};",
                GetTableName(page, aldeLinInstanceId, dbTypePostFix), GetTempCardIdColumnName(), COLUMN_NAME_CARD_ID);
        }

        /// <summary>
        /// Generates a script that copies the cardID back from the temporary column, where it was placed by the script earlier
        /// </summary>
        /// <param name="page"></param>
        /// <returns></returns>
        public string GenerateRemoveAutoIncMoveTempToCardIdScript(Page page, string aldeLinInstanceId, string dbTypePostFix)
        {
            // Counterpart of the script above, also unconditional. Running it before the copy
            // script would overwrite CardId with whatever CardId2 held.
            return string.Format(
                "UPDATE {0} SET {1} = {2}",
                GetTableName(page, aldeLinInstanceId, dbTypePostFix), COLUMN_NAME_CARD_ID, GetTempCardIdColumnName());
        }
        #endregion Temporary cardId column

        #region Field columns
        /// <summary>
        /// Yields an empty string for fields that get no column, so callers can concatenate the
        /// results for every field of a page.
        /// </summary>
        protected string GenerateFieldColumnScript(Field fieldObject)
        {
            string sql = string.Empty;
            if (IsColumnField(fieldObject))
                sql += MakeFieldColumn(fieldObject);
            return sql;
        }

        /// <summary>
        /// Decides which fields get a column in the page table. The flags checked here match the
        /// branches of MakeFieldColumn, so every field that passes gets a definition there. Fields
        /// without any of these flags are skipped by CollectColumns and GenerateFieldColumnScript.
        /// </summary>
        public static bool IsColumnField(Field field)
        {
            if (field.IsOption || field.IsBoolean || field.IsDate || field.IsInteger || field.IsDecimal
                || field.HasSearchType || field.IsDateTime || field.IsTime)
                return true;
            return false;
        }

        /// <summary>
        /// Builds the table-level key clause from the key fields in page order, with a leading
        /// comma so it follows the column list. Example: key fields No and Line give ", PRIMARY KEY
        /// ([No], [Line])". With no key fields, the parentheses stay empty.
        /// </summary>
        protected static string GeneratePrimaryKeyScript(List<Field> fields)
        {
            string sql = string.Empty;
            sql += ", PRIMARY KEY (";
            bool first = true;

            foreach (Field field in fields)
            {
                if (field.IsKeyField)
                {
                    // The first key field gets no separator; every later one is preceded by a
                    // comma.
                    if (!first)
                        sql += ", ";
                    else
                        first = false;

                    sql += AddBracketNotation(field.Name);
                }
            }
            sql += ")";

            return sql;
        }

        /// <summary>
        /// Same key-field listing as GeneratePrimaryKeyScript, emitted as a UNIQUE constraint
        /// instead.
        /// </summary>
        protected static string GenerateUniqueKeyScript(List<Field> fields)
        {
            string sql = string.Empty;
            sql += ", UNIQUE (";
            bool first = true;

            foreach (Field field in fields)
            {
                if (field.IsKeyField)
                {
                    if (!first)
                        sql += ", ";
                    else
                        first = false;

                    sql += AddBracketNotation(field.Name);
                }
            }
            sql += ")";

            return sql;
        }
        #endregion

        #region WHERE parts
        /// <summary>
        /// WHERE fragments that begin with a space and compare against a CardId placeholder.
        /// Callers append them directly after the table name or the SET list.
        /// </summary>
        protected string MakeCardIdWhere()
        {
            return string.Format(" WHERE {0} = {1}", AddBracketNotation(COLUMN_NAME_CARD_ID), GetColumnId(COLUMN_NAME_CARD_ID));
        }

        protected string MakeCardIdNotEqualWhere()
        {
            return string.Format(" WHERE {0} <> {1}", AddBracketNotation(COLUMN_NAME_CARD_ID), GetColumnId(COLUMN_NAME_CARD_ID));
        }

        /// <summary>
        /// Used by the min-card-id select: it keeps rows at or above the bound card id.
        /// </summary>
        protected string MakeMinCardIdWhere()
        {
            return string.Format(" WHERE {0} >= {1}", AddBracketNotation(COLUMN_NAME_CARD_ID), GetColumnId(COLUMN_NAME_CARD_ID));
        }

        /// <summary>
        /// Matches a row by all its key fields, with one placeholder per key field name. Only the
        /// first Min(values, fields) fields are examined: with four page fields and a data item
        /// holding three values, a key field at index 3 is not compared. The leading 1=1 lets every
        /// condition start with AND. With no key fields in range, the clause matches every row.
        /// </summary>
        public string MakeKeysWhere(Page page, DataItem dataItem)
        {
            var sql = new StringBuilder();
            sql.Append(" WHERE 1=1");
            for (int i = 0; i < System.Math.Min(dataItem.Values.Length, page.Fields.Count); i++)
            {
                Field field = page.Fields[i];
                if (field.IsKeyField)
                {
                    sql.AppendFormat(" AND {0} = {1}", AddBracketNotation(field.Name), GetColumnId(field.Name));
                }
            }
            return sql.ToString();
        }
        #endregion

        #region Make Column Parts
        /// <summary>
        /// The checks run in a fixed order, so a field with several flags gets the first matching
        /// type. Date and date-time share DATETIME, and HasSearchType is the last fallback, mapping
        /// to text. Returns null only for fields that IsColumnField rejects.
        /// </summary>
        protected string MakeFieldColumn(Field field)
        {
            if (field.IsOption)
                return MakeOptionColumn(field);
            if (field.IsBoolean)
                return MakeBooleanColumn(field);
            if (field.IsDate || field.IsDateTime)
                return MakeDateColumn(field);
            if (field.IsTime)
                return MakeTimeColumn(field);
            if (field.IsInteger)
                return MakeIntegerColumn(field);
            if (field.IsDecimal)
                return MakeDecimalColumn(field);
            if (field.HasSearchType)
                return MakeTextColumn(field);
            return null;
        }
        /// <summary>
        /// Bracketed table name for a page. AddBracketNotation leaves it unchanged if the
        /// implementation already returned it in brackets.
        /// </summary>
        protected string GetTableName(Page page, string aldeLinInstanceId, string dbTypePostFix)
        {
            return AddBracketNotation(GetTableName(page.Name, aldeLinInstanceId, dbTypePostFix));
        }

        /// <summary>
        /// Shared by date and date-time fields; time fields use MakeTimeColumn instead.
        /// </summary>
        protected string MakeDateColumn(Field field)
        {
            return ", " + AddBracketNotation(field.Name) + " DATETIME";
        }
        private string MakeIntegerColumn(Field field)
        {
            return ", " + AddBracketNotation(field.Name) + " INT";
        }
        #endregion Make Column Parts

        /// <summary>
        /// Starts a fresh placeholder dictionary for a statement that holds only this one filter
        /// clause.
        /// </summary>
        protected string MakeFilterWhere(Page page, IList<FilterCriteria> predefinedFilters, IList<FilterCriteria> configuredFilters)
        {
            var lastColIdIndices = new Dictionary<string, int>();
            return MakeFilterWhere(page, predefinedFilters, configuredFilters, lastColIdIndices);
        }

        /// <summary>
        /// Builds a condition that always starts with 1=1, so each filter appends an AND part and
        /// the result can go straight after WHERE or inside parentheses. Predefined filters are
        /// written before configured ones, so their placeholders come first in the text. All of
        /// them share lastColIdIndices.
        /// </summary>
        protected string MakeFilterWhere(Page page, IList<FilterCriteria> predefinedFilters, IList<FilterCriteria> configuredFilters, Dictionary<string, int> lastColIdIndices)
        {
            if (predefinedFilters == null && configuredFilters == null)
                return "1=1";

            var sql = new StringBuilder("1=1");
            var allFilters = new List<KeyValuePair<FilterCriteria, bool>>();
            if (predefinedFilters != null)
                allFilters.AddRange(predefinedFilters.Select(f => new KeyValuePair<FilterCriteria, bool>(f, true)));
            if (configuredFilters != null)
                allFilters.AddRange(configuredFilters.Select(f => new KeyValuePair<FilterCriteria, bool>(f, false)));

            foreach (var filterKv in allFilters)
            {
                FilterCriteria filter = filterKv.Key;
                Field field = filter.Field;

                // A null filter value bypasses the type handling. An Equal filter asks for IS
                // NULL, and any other search type is read as asking for a value, giving IS NOT
                // NULL. No placeholder is written in this case.
                if (filter.FieldValue.IsNull)
                {
                    if (filter.SearchType != FilterSearchType.Equal)
                        sql.AppendFormat(" AND {0} IS NOT NULL", AddBracketNotation(field.Name));
                    else 
                        sql.AppendFormat(" AND {0} IS NULL", AddBracketNotation(field.Name));
                }
                else if (field.IsOption)
                {
                    // Option values always compare with =. A plain NotEqual filter also admits
                    // NULL, because <> alone is never true for a NULL column in SQL, so unset
                    // options would drop out.
                    if (!AppendExpression(filter, "=", sql, lastColIdIndices))
                    {
                        if (filter.SearchType == FilterSearchType.NotEqual)
                            sql.AppendFormat(" AND ({0} <> {1} OR {0} IS NULL)", AddBracketNotation(field.Name), GetColumnId(field.Name, lastColIdIndices));
                        else
                            sql.AppendFormat(" AND {0} = {1}", AddBracketNotation(field.Name), GetColumnId(field.Name, lastColIdIndices));
                    }
                }
                else if (field.IsDate || field.IsDateTime || field.IsTime)
                {
                    // Date and time filters use the search type's operator. Inside an operator
                    // expression, however, an = stays a plain =.
                    if (!AppendExpression(filter, "=", sql, lastColIdIndices))
                    {
                        string filterRelationOp = GetFilterRelationOperator(filter.SearchType);
                        if (filter.SearchType == FilterSearchType.NotEqual)
                            sql.AppendFormat(" AND ({0} {1} {2} OR {0} IS NULL)", AddBracketNotation(field.Name), filterRelationOp, GetColumnId(field.Name, lastColIdIndices));
                        else
                            sql.AppendFormat(" AND {0} {1} {2}", AddBracketNotation(field.Name), filterRelationOp, GetColumnId(field.Name, lastColIdIndices));
                        // Adds the escape clause only for BeginMatch or AnyMatch, the two search
                        // types that use LIKE.
                        AppendLikeOperatorEscapeString(sql, filter.SearchType);
                    }
                }
                else if (field.IsText || field.IsCode)
                {
                    // For text and code fields, the relation operator is also what an = inside an
                    // expression becomes. An expression under BeginMatch therefore compares its
                    // parts with LIKE.
                    string filterRelationOp = GetFilterRelationOperator(filter.SearchType);
                    if (!AppendExpression(filter, filterRelationOp, sql, lastColIdIndices))
                    {
                        if (filter.SearchType == FilterSearchType.NotEqual)
                            sql.AppendFormat(" AND ({0} {1} {2} OR {0} IS NULL)", AddBracketNotation(field.Name), filterRelationOp, GetColumnId(field.Name, lastColIdIndices));
                        else
                            sql.AppendFormat(" AND {0} {1} {2}", AddBracketNotation(field.Name), filterRelationOp, GetColumnId(field.Name, lastColIdIndices));
                        AppendLikeOperatorEscapeString(sql, filter.SearchType);
                        // Lets the implementation add a case-insensitive modifier for the search
                        // type; in this method, only text and code fields get it.
                        AppendEqualOperatorNoCaseString(sql, filter.SearchType);
                    }
                }
                else if (field.IsInteger || field.IsDecimal)
                {
                    // Numbers follow the same pattern as dates; for them too, BeginMatch or
                    // AnyMatch yield LIKE with an escape clause.
                    if (!AppendExpression(filter, "=", sql, lastColIdIndices))
                    {
                        string filterRelationOp = GetFilterRelationOperator(filter.SearchType);
                        if (filter.SearchType == FilterSearchType.NotEqual)
                            sql.AppendFormat(" AND ({0} {1} {2} OR {0} IS NULL)", AddBracketNotation(field.Name), filterRelationOp, GetColumnId(field.Name, lastColIdIndices));
                        else
                            sql.AppendFormat(" AND {0} {1} {2}", AddBracketNotation(field.Name), filterRelationOp, GetColumnId(field.Name, lastColIdIndices));
                        AppendLikeOperatorEscapeString(sql, filter.SearchType);
                    }
                }
                else if (field.IsBoolean)
                {
                    // Boolean filters ignore operator expressions and compare directly. A field
                    // matching none of these type branches adds nothing to the clause.
                    if (filter.SearchType == FilterSearchType.NotEqual)
                        sql.AppendFormat(" AND {0} <> {1}", AddBracketNotation(field.Name), GetColumnId(field.Name, lastColIdIndices));
                    else
                        sql.AppendFormat(" AND {0} = {1}", AddBracketNotation(field.Name), GetColumnId(field.Name, lastColIdIndices));
                }
            }
            return sql.ToString();
        }

        /// <summary>
        /// Append sql code made from filter expression
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="sql"></param>
        /// <param name="compOp">Comparation operator that will be used when operator "=" is placed in expression</param>
        /// <returns></returns>
        protected bool AppendExpression(FilterCriteria filter, string compOp, StringBuilder sql, Dictionary<string, int> lastColIdIndices)
        {
            // Returns false without writing anything when the value has no operators, so the
            // caller falls back to its simple comparison. Otherwise the whole expression goes
            // inside one AND ( ... ) group and true is returned.
            if (!filter.FieldValue.ContainsOperator)
                return false;

            // Two flags carry state from one part to the next. The first records whether the last
            // operator was =, so the following value gets LIKE escaping and no-case handling. The
            // second records whether it was <>, so the following operand closes a NULL-admitting
            // group.
            bool lastPartWasEqualOp = false;
            bool nullsAllowed = false;
            string fieldName = AddBracketNotation(filter.Field.Name);
            sql.Append(" AND ( " );
            // Example: the sequence Field, NotEqual, Value for field F writes " AND (  ( [F] <> p
            // OR [F] IS NULL) )", where p is GetColumnId's placeholder. The field part opens the
            // group because <> follows it, <> sets nullsAllowed, and the value part closes the
            // group.
            foreach(var expPart in filter.FieldValue.ExpressionProcessed)
            {
                switch(expPart.Type)
                {
                    case ExpressionPartType.Value:
                        // Each value becomes a placeholder for the field's column, never the
                        // literal value. If a <> follows, a parenthesis opens here, so the NULL
                        // branch written after the other operand falls inside it.
                        if (IsNextExpPartNotEqualOperator(filter.FieldValue.ExpressionProcessed, expPart))
                            sql.Append(" (");
                        sql.AppendFormat(" {0}", GetColumnId(filter.Field.Name, lastColIdIndices));
                        if (lastPartWasEqualOp)
                        {
                            AppendLikeOperatorEscapeString(sql, filter.SearchType);
                            // Case-insensitive equality is requested only for code and option
                            // fields, judged by Field.Type rather than the IsText or IsCode flags.
                            if (filter.Field.Type == FieldType.Code || filter.Field.Type == FieldType.Option)
                                AppendEqualOperatorNoCaseString(sql, filter.SearchType);
                        }
                        // The NULL branch goes after the value so that "F <> ?" reads as "(F <> ?
                        // OR F IS NULL)", and the flag is cleared so it is added only once.
                        if (nullsAllowed)
                        {
                            sql.AppendFormat(" OR {0} IS NULL)", fieldName);
                            nullsAllowed = false;
                        }
                        break;

                    case ExpressionPartType.Operator:
                        if (expPart.OperatorType == OperatorType.Or)
                            sql.Append(" OR");
                        else if (expPart.OperatorType == OperatorType.And)
                            sql.Append(" AND");
                        else if (expPart.OperatorType == OperatorType.Equal)
                            sql.AppendFormat(" {0}", compOp);
                        else
                        {
                            // The remaining operators map one to one onto SQL comparisons. Any
                            // other operator type throws, so no statement is returned.
                            string sqlOp = null;
                            if (expPart.OperatorType == OperatorType.NotEqual)
                                sqlOp = "<>";
                            else if (expPart.OperatorType == OperatorType.LessThen)
                                sqlOp = "<";
                            else if (expPart.OperatorType == OperatorType.LessThenOrEqual)
                                sqlOp = "<=";
                            else if (expPart.OperatorType == OperatorType.GreaterThen)
                                sqlOp = ">";
                            else if (expPart.OperatorType == OperatorType.GreaterThenOrEqual)
                                sqlOp = ">=";
                            else
                                throw new System.Exception("Operator type not handled: " + expPart.OperatorType);
                            sql.AppendFormat(" {0}", sqlOp);
                        }
                        // Both flags are reset after every operator, so an And or Or between parts
                        // clears them.
                        lastPartWasEqualOp = expPart.OperatorType == OperatorType.Equal;
                        nullsAllowed = expPart.OperatorType == OperatorType.NotEqual;
                        break;

                    // A field part writes the bracketed column itself, so an expression can
                    // compare against the column. It mirrors the value part's parenthesis and NULL
                    // handling.
                    case ExpressionPartType.Field:
                        if (IsNextExpPartNotEqualOperator(filter.FieldValue.ExpressionProcessed, expPart))
                            sql.Append(" (");
                        sql.AppendFormat(" {0}", fieldName);
                        if (nullsAllowed)
                        {
                            sql.AppendFormat(" OR {0} IS NULL)", fieldName);
                            nullsAllowed = false;
                        }
                        break;
                }
            }
            sql.Append(" )");

            return true;
        }

        /// <summary>
        /// Finds expPart's position and inspects the part after it. At the end of the list,
        /// FirstOrDefault gives null and the answer is false.
        /// </summary>
        private static bool IsNextExpPartNotEqualOperator(IList<IExpressionPart> expParts, IExpressionPart expPart)
        {
            IExpressionPart next = expParts.Skip(expParts.IndexOf(expPart) + 1).FirstOrDefault();
            return next != null && next.Type == ExpressionPartType.Operator && next.OperatorType == OperatorType.NotEqual;
        }

        /// <summary>
        /// A null or empty clause yields nothing; otherwise the text is inserted as given, without
        /// bracketing.
        /// </summary>
        protected static string MakeOrderBy(string orderByClause)
        {
            if (string.IsNullOrEmpty(orderByClause))
                return "";

            return string.Format(" ORDER BY {0}", orderByClause);
        }

        /// <summary>
        /// Matches rows whose four parent columns equal their placeholders. The trailing term
        /// switches the whole fragment: 1=1 keeps it active, while 1=2, used when every predefined
        /// filter has a value, makes it match nothing.
        /// </summary>
        protected string MakeParentRelationWhere(bool allPredefinedFiltersFilled)
        {
            return
                string.Format(
                "[{0}] = {1} AND [{2}] = {3} AND [{4}] = {5} AND [{6}] = {7} AND {8} ",
                    COLUMN_NAME_PARENT_PAGE_NAME, GetColumnId(COLUMN_NAME_PARENT_PAGE_NAME),
                    COLUMN_NAME_PARENT_CARD_ID, GetColumnId(COLUMN_NAME_PARENT_CARD_ID),
                    COLUMN_NAME_PARENT_FIELD_NAME, GetColumnId(COLUMN_NAME_PARENT_FIELD_NAME),
                    COLUMN_NAME_PARENT_RELATION_NO, GetColumnId(COLUMN_NAME_PARENT_RELATION_NO),
                    !allPredefinedFiltersFilled ? "1=1" : "1=2");
        }

        /// <summary>
        /// Matches rows with no parent page, meaning NULL or empty. When all predefined filters are
        /// filled it becomes 1=1, so the predefined filters alone decide.
        /// </summary>
        protected static string MakeParentRelationNotSetWhere(bool allPredefinedFiltersFilled)
        {
            if (!allPredefinedFiltersFilled)
                return string.Format("[{0}] IS NULL OR [{0}] = ''", COLUMN_NAME_PARENT_PAGE_NAME);

            return "1=1";
        }
      
        /// <summary>
        /// Starts with AND, so callers place it after an existing condition such as WHERE 1=1 or a
        /// filter clause. true gives = 1 and false gives = 0.
        /// </summary>
        protected static string MakeDeletedCondition(bool deleted)
        {
            return string.Format("AND [{0}] = {1}", COLUMN_NAME_DELETED, deleted ? 1 : 0);
        }

        /// <summary>
        /// BeginMatch and AnyMatch both map to LIKE, and the pattern itself comes from the
        /// parameter value. Search types not listed here fall back to =.
        /// </summary>
        protected static string GetFilterRelationOperator(FilterSearchType filterSearchType)
        {
            switch (filterSearchType)
            {
                case FilterSearchType.BeginMatch:
                case FilterSearchType.AnyMatch:
                    return "LIKE";
                case FilterSearchType.Equal:
                    return "=";
                case FilterSearchType.NotEqual:
                    return "<>";
                case FilterSearchType.Greater:
                    return ">";
                case FilterSearchType.GreaterOrEqual:
                    return ">=";
                case FilterSearchType.Less:
                    return "<";
                case FilterSearchType.LessOrEqual:
                    return "<=";
                default: 
                    return "="; //just in case
            }
        }
         
        #region SQL Scripts for DataService
        public string GenerateDeleteByKeysSql(Page page, IList<FilterCriteria> predefinedFilters, IList<FilterCriteria> configuredFilters)
        {
            return GenerateDeleteByKeysSql(page, predefinedFilters, configuredFilters, null, null);
        }
        /// <summary>
        /// Deletes the rows matching the filters. With both filter lists null, the WHERE is 1=1 and
        /// every row is deleted.
        /// </summary>
        public string GenerateDeleteByKeysSql(Page page, IList<FilterCriteria> predefinedFilters, IList<FilterCriteria> configuredFilters, string aldeLinInstanceId, string dbTypePostFix)
        {
            return string.Format(
                "DELETE FROM {0} WHERE {1}",
                GetTableName(page, aldeLinInstanceId, dbTypePostFix), MakeFilterWhere(page, predefinedFilters, configuredFilters));
        }

        public string GenerateDeleteByMarkingSql(Page page)
        {
            return GenerateDeleteByMarkingSql(page, null, null);
        }
        /// <summary>
        /// Removes the rows already flagged with MarkedForDelete = 1 from the page table.
        /// </summary>
        public string GenerateDeleteByMarkingSql(Page page, string aldeLinInstanceId, string dbTypePostFix)
        {
            return string.Format(
                "DELETE FROM {0} WHERE 1=1 {1}",
                GetTableName(page, aldeLinInstanceId, dbTypePostFix), MakeDeletedCondition(true));
        }

        public string GenerateSelectByFilterSql(Page page, IList<FilterCriteria> predefinedFilters, IList<FilterCriteria> configuredFilters, IList<Field> fieldsNeeded, int limit, string orderByClause, bool onlineOnly)
        {
            return GenerateSelectByFilterSql(page, predefinedFilters, configuredFilters, fieldsNeeded, limit, orderByClause, onlineOnly, null, null);
        }
        /// <summary>
        /// Shape: SELECT [limit prefix] CardId, NAVKey, columns FROM table WHERE filters AND
        /// MarkedForDelete = 0 [key-not-set] [ORDER BY] [limit postfix]. fieldsNeeded narrows the
        /// column list; null selects every column field of the page.
        /// </summary>
        public string GenerateSelectByFilterSql(Page page, IList<FilterCriteria> predefinedFilters, IList<FilterCriteria> configuredFilters, IList<Field> fieldsNeeded, int limit, string orderByClause, bool onlineOnly, string aldeLinInstanceId, string dbTypePostFix)
        {
            var sql = new StringBuilder();
            CollectColumns(page, sql, fieldsNeeded);

            return string.Format(
                "SELECT {0} {1} FROM {2} WHERE {3} {4} {5} {6} {7}",
                 MakeLimitPrefix(limit), sql, GetTableName(page, aldeLinInstanceId, dbTypePostFix), MakeFilterWhere(page, predefinedFilters, configuredFilters), MakeDeletedCondition(false), onlineOnly ? MakeKeyNotSetCondition() : string.Empty, MakeOrderBy(orderByClause), MakeLimitPostfix(limit));
        }

        public string GenerateSelectByFilterAndParentSql(Page page, IList<FilterCriteria> predefinedFilters, IList<FilterCriteria> configuredFilters, int limit, string orderByClause, bool onlineOnly)
        {
            return GenerateSelectByFilterAndParentSql(page, predefinedFilters, configuredFilters, limit, orderByClause, onlineOnly, null, null);
        }
        /// <summary>
        /// A row must pass the configured filters and then one of two branches: its parent columns
        /// match the placeholders, or it has no parent and satisfies the predefined filters. When
        /// every predefined filter has a value, the parent branch is switched off and only the
        /// predefined filters apply.
        /// </summary>
        public string GenerateSelectByFilterAndParentSql(Page page, IList<FilterCriteria> predefinedFilters, IList<FilterCriteria> configuredFilters, int limit, string orderByClause, bool onlineOnly, string aldeLinInstanceId, string dbTypePostFix)
        {
            var sql = new StringBuilder();
            CollectColumns(page, sql, null);

            // One dictionary serves both MakeFilterWhere calls, so the placeholders of configured
            // and predefined filters are tracked together for the whole statement.
            var lastColIdIndices = new Dictionary<string, int>();

            // All is true for an empty list, so having no predefined filters also switches off the
            // parent branch; a null list throws here.
            bool allParentFiltersFilled = predefinedFilters.All(pf => !pf.FieldValue.IsNull);

            return string.Format(
                "SELECT {0} {1} FROM {2} WHERE ({3}) AND (({4}) OR (({5}) AND ({6}))) {7} {8} {9} {10}",
                 MakeLimitPrefix(limit), sql,
                 GetTableName(page, aldeLinInstanceId, dbTypePostFix),
                 MakeFilterWhere(page, null, configuredFilters, lastColIdIndices),
                 MakeParentRelationWhere(allParentFiltersFilled), MakeParentRelationNotSetWhere(allParentFiltersFilled), MakeFilterWhere(page, predefinedFilters, null, lastColIdIndices),
                 MakeDeletedCondition(false), onlineOnly ? MakeKeyNotSetCondition() : string.Empty, MakeOrderBy(orderByClause), MakeLimitPostfix(limit));
        }

        public string GenerateSelectByCardId(Page page, bool notDeletedOnly)
        {
            return GenerateSelectByCardId(page, notDeletedOnly, null, null);
        }
        /// <summary>
        /// Reads one row by card id. notDeletedOnly appends MarkedForDelete = 0 after the WHERE;
        /// without it, flagged rows are returned too.
        /// </summary>
        public string GenerateSelectByCardId(Page page, bool notDeletedOnly, string aldeLinInstanceId, string dbTypePostFix)
        {
            var sql = new StringBuilder();
            CollectColumns(page, sql, null);

            return string.Format(
                   "SELECT {0} FROM {1} {2} {3}",
                    sql, GetTableName(page, aldeLinInstanceId, dbTypePostFix), MakeCardIdWhere(), notDeletedOnly ? MakeDeletedCondition(false) : string.Empty);
        }

        public string GenerateSelectByByMinCardIdSql(Page page, int limit)
        {
            return GenerateSelectByByMinCardIdSql(page, limit, null, null);
        }
        /// <summary>
        /// Reads up to limit rows whose CardId is at or above the placeholder, in ascending order,
        /// regardless of their deletion mark.
        /// </summary>
        public string GenerateSelectByByMinCardIdSql(Page page, int limit, string aldeLinInstanceId, string dbTypePostFix)
        {
            var sql = new StringBuilder();
            CollectColumns(page, sql, null);

            return string.Format(
                "SELECT {0} {1} FROM {2} {3} ORDER BY {4} ASC {5}",
                 MakeLimitPrefix(limit), sql, GetTableName(page, aldeLinInstanceId, dbTypePostFix), MakeMinCardIdWhere(), COLUMN_NAME_CARD_ID, MakeLimitPostfix(limit));
        }

        public string GenerateCardExistingSql(Page page)
        {
            return GenerateCardExistingSql(page, null, null);
        }
        /// <summary>
        /// Looks for a live row with the given key values: one placeholder per key field, in page
        /// order, after the deleted condition.
        /// </summary>
        public string GenerateCardExistingSql(Page page, string aldeLinInstanceId, string dbTypePostFix)
        {
            var sql = new StringBuilder();
            sql.AppendFormat("SELECT {0} FROM {1} WHERE 1=1 {2}", AddBracketNotation(COLUMN_NAME_CARD_ID), GetTableName(page, aldeLinInstanceId, dbTypePostFix), MakeDeletedCondition(false));
            foreach (Field field in page.Fields)
            {
                if (field.IsKeyField)
                {
                    sql.AppendFormat(" AND {0} = {1}", AddBracketNotation(field.Name), GetColumnId(field.Name));
                }
            }
            return sql.ToString();
        }
        public string GenerateCardExistingSqlWithCardId(Page page)
        {
            return GenerateCardExistingSqlWithCardId(page, null, null);
        }
        /// <summary>
        /// Same key lookup, but excluding the row with the given card id, so a hit means another
        /// live row already holds these keys.
        /// </summary>
        public string GenerateCardExistingSqlWithCardId(Page page, string aldeLinInstanceId, string dbTypePostFix)
        {
            var sql = new StringBuilder();
            sql.AppendFormat("SELECT {0} FROM {1} {2} {3}", AddBracketNotation(COLUMN_NAME_CARD_ID), GetTableName(page, aldeLinInstanceId, dbTypePostFix), MakeCardIdNotEqualWhere(), MakeDeletedCondition(false));
            foreach (Field field in page.Fields)
            {
                if (field.IsKeyField)
                {
                    sql.AppendFormat(" AND {0} = {1}", AddBracketNotation(field.Name), GetColumnId(field.Name));
                }
            }
            return sql.ToString();
        }

        public string GenerateKeysSelectSql(Page page)
        {
            return GenerateKeysSelectSql(page, null, null);
        }
        /// <summary>
        /// Selects the key columns of one row identified by card id, in page order; the first key
        /// has no leading comma.
        /// </summary>
        public string GenerateKeysSelectSql(Page page, string aldeLinInstanceId, string dbTypePostFix)
        {
            var sql = new StringBuilder();

            foreach (Field field in page.Fields)
            {
                if (field.IsKeyField)
                {
                    if (sql.Length == 0)
                        sql.AppendFormat("{0}", AddBracketNotation(field.Name));
                    else
                        sql.AppendFormat(", {0}", AddBracketNotation(field.Name));
                }
            }

            return string.Format("SELECT {0} FROM {1} WHERE [{2}] = {3}",
                sql, GetTableName(page, aldeLinInstanceId, dbTypePostFix), COLUMN_NAME_CARD_ID, GetColumnId(COLUMN_NAME_CARD_ID));
        }

        public string GenerateUpdateSqlForKeys(Page page)
        {
            return GenerateUpdateSqlForKeys(page, null, null);
        }
        /// <summary>
        /// Sets NAVKey and every key field of the row with the given card id, all from
        /// placeholders.
        /// </summary>
        public string GenerateUpdateSqlForKeys(Page page, string aldeLinInstanceId, string dbTypePostFix)
        {
            var sql = new StringBuilder();

            sql.AppendFormat("UPDATE {0} SET [{1}] = {2}", GetTableName(page, aldeLinInstanceId, dbTypePostFix), COLUMN_NAME_KEY, GetColumnId(COLUMN_NAME_KEY));

            foreach (Field field in page.Fields)
            {
                if (field.IsKeyField)
                {
                    {
                        sql.AppendFormat(", {0} = {1}", AddBracketNotation(field.Name), GetColumnId(field.Name));
                    }
                }
            }
            sql.Append(MakeCardIdWhere());

            return sql.ToString();
        }
        public string GenerateCardUpdateSql(Page page, IList<FilterCriteriaCommon> filterCrits, bool updateKey)
        {
            return GenerateCardUpdateSql(page, filterCrits, updateKey, null, null);
        }
        /// <summary>
        /// Sets NAVKey (when updateKey is true) and the columns named by the criteria for one card
        /// id. The first flag places commas between assignments. The SET list is empty unless
        /// updateKey is true or at least one criterion is given.
        /// </summary>
        public string GenerateCardUpdateSql(Page page, IList<FilterCriteriaCommon> filterCrits, bool updateKey, 
            string aldeLinInstanceId, string dbTypePostFix)
        {
            var sql = new StringBuilder();

            sql.AppendFormat("UPDATE {0} SET ", GetTableName(page, aldeLinInstanceId, dbTypePostFix));

            bool first = true;

            if (updateKey)
            {
                sql.AppendFormat("{0} = {1}", AddBracketNotation(COLUMN_NAME_KEY), GetColumnId(COLUMN_NAME_KEY));
                first = false;
            }

            foreach (FilterCriteriaCommon field in filterCrits)
            {
                if (first)
                {
                    {
                        sql.AppendFormat("{0} = {1}", AddBracketNotation(field.FieldName), GetColumnId(field.FieldName));
                        first = false;
                    }
                }
                else
                {
                    sql.AppendFormat(", {0} = {1}", AddBracketNotation(field.FieldName), GetColumnId(field.FieldName));
                }
            }

            sql.Append(MakeCardIdWhere());

            return sql.ToString();
        }

        public string GenerateUpdateMarkForDeleteByCardIdSql(Page page, bool markDeleted)
        {
            return GenerateUpdateMarkForDeleteByCardIdSql(page, null, null, markDeleted);
        }
        public string GenerateUpdateMarkForDeleteByCardIdSql(Page page, string aldeLinInstanceId, string dbTypePostFix, bool markDeleted)
        {
            return GenerateUpdateMarkForDeleteSql(page, false, aldeLinInstanceId, dbTypePostFix, markDeleted);
        }

        public string GenerateUpdateMarkForDeleteAllSql(Page page)
        {
            // This short overload always marks rows and never unmarks them.
            return GenerateUpdateMarkForDeleteAllSql(page, null, null, true);
        }
        public string GenerateUpdateMarkForDeleteAllSql(Page page, string aldeLinInstanceId, string dbTypePostFix, bool markDeleted)
        {
            return GenerateUpdateMarkForDeleteSql(page, true, aldeLinInstanceId, dbTypePostFix, markDeleted);
        }

        /// <summary>
        /// Flags or unflags rows. With all set there is no WHERE and every row is affected;
        /// otherwise only the row matching the card id placeholder. The value is written as a
        /// literal 1 or 0.
        /// </summary>
        public string GenerateUpdateMarkForDeleteSql(Page page, bool all, string aldeLinInstanceId, string dbTypePostFix, bool markDeleted)
        {
            return string.Format("UPDATE {0} SET {1} = {2} {3}",
                GetTableName(page, aldeLinInstanceId, dbTypePostFix),
                     AddBracketNotation(COLUMN_NAME_DELETED), markDeleted ? "1" : "0", all ? string.Empty : MakeCardIdWhere());
        }

        public string GenerateUpdateUnmarkForDeleteByKeysSql(Page page, DataItem dataItem)
        {
            return GenerateUpdateUnmarkForDeleteByKeysSql(page, null, null, dataItem);
        }
        /// <summary>
        /// Clears the mark on the row matched by its key fields, using the clause from
        /// MakeKeysWhere.
        /// </summary>
        public string GenerateUpdateUnmarkForDeleteByKeysSql(Page page, string aldeLinInstanceId, string dbTypePostFix, DataItem dataItem)
        {
            return string.Format("UPDATE {0} SET {1} = 0 {2}",
                GetTableName(page, aldeLinInstanceId, dbTypePostFix),
                AddBracketNotation(COLUMN_NAME_DELETED), MakeKeysWhere(page, dataItem));
        }

        public string GenerateUpdateCardIdSql(Page page, OfflineCardId oriCardId, OfflineCardId newCardId)
        {
            return GenerateUpdateCardIdSql(page, oriCardId, newCardId, null, null);
        }
        /// <summary>
        /// Both card ids are written into the text as literals, not placeholders. Example: moving
        /// card 5 to 12 gives UPDATE [T] SET [CardId] = 12 WHERE [CardId] = 5.
        /// </summary>
        public string GenerateUpdateCardIdSql(Page page, OfflineCardId oriCardId, OfflineCardId newCardId, string aldeLinInstanceId, string dbTypePostFix)
        {
            return string.Format(
                "UPDATE {0} SET {1} = {2} WHERE {1} = {3}",
                 GetTableName(page, aldeLinInstanceId, dbTypePostFix), AddBracketNotation(COLUMN_NAME_CARD_ID), newCardId.Value, oriCardId.Value);
        }

        public string GenerateKeySelectSql(Page page, string aldeLinInstanceId, string dbTypePostFix)
        {
            return string.Format("SELECT {0} FROM {1} WHERE [{2}] = {3}",
                COLUMN_NAME_KEY, GetTableName(page, aldeLinInstanceId, dbTypePostFix), COLUMN_NAME_CARD_ID, GetColumnId(COLUMN_NAME_CARD_ID));
        }

        public string GenerateCardIdSelectSql(Page page, bool notDeletedOnly, DataItem dataItem)
        {
            return GenerateCardIdSelectSql(page, notDeletedOnly, null, null, dataItem);
        }
        /// <summary>
        /// Finds the card id of the row whose key fields match the placeholders, optionally only
        /// among rows not marked for delete.
        /// </summary>
        public string GenerateCardIdSelectSql(Page page, bool notDeletedOnly, string aldeLinInstanceId, string dbTypePostFix, DataItem dataItem)
        {
            return string.Format(
                "SELECT {0} FROM {1} {2} {3}",
                 COLUMN_NAME_CARD_ID, GetTableName(page, aldeLinInstanceId, dbTypePostFix), MakeKeysWhere(page, dataItem), notDeletedOnly ? MakeDeletedCondition(false) : string.Empty);
        }

        #endregion SQL Scripts for DataService
        #region Utilities
        /// <summary>
        /// Idempotent: Name becomes [Name], while [Name] is returned unchanged, so a name may pass
        /// through more than once. A null name throws in IsSurroundedWithBracketNotation.
        /// </summary>
        public static string AddBracketNotation(string name)
        {
            if (!IsSurroundedWithBracketNotation(name))
            {
                return string.Format("[{0}]", name);
            }
            return name;
        }
        /// <summary>
        /// Inverse for a fully bracketed name: [Name] gives Name, and [] gives an empty string. Any
        /// other name is returned as it is.
        /// </summary>
        public static string RemoveBracketNotation(string name)
        {
            if (IsSurroundedWithBracketNotation(name))
            {
                return name.Substring(1, name.Length - 2);
            }
            return name;
        }
        private static bool IsSurroundedWithBracketNotation(string name)
        {
            return name.StartsWith("[") && name.EndsWith("]");
        }
        /// <summary>
        /// Fixes the column order for the full-row selects: CardId first, NAVKey second, then each
        /// column field of fieldsNeeded, or of page.Fields when fieldsNeeded is null, in that
        /// list's order. The text has no leading comma.
        /// </summary>
        protected static void CollectColumns(Page page, StringBuilder sql, IList<Field> fieldsNeeded)
        {
            sql.AppendFormat("{0}, {1}", AddBracketNotation(COLUMN_NAME_CARD_ID), AddBracketNotation(COLUMN_NAME_KEY));

            foreach (Field field in fieldsNeeded ?? page.Fields)
            {
                if (IsColumnField(field))
                    sql.AppendFormat(", {0}", AddBracketNotation(field.Name));
            }
        }
        /// <summary>
        /// Declares backslash as the LIKE escape character, so a pattern can match a literal % or
        /// _. It is added only for the two match search types.
        /// </summary>
        protected static void AppendLikeOperatorEscapeString(StringBuilder sql, FilterSearchType filterSearchType)
        {
            switch (filterSearchType)
            {
                case FilterSearchType.BeginMatch:
                case FilterSearchType.AnyMatch:
                    sql.Append(" escape '\\'");
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Implementations append their case-insensitive comparison suffix, if they have one, for
        /// the given search type.
        /// </summary>
        protected abstract void AppendEqualOperatorNoCaseString(StringBuilder sql, FilterSearchType filterSearchType);
        #endregion Utilities
    }
}
