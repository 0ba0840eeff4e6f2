/*
 * Stores flow filter values, one row per page and field pair, in the FlowFilter table. It gives
 * the table's create script and a migration that adds the ModifiedTime column to older tables. It
 * also offers plain insert, update-or-insert, delete-all and read operations. Rows are mapped
 * through the private FlowFilterRow and converted to FlowFilterItem objects for callers.
 */
using System.Collections.Generic;
using System.Linq;
using AldeLin.Model.Configuration;
using SQLite;

namespace AldeLin.Database
{
    class FlowFilterDBManager : SimpleDBManagerBase, IFlowFilterDBManager<object>
    {
        public FlowFilterDBManager(SQLiteConnection connection) : base(connection) { }

        /// <summary>
        /// PageName and FieldName together form the key, so a page may hold many fields but each
        /// field only once per page.
        /// </summary>
        public string[] GetCreateSQLs(string dbTypePostFix = null)
        {
            return new string[]
                {
                    @"CREATE TABLE IF NOT EXISTS [FlowFilter] 
			(
			[PageName] TEXT, 
			[FieldName] TEXT, 
			[RealValue] TEXT, 
			[VisibleValue] TEXT, 
			[Modified] BOOLEAN, 
			[ModifiedTime] INT64 NULL,
			PRIMARY KEY ([PageName], [FieldName]))"		   
				};
        }

        public string[] GetTableNames(string dbTypePostFix = null)
        {
            return new string[]
                {
                    FlowFilterRow.TableName
                };
        }

        /// <summary>
        /// Adds ModifiedTime only when the column is absent, so running it again does nothing. Rows
        /// already flagged Modified get a ModifiedTime of 1, so after the migration they have a
        /// non-null time.
        /// </summary>
        public void AddModifiedTimeColumn()
        {
            var dbHelper = new DatabaseHelper(_Connection);
            var columnExists = dbHelper.CheckColumnExists(FlowFilterRow.TableName, FlowFilterRow.ModifiedTimeColumnName);
            if (!columnExists) {
                dbHelper.RunSql(string.Format("ALTER TABLE {0} ADD COLUMN {1} INT64 NULL;",
                    FlowFilterRow.TableName, FlowFilterRow.ModifiedTimeColumnName));
                dbHelper.RunSql(string.Format("UPDATE {0} SET {1} = 1 WHERE {1} IS NULL AND {2} = 1;",
                    FlowFilterRow.TableName, FlowFilterRow.ModifiedTimeColumnName,
                    FlowFilterRow.ModifiedColumnName)
                );
            }
        }

        /// <summary>
        /// Plain inserts, so an item whose page and field pair is already stored violates the
        /// primary key.
        /// </summary>
        public void Insert(IList<FlowFilterItem> flowFilters)
        {
            foreach (var ff in flowFilters)
            {
                var row = new FlowFilterRow
                    {
                        PageName = ff.PageName,
                        FieldName = ff.FieldName,
                        RealValue = ff.RealValue,
                        VisibleValue = ff.VisibleValue,
                        Modified = ff.Modified,
                        ModifiedTime = ff.ModifiedTime
                    };
                _Connection.Insert(row);
            }
        }

        /// <summary>
        /// Tries an UPDATE by page and field first and inserts only when no row was changed, so
        /// each item ends up stored exactly once. Bind adds values by position, and the named
        /// parameters are numbered in order of first appearance. So the Bind calls must follow the
        /// order of the placeholders in each statement.
        /// </summary>
        public void Update(IList<FlowFilterItem> flowFilters)
        {
            foreach (var ff in flowFilters)
            {
                var cmdUpdate = _Connection.CreateCommand(@"UPDATE FlowFilter SET RealValue=@RealValue, VisibleValue=@VisibleValue, Modified=@Modified, ModifiedTime=@ModifiedTime WHERE PageName=@PageName AND FieldName=@FieldName");
                cmdUpdate.Bind(ff.RealValue);
                cmdUpdate.Bind(ff.VisibleValue);
                cmdUpdate.Bind(ff.Modified);
                cmdUpdate.Bind(ff.ModifiedTime);
                cmdUpdate.Bind(ff.PageName);
                cmdUpdate.Bind(ff.FieldName);
                if (cmdUpdate.ExecuteNonQuery()==0)
                {
                    var cmdInsert = _Connection.CreateCommand(
                        @"INSERT INTO FlowFilter (PageName, FieldName, RealValue, VisibleValue, Modified, ModifiedTime) VALUES (@PageName, @FieldName, @RealValue, @VisibleValue, @Modified, @ModifiedTime)");

                    cmdInsert.Bind(ff.PageName);
                    cmdInsert.Bind(ff.FieldName);
                    cmdInsert.Bind(ff.RealValue);
                    cmdInsert.Bind(ff.VisibleValue);
                    cmdInsert.Bind(ff.Modified);
                    cmdInsert.Bind(ff.ModifiedTime);
                    cmdInsert.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Removes every row but keeps the table.
        /// </summary>
        public void Delete()
        {
            _Connection.Execute("DELETE FROM FlowFilter");
        }

		public System.Collections.Generic.IList<FlowFilterItem> Get ()
		{
			return GetRows ("SELECT * FROM FlowFilter");
		}

		public System.Collections.Generic.IList<FlowFilterItem> Get(string pageName)
			{
				return _Connection.CreateCommand("SELECT * FROM FlowFilter WHERE PageName = ?", pageName).
					ExecuteQuery<FlowFilterRow>().
						Select(r => CreateFFItem(r)).ToList();
			}

		/// <summary>
		/// Runs any given SQL and expects its result columns to match FlowFilterRow.
		/// </summary>
		public IList<FlowFilterItem> GetRows(string sql)
		{
			return _Connection.CreateCommand(sql).
				ExecuteQuery<FlowFilterRow>().
					Select(r => CreateFFItem(r)).ToList();
		}

		/// <summary>
		/// Copies the row's values into a new FlowFilterItem for callers.
		/// </summary>
		private static FlowFilterItem CreateFFItem(FlowFilterRow row)
		{
			return new FlowFilterItem() { PageName = row.PageName, FieldName = row.FieldName, RealValue = row.RealValue, VisibleValue = row.VisibleValue, ModifiedTime = row.ModifiedTime };
		}
		
		[Table(FlowFilterRow.TableName)]
		class FlowFilterRow
		{
			[PrimaryKey]
			public string PageName { get; set; }

			[PrimaryKey]
			public string FieldName { get; set; }

            public string RealValue { get; set; }

            public string VisibleValue { get; set; }

            public bool Modified { get; set; }

		    public long? ModifiedTime { get; set; }

			public const string TableName = "FlowFilter";
            /// <summary>
            /// Column names used by the AddModifiedTimeColumn migration SQL.
            /// </summary>
            public const string ModifiedTimeColumnName = "ModifiedTime";
            public const string ModifiedColumnName = "Modified";
		}
	}
}
