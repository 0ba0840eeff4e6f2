/*
 * Adds a key and an optional last-modified time to a change log item, with its own list of
 * uploaded values hiding the base list.
 */
using System;
using System.Collections.Generic;

namespace AldeLin.Offline
{
    //  now it is used for uploading status
    public class ChangeLogItemUploaded : ChangeLogItem
    {
        public ChangeLogItemUploaded()
            : base()
        {
            ModifiedValues = new List<ChangeLogModifiedValueUploaded>();
        }

        public string Key { get; set; }

        public DateTime? LastModifiedTime { get; set; }
        public new IList<ChangeLogModifiedValueUploaded> ModifiedValues { get; set; }
    }
}
