/*
 * Declares id counters kept per table name and key, which are read as a nullable int and written
 * by insert or set.
 */
namespace AldeLin.Database
{
    public interface ILastCardDbManager
    {
        int? GetLastId(string tableName, string key);
        void SetLastId(string tableName, string key, int nextId);
        void InsertLastId(string tableName, string key, int id);
    }
}
