/*
 * Stores currency exchange rates keyed by currency code in one ExchangeRate table. Rates are
 * written with an update-then-insert pattern and read back one code at a time.
 */
using SQLite;
using AldeLin.Utils;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Model.Configuration;

namespace AldeLin.Database
{
    class ExchangeRateDBManager : SimpleDBManagerBase, IExchangeRateDBManager<object>
    {       
        public ExchangeRateDBManager(SQLiteConnection connection) : base(connection) { }

        public string[] GetCreateSQLs(string dbTypePostFix = null)
        {
            return new string[]
                {
                    @"CREATE TABLE IF NOT EXISTS [ExchangeRate] ([Code] TEXT, [Rate] DECIMAL, PRIMARY KEY ([Code]))"
                };
        }

        public string[] GetTableNames(string dbTypePostFix = null)
        {
            return new string[]
                {
                    ExchangeRateRow.TableName
                };
        }
        
        /// <summary>
        /// Inserts the exchange rates.
        /// </summary>
        /// <param name="exchangeRates">The exchange rates.</param>
        public void InsertExchangeRates(Dictionary<string, double> exchangeRates)
        {
            // Update matches on the primary key Code and returns the number of rows changed. Zero
            // means the code is new, so the row is inserted instead; this makes repeated calls
            // overwrite rates rather than duplicate them.
            foreach (var pair in exchangeRates)
            {
                var row = new ExchangeRateRow { Code = pair.Key, Rate = pair.Value };
                var res = _Connection.Update(row);
                if (res==0)
                {
                    _Connection.Insert(row);
                }
            }
        }
        
        /// <summary>
        /// Gets the exchange rate of a currency code
        /// </summary>
        /// <param name="code">The code.</param>
        /// <returns></returns>
        public double? GetExchangeRate(string code)
        {
            // Returns null when no row has the code, because FirstOrDefault on a sequence of
            // double? gives null.
            return _Connection.CreateCommand("SELECT * FROM " + ExchangeRateRow.TableName + " WHERE Code = ?", code)
                .ExecuteQuery<ExchangeRateRow>().Select(ex => (double?)ex.Rate).FirstOrDefault();
        }

        /// <summary>
        /// Row mapping for the ExchangeRate table; Code is the key Update matches on.
        /// </summary>
        [Table(ExchangeRateRow.TableName)]
        class ExchangeRateRow
        {
            [PrimaryKey]
            public string Code { get; set; }

            public double Rate { get; set; }

            public const string TableName = "ExchangeRate";
        }
    }
}
