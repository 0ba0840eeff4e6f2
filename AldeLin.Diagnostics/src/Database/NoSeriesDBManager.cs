/*
 * Stores number series in a NoSeries table, on a connection supplied by the caller. Each row is
 * keyed by page name and holds a field name, the last value issued and an increment. GetCreateSQLs
 * and GetTableNames describe the table for whoever creates it. The other methods copy between
 * NoSeries objects and the private NoSeriesRow mapping, and read or write through sqlite-net.
 */
using System.Collections.Generic;
using System.Linq;
using AldeLin.Model.Configuration;
using SQLite;

namespace AldeLin.Database
{
    internal class NoSeriesDBManager : SimpleDBManagerBase, INoSeriesDBManager<object>
    {
        public NoSeriesDBManager(SQLiteConnection connection)
            : base(connection)
        {
        }

        public string[] GetCreateSQLs(string dbTypePostFix)
        {
            return new string[] { "CREATE TABLE IF NOT EXISTS [NoSeries] ([PageName] TEXT, [FieldName] TEXT, [Last] TEXT, [Increment] INT, PRIMARY KEY ([PageName]))" };
        }

        public string[] GetTableNames(string dbTypePostFix)
        {
            return new string[] { "NoSeries" };
        }

        /// <summary>
        /// Only the dictionary values are stored, not its keys. A value whose PageName already has
        /// a row violates the primary key and the insert fails, while rows inserted earlier in the
        /// loop stay unless the caller wrapped the call in a transaction.
        /// </summary>
        public void Insert(IDictionary<string, NoSeries> noSeries)
        {
            foreach (var serie in noSeries.Values)
            {
                NoSeriesRow row = new NoSeriesRow
                {
                    PageName = serie.PageName,
                    FieldName = serie.FieldName,
                    Last = serie.Last,
                    Increment = serie.Increment,
                };

                _Connection.Insert(row);
            }
        }

        public void Delete()
        {
            _Connection.Execute("DELETE FROM NoSeries");
        }

        public IDictionary<string, NoSeries> Get()
        {
            // The result is keyed by PageName; the primary key keeps those unique, so no row
            // overwrites another here.
            var ret = new Dictionary<string, NoSeries>();
            var all = _Connection.CreateCommand("SELECT * FROM NoSeries").ExecuteQuery<NoSeriesRow>();
            foreach (var row in all)
            {
                ret[row.PageName] = new NoSeries
                {
                    PageName = row.PageName,
                    FieldName = row.FieldName,
                    Last = row.Last,
                    Increment = row.Increment,
                };
            }
            return ret;
        }

        public void Update(NoSeries noSeries)
        {
            NoSeriesRow row = new NoSeriesRow
            {
                PageName = noSeries.PageName,
                FieldName = noSeries.FieldName,
                Last = noSeries.Last,
                Increment = noSeries.Increment,
            };

            // sqlite-net matches the row by its primary key, PageName, and the changed-row count
            // is ignored, so an unknown page name updates nothing and raises no error.
            _Connection.Update(row);
        }

        public NoSeries Get(string pageName)
        {
            // The page name is bound as a parameter rather than concatenated; with no match the
            // method returns null.
            var all = _Connection.CreateCommand("SELECT * FROM NoSeries WHERE PageName = ?", pageName).ExecuteQuery<NoSeriesRow>();
            var row = all.FirstOrDefault();
            if (row == null)
                return null;

            return new NoSeries
            {
                PageName = row.PageName,
                FieldName = row.FieldName,
                Last = row.Last,
                Increment = row.Increment,
            };
        }

        /// <summary>
        /// Maps the NoSeries table for sqlite-net; PageName is the key that Update matches on.
        /// </summary>
        [Table("NoSeries")]
        class NoSeriesRow
        {
            [PrimaryKey]
            public string PageName { get; set; }
            public string FieldName { get; set; }
            public string Last { get; set; }
            public int Increment { get; set; }
        }
    }
}
