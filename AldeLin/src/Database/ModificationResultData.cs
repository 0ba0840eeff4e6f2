/*
 * Plain data holders describing the outcome of a card modification. ModificationResultData pairs
 * one Current entry with a list of Others. Each entry bundles data, page, card id, modification
 * types and a change-log hierarchy item. ParentInfo keeps a parent's card id, field name and
 * relation number.
 */
using System.Collections.Generic;
using AldeLin.Card;
using AldeLin.Model;
using AldeLin.Model.Configuration;

namespace AldeLin.Database
{
    public class ModificationResultDataEntry
    {
        /// <summary>
        /// Types is created here and has a private setter, so callers add to this list rather than
        /// replace it.
        /// </summary>
        public ModificationResultDataEntry()
        {
            Types = new List<CardModificationType>();
        }

        public Data Data { get; set; }
        public Page Page { get; set; }
        public OfflineCardId CardId { get; set; }
        public IList<CardModificationType> Types { get; private set; }
        public ChangeLogHierarchyItem HierarchyItem { get; set; }
    }

    public class ModificationResultData
    {
        public ModificationResultData()
        {
            Others = new List<ModificationResultDataEntry>();
            // Current starts as an empty entry, but its public setter lets callers replace it.
            Current = new ModificationResultDataEntry();
        }

        public ModificationResultDataEntry Current { get; set; }
        public List<ModificationResultDataEntry> Others { get; private set; }
    }

    public class ParentInfo
    {
        /// <summary>
        /// Copies the three values from the hierarchy item, which must be non-null.
        /// </summary>
        public ParentInfo(ChangeLogHierarchyItem hierarchyItem)
            : this(hierarchyItem.UnifiedCardId, hierarchyItem.FieldName, hierarchyItem.RelationNo)
        {

        }

        public ParentInfo(UnifiedCardId unifiedCardId, string fieldName, int relationNo)
        {
            UnifiedCardId = unifiedCardId;
            FieldName = fieldName;
            RelationNo = relationNo;
        }

        public UnifiedCardId UnifiedCardId { get; private set; }
        public string FieldName { get; private set; }
        public int RelationNo { get; private set; }
    }
}
