/*
 * Plain data holder for a page's last sync date, optional record count and sync-type flag.
 */
using System;
using AldeLin.Model.Configuration;

namespace AldeLin
{
    public class PageSyncInfo
    {
        public Page Page { get; set; }
        public DateTime LastSyncDate { get; set; }
        public int? RecordCount { get; set; }
        public bool IsTableLastModifiedSyncType { get; set; }
    }
}
