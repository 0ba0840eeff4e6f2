/*
 * Serializable snapshot of a list page: its identity, the rows shown, its predefined and
 * configured filters, and its parent hierarchy link. Each row holds two display lines, an optional
 * offline card id and named field values. No constructor is defined, so every list member is null
 * until assigned or read from XML.
 */
using System.Collections.Generic;

namespace AldeLin.State
{
    public class ListStateItem
    {
        public string FirstLine { get; set; }

        public string SecondLine { get; set; }

        public int? OfflineCardId { get; set; }

        public List<ListStateItemField> Values { get; set; }
    }

    public class ListStateItemField
    {
        public string Value { get; set; }

        public string FieldName { get; set; }
    }

    public class ListState
    {
        public string PageName { get; set; }

        public int? FavoriteId { get; set; }

        public string TagName { get; set; }

        public List<ListStateItem> Items { get; set; }

        public bool InitialRefresh { get; set; }

        public bool ReadOnly { get; set; }

        public List<StateFilter> PredefinedFilters { get; set; }

        public List<StateFilter> ConfiguredFilters { get; set; }

        public ParentHierarchyItemState ParentHierarchyItem { get; set; }

        public bool OpenedByDefaultDrillDown { get; set; }

        public string ParentFieldCaption { get; set; }
    }
}
