/*
 * Serializable synchronization flag saved with the pages state.
 */
namespace AldeLin.State
{
    public class SynchronizationState
    {
        public bool IsPendingOnlySet { get; set; }
    }
}
