/*
 * Whether a page works online only, offline only or in both modes.
 */
namespace AldeLin
{
    public enum PageOfflineType
    {
        OnlineOnly,
        OfflineOnly,
        All
    }
}
