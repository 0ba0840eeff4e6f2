using System;
using System.Collections.Generic;

namespace AldeLin.Database
{
    /// <summary>
    /// Very simple. we store all the userinfo.
    /// </summary>
    public interface IUserInfoDBManager : IDisposable
    {
        /// <summary>
        /// Create statements for the user info table, chosen by the database type postfix.
        /// </summary>
        string[] GetCreateSQLs(string dbTypePostFix = null);
        string[] GetTableNames(string dbTypePostFix);


        /// <summary>
        /// User info is stored as plain name to value pairs.
        /// </summary>
        void Insert(Dictionary<string, string> userInfos);
        Dictionary<string, string> Get();

        void DeleteAll();
    }
}
