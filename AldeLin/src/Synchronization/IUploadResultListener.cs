using System;
using System.Linq;

namespace AldeLin.Synchronization
 {
    /// <summary>
    /// Receives the outcome of an upload run; implementations are notified per item and once at the
    /// end.
    /// </summary>
    public interface IUploadResultListener
    {

        /// <summary>
        /// All changed data are uploaded. We don't know this in advance, because some data may be insert and delete
        /// in the same time, and so it will be delete from changelog suppress printng.
        /// </summary>
        void OnUploadFinished(bool somethingUploaded, bool refreshPossible);

        /// <summary>
        /// Called after one item upload failed.
        /// </summary>
        /// <param name="changeLogItem"></param>
        void OnUploadFailed(VisibleChangeLogItem changeLogItem, Exception ex, bool refreshPossible);

        /// <summary>
        /// Called after some other exception thrown.
        /// </summary>
        void OnUploadFailedUnknown(Exception ex);

        /// <summary>
        /// Called before one item upload. Index marks which item already uploaded .
        /// </summary>
        /// <param name="changeLogItem"></param>
        /// <param name="index"></param>
        /// <param name="count">If count is -1 that means we do not know how many item will be uploaded</param>
        void OnUploadProgress(VisibleChangeLogItem changeLogItem, int index, int count);
        /// <summary>
        /// Called after refreshing data has been done.
        /// </summary>
        void OnStatusRefreshFinished(Exception ex, bool refresh);
    }
}
