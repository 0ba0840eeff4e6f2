/*
 * Hands out increasing integer ids for each table and key, storing the last one through an
 * ILastCardDbManager.
 */
using System;
using System.Runtime.CompilerServices;

namespace AldeLin.Database
{
    public class LastCardIdHelper
    {
        ILastCardDbManager _LastCardDbManager;

        public LastCardIdHelper(ILastCardDbManager lastCardDbManager)
        {
            _LastCardDbManager = lastCardDbManager;
        }

        /// <summary>
        /// A stored id of 7 is saved back as 8, and 8 is returned. With no stored id, 1 is inserted
        /// and returned if fillIfDoesNotExist is set; otherwise null is returned and nothing is
        /// written.
        /// </summary>
        public Int32? GetNextId(String tableName, String key, Boolean fillIfDoesNotExist)
        {
            var lastId = _LastCardDbManager.GetLastId(tableName, key);
            if (lastId != null)
            {
                lastId += 1;
                _LastCardDbManager.SetLastId(tableName, key, lastId.Value);
                return lastId;
            }
            else if (fillIfDoesNotExist)
            {
                lastId = 1;
                _LastCardDbManager.InsertLastId(tableName, key, lastId.Value);
            }
            return lastId;
        }
    }
}
