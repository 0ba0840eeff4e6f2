/*
 * Declares the lower-level steps a settings store relies on: its table name, date-string
 * conversion with an explicit format, update or insert of a name-value pair, and raw SQL execution
 * or a select returning one string.
 */
using System;

namespace AldeLin.Database
{
    public interface ISettingDBManagerHelper
    {
        string TableName { get; }

        string DateToString(DateTime date, string format);

        DateTime StringToDate(string value, string format);

        bool Update(string name, string value);

        void Insert(string name, string value);

        void RunSql(string sql);

        string Select(string sql);
    }
}
