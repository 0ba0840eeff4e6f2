/*
 * States of an offline change log entry: synchronized, pending, sync error or background sync
 * error.
 */
namespace AldeLin
{
    public enum OfflineChangeLogStatus
    {
        Synchronized,
        Pending,
        SyncError,
        BGSyncError
    }
}
