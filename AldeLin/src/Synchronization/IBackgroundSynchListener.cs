using System;
using System.Collections.Generic;
using AldeLin.Offline;

namespace AldeLin.Synchronization
{
    public interface IBackgroundSynchListener
    {
        /// <summary>
        /// OnBackgroundSynchProgress represents backgorund synch progress
        /// </summary>
        void OnProgress(string progressText);

        /// <summary>
        /// OnBackgroundSynchFinished represents backgorund synch end.
        /// </summary>
        void OnFinished(IList<VisibleChangeLogItem> changeLogItems, bool cancelled, System.Exception ex);
    }
}
