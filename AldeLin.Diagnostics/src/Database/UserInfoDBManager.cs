/*
 * Keeps name/value pairs in a single UserInfo table keyed by Name. Insert writes each pair as an
 * update-or-insert, Get reads every row back into a dictionary, and DeleteAll empties the table
 * through DatabaseHelper.
 */
using System.Collections.Generic;
using System.Linq;
using SQLite;

namespace AldeLin.Database
{
    class UserInfoDBManager : SimpleDBManagerBase, IUserInfoDBManagerTransaction<object>
    {
        public UserInfoDBManager(SQLiteConnection connection) : base(connection)
        {

        }

        [Table("UserInfo")]
        class UserInfoRow
        {
            [PrimaryKey]
            public string Name { get; set; }
            public string Value { get; set; }
        }
        

        public string[] GetCreateSQLs(string dbTypePostFix)
        {
            return new[] {
				"CREATE TABLE IF NOT EXISTS [UserInfo] ([Name] TEXT, [Value] TEXT, PRIMARY KEY ([Name]))"
			};
        }

        public string[] GetTableNames(string dbTypePostFix)
        {
            return new[] { "UserInfo" };
        }

        public void Insert(Dictionary<string, string> userInfos)
        {
            foreach (var ui in userInfos)
            {
                var row = new UserInfoRow() { Name = ui.Key, Value = ui.Value };
                // Update matches on the Name primary key and returns the number of rows changed.
                // Zero means the name is new, so the row is inserted instead, and inserting an
                // existing name overwrites its value.
                if (_Connection.Update(row) == 0)
                    _Connection.Insert(row);
            }
        }

        public Dictionary<string, string> Get()
        {
            var rows = _Connection.CreateCommand("SELECT * FROM UserInfo", new object[] {}).ExecuteQuery<UserInfoRow>();
            // Name is the primary key, so no two rows can share a key when building the
            // dictionary. An empty table gives an empty dictionary.
            return rows.ToDictionary(ui => ui.Name, ui => ui.Value);
        }

        public void DeleteAll()
        {
            var dbHelper = new DatabaseHelper(_Connection);
            dbHelper.DeleteDataFromTable("UserInfo");
        }
    }
}
