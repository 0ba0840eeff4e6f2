/*
 * Declares storage for UserKeySelection records: table SQL, lookup filtered by customer number, a
 * single lookup by page and customer, a query for modified rows, bulk insert, update and
 * delete-all. All of it runs under a shared transaction of type T, and AddModifiedTimeColumn
 * extends an existing table.
 */
using System;
using System.Collections.Generic;
using AldeLin.Model.Configuration;

namespace AldeLin.Database
{
    public interface IUserKeySelectionDBManager<T>: ITransactionDBManager<T>, IDisposable
    {
        string[] GetCreateSQLs(string dbTypePostFix = null);
        string[] GetTableNames(string dbTypePostFix);

        IList<UserKeySelection> Get(string customerNo, CustomerNoFiltering filterType);
        UserKeySelection Get(Page page, string customerNo);
        IList<UserKeySelection> GetModified();

        void Insert(IList<UserKeySelection> userKeySelections);
        void Update(UserKeySelection userKeySelection);
        void DeleteAll();

        void AddModifiedTimeColumn();


    }
}
