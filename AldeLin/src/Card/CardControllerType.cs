/*
 * Card controller kinds: normal, report, and two sync-failure variants, one for a parent.
 */
namespace AldeLin.Card
{
    public enum CardControllerType
    {
        Normal,
        Report,
        SyncFailed,
        SyncFailedParent
    }
}
