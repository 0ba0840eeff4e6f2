namespace AldeLin.Utils
{
    /// <summary>
    /// Controls whether tabs exist and how many pages may share the screen.
    /// </summary>
    public enum PagingType
    {
        MultiOneVisible,        // Multi Paging. Only one page is visible on screen at time. Navigation form a tabs.
        MultiMoreVisible,       // Multi Paging. More than one page may be visible on screen at the same time. Navigation from a tabs.
        /// <summary>
        /// Only Single has no tab navigation.
        /// </summary>
        Single,                 // Single Paging. No tab navigation.
        SkipPaging
    }
}
