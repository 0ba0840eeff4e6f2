namespace AldeLin.Utils
{
    /// <summary>
    /// Type of navigation. Currently only Pages is supported.
    /// In FF3 we planed to support Maps and FF4 Apps.
    /// </summary>
    public enum NavigationViewType
    {
        /// <summary>
        /// Pages is the default member, value zero.
        /// </summary>
        Pages,
        Map,
    }
}
