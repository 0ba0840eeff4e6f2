/*
 * Numbers change log statuses from 1. Each of the five states has a Server twin five higher, e.g.
 * SynchError 4 and SynchErrorServer 9.
 */
using AldeLin.Model;

namespace AldeLin.Offline
{
    public enum CLStatus { NotSynchronized = 1, Synchronized, SynchDismissed, SynchError, SynchWarning, NotSynchronizedServer, SynchronizedServer, SynchDismissedServer, SynchErrorServer, SynchWarningServer }
}
