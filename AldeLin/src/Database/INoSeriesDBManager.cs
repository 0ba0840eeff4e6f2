/*
 * Declares storage for NoSeries records: table creation SQL, bulk insert from a string-keyed
 * dictionary, delete, lookup of all records or by page name, and update, all run under a shared
 * transaction of type T.
 */
using System;
using System.Collections.Generic;
using AldeLin.Model.Configuration;

namespace AldeLin.Database
{
    public interface INoSeriesDBManager<T> : ITransactionDBManager<T>, IDisposable
    {
        string[] GetCreateSQLs(string dbTypePostFix = null);
        string[] GetTableNames(string dbTypePostFix);
        void Insert(IDictionary<string, NoSeries> noSeries);
        void Delete();
        IDictionary<string, NoSeries> Get();
        NoSeries Get(string pageName);
        void Update(NoSeries noSeries);
    }
}
