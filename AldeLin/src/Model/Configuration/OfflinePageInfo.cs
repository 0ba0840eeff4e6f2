using System;

namespace AldeLin.Model.Configuration
{
    /// <summary>
    /// RecordCount is null when the server gave no count.
    /// </summary>
    public class OfflinePageInfo
    {
        public string PageName { get; set; }
        public DateTime LastModified { get; set; }
        public int? RecordCount { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether the page is synchronized on page level.
        /// </summary>
        /// <value><c>true</c> if this instance is page level sync, otherwise, <c>false</c>.</value>
        public bool IsPageLevelSync { get; set; }
    }
}
