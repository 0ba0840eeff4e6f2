/*
 * Stores one key selection per page in the UserKeySelection table: key number, sort direction,
 * status and an optional modified time. CreateRow and CreateUKS convert between the
 * UserKeySelection model and a private row type, casting the status enum to and from an int.
 * Insert writes each selection as an update-or-insert, while Update changes only rows that already
 * exist. The Get overloads read every row, one page's row, or only the rows whose status is not
 * NotModified. AddModifiedTimeColumn upgrades a table that was created without the ModifiedTime
 * column.
 */
using System.Collections.Generic;
using System.Linq;
using AldeLin.Model.Configuration;
using SQLite;

namespace AldeLin.Database
{
    /// <summary>
    /// This class manager the table UserKeySelection's creation and operation.\n
    /// </summary>
    public class UserKeySelectionDBManager : SimpleDBManagerBase, IUserKeySelectionDBManager<object>
    {
        public UserKeySelectionDBManager(SQLiteConnection connection) : base(connection)
        {

        }

        [Table("UserKeySelection")]
        private class UserKeySelectionRow
        {
            /// <summary>
            /// PageNo is the primary key, so each page holds at most one selection, and Update and
            /// Insert match rows by it.
            /// </summary>
            [PrimaryKey]
            public int PageNo { get; set; }
            public int KeyNo { get; set; }
            public bool Ascending { get; set; }
            public int Status { get; set; }
            /// <summary>
            /// Nullable so that a NULL ModifiedTime column maps to no time.
            /// </summary>
            public long? ModifiedTime { get; set; }
        }

        public string[] GetCreateSQLs(string dbTypePostFix)
        {
            return new[] {
				@"CREATE TABLE IF NOT EXISTS UserKeySelection
			(
			PageNo INT PRIMARY KEY NOT NULL,
			KeyNo INT NOT NULL,
			Ascending INTEGER NOT NULL,
			Status INTEGER NOT NULL,
			ModifiedTime INT64 NULL
			);"
			};
        }

        public string[] GetTableNames(string dbTypePostFix)
        {
            return new[] { "UserKeySelection" };
        }

        /// <summary>
        /// Call this once after Create on the bases version
        /// </summary>
        public void AddModifiedTimeColumn()
        {
            DatabaseHelper helper = new DatabaseHelper(_Connection);
            // This check makes the upgrade run only once; later calls find the column and do
            // nothing.
            if (!helper.CheckColumnExists("UserKeySelection", "ModifiedTime"))
            {
                helper.RunSql("ALTER TABLE UserKeySelection ADD COLUMN ModifiedTime INT64 NULL;");
                // At upgraded device to mark all existing user configurations as modified
                helper.RunSql( $"UPDATE UserKeySelection SET ModifiedTime = 1 WHERE ModifiedTime IS NULL AND (Status = {(int)UserKeySelection.State.Modified} OR Status = {(int)UserKeySelection.State.New});");
            }
        }


        #region IUserKeySelectionDBManager<T>
        public void Insert(IList<UserKeySelection> userKeySelections)
        {
            foreach (var newUserKeySelection in userKeySelections)
            {
                var row = CreateRow(newUserKeySelection);
                // Zero rows updated means the page has no row yet, so it is inserted.
                if (_Connection.Update(row) == 0)
                    _Connection.Insert(row);
            }
        }

        public void Update(UserKeySelection userKeySelection)
        {
            var row = CreateRow(userKeySelection);
            // A selection whose page has no row is not stored, because only Update is called here.
            _Connection.Update(row);

        }

        private IList<UserKeySelection> Get()
        {
            var rows = _Connection.CreateCommand("SELECT * FROM UserKeySelection").ExecuteQuery<UserKeySelectionRow>();
            return rows.Select(r => CreateUKS(r)).ToList();
        }

        public IList<UserKeySelection> Get(string customerNo, CustomerNoFiltering filterType)
        {
            // Only DoesNotMatchSpecified returns nothing. Every other filter returns all rows, and
            // customerNo is never compared, since rows hold no customer.
            if (filterType == CustomerNoFiltering.DoesNotMatchSpecified)
                return new UserKeySelection[] { };

            return Get();
        }

        public UserKeySelection Get(Page page, string customerNo)
        {
            // Looks up by the page's ObjectID and ignores customerNo. Returns null when the page
            // has no row.
            var rows = _Connection.CreateCommand("SELECT * FROM UserKeySelection WHERE PageNo = ?", page.ObjectID).ExecuteQuery<UserKeySelectionRow>();
            return rows.Select(r => CreateUKS(r)).FirstOrDefault();
        }
                
        public IList<UserKeySelection> GetModified()
        {
            // Loads all rows and filters in memory, so both New and Modified selections are
            // returned.
            return (Get().Where(uks => uks.Status != UserKeySelection.State.NotModified).ToList());
        }

        public void DeleteAll()
        {
            var dbHelper = new DatabaseHelper(_Connection);
            dbHelper.DeleteDataFromTable("UserKeySelection");
        }
        
        private static UserKeySelectionRow CreateRow(UserKeySelection uks)
        {
            return new UserKeySelectionRow()
            {
                PageNo = uks.PageNo,
                KeyNo = uks.KeyNo,
                Ascending = uks.Ascending,
                Status = (int)uks.Status,
                ModifiedTime = uks.ModifiedTime
            };
        }

        private static UserKeySelection CreateUKS(UserKeySelectionRow row)
        {
            return new UserKeySelection()
            {
                PageNo = row.PageNo,
                KeyNo = row.KeyNo,
                Ascending = row.Ascending,
                Status = (UserKeySelection.State)row.Status,
                ModifiedTime = row.ModifiedTime
            };
        }
        #endregion
    }
}
