/*
 * Lists three run states, keeping RunningInProgress separate from Running.
 */
namespace AldeLin.Synchronization
{
    public enum BSState
    {
        Running,
        RunningInProgress,
        Stopped
    }
}
