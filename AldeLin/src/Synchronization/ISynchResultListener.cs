namespace AldeLin.Synchronization
{
    /// <summary>
    /// AldeLin synch envinronment's potential outbound interface(connected class)
    /// </summary>
    public interface ISynchResultListener
    {
        /// <summary>
        /// Called after synchronization is finished
        /// </summary>
        /// <param name="noItemsToSynch">indicates that there was no item in the local changelog to synch.indicates the synch is a background synch, so dont show message if no items</param>
        void OnSynchFinished(bool noItemsToSynch);

        /// <summary>
        /// Called after synchronization fails
        /// </summary>
        void OnSynchFailed(VisibleChangeLogItem changeLogItem, System.Exception ex);

        /// <summary>
        /// A failure not tied to any single change log item.
        /// </summary>
        void OnSynchFailedUnknown(System.Exception ex);


        /// <summary>
        /// Called when synchronization of a sync file canceled (and when all items in the changelog are synched) - by the client or keyFieldNotEquals, etc
        /// </summary>
        void OnSynchCancelled();

        /// <summary>
        /// force makes the refresh happen even when it might be skipped.
        /// </summary>
        void OnChangeLogItemsChanged(bool refresh, bool force);

        /// <summary>
        /// index and count give the position in the batch, for example 3 of 10.
        /// </summary>
        void OnSynchProgress(VisibleChangeLogItem changeLogItem, string functionCallReturnValue, int index, int count);
    }
}
