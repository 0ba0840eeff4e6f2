/*
 * Declares storage for currency exchange rates as a string-to-double map, with a nullable lookup
 * for each code and table SQL for a given type suffix.
 */
using System.Collections.Generic;

namespace AldeLin.Database
{
    public interface IExchangeRateDBManager<T> : ITransactionDBManager<T>
        where T : class
    {
        string[] GetCreateSQLs(string dbTypePostFix = null);
        string[] GetTableNames(string dbTypePostFix);
        void InsertExchangeRates(Dictionary<string, double> exchangeRates);
        double? GetExchangeRate(string code);

    }
}
