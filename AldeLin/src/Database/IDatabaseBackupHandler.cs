/*
 * Declares database backup, restore, delete and copy by name, with a dbTypePostfix change step and
 * a Copy between two IDatabaseManager instances.
 */
namespace AldeLin.Database
{
    public interface IDatabaseBackupHandler
    {
        void Init();
        void ChangeDbType(string dbTypePostfix);
        void BackupDatabase(string dbName, string backupDbName);
        void RestoreDatabaseIfExists(string backupDbName, string dbName);
        void RestoreDatabase(string backupDbName, string dbName);
        void DeleteDatabase(string dbName);
        void Copy(IDatabaseManager srcDatabaseManager, IDatabaseManager dstDatabaseManager);

    }
}
