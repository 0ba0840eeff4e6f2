/*
 * Declares a change log entry that is generic over its modified value type. It holds the page
 * name, card id and CLType, plus read-only flags for synchronized and dismissed status.
 */
using System;
using System.Collections.Generic;
using AldeLin.Card;
using AldeLin.Model;

namespace AldeLin.Offline
{
    public interface IChangeLogItem<T>
    {
        IList<T> ModifiedValues { get; set; }
        string PageName { get; set; }
        OfflineCardId CardId { get; set; }
        CLType Type { get; set; }

        bool IsStatusSynchronized { get; }
        bool IsStatusDismissed { get; }
    }
}
