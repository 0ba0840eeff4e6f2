/*
 * Declares a flow-filter table store: create SQL and table names by suffix, an added modified-time
 * column, list insert and update, a delete that takes no arguments, and reads of all rows or only
 * those for one page name.
 */
using System.Collections.Generic;
using AldeLin.Model.Configuration;

namespace AldeLin.Database
{
    public interface IFlowFilterDBManager<T> : ITransactionDBManager<T>
        where T : class
    {
        string[] GetCreateSQLs(string dbTypePostFix = null);
        string[] GetTableNames(string dbTypePostFix);
        void AddModifiedTimeColumn();
        void Insert(IList<FlowFilterItem> flowFilters);
        void Update(IList<FlowFilterItem> flowFilters);
        void Delete();
        IList<FlowFilterItem> Get();
        IList<FlowFilterItem> Get(string pageName);
    }
}
