/*
 * Serializable form of a list filter, built either from a ListFilterCriteria or from a name and
 * value pair.
 */
using AldeLin.Model;
using AldeLin.List.Filter;

namespace AldeLin.State
{
    public class StateFilter
    {
        public string Filter { get; set; }

        public string Criteria { get; set; }

        public bool IsLastModifiedDate { get; set; }

        public FilterSearchType SearchType { get; set; }

        public ListFilterType Type { get; set; }

        public bool IsOwn { get; set; }

        public bool IsPagePredefined { get; set; }

        public StateFilter()
        {
        }

        /// <summary>
        /// Stores the field name and the value's real string form, so filter, its Field and its
        /// FieldValue must be non-null.
        /// </summary>
        public StateFilter(ListFilterCriteria filter)
        {
            Filter = filter.Field.Name;
            Criteria = filter.FieldValue.GetReal();
            IsLastModifiedDate = filter.IsLastModifiedDate;
            SearchType = filter.SearchType;
            Type = filter.Type;
            IsOwn = filter.IsOwn;
            IsPagePredefined = filter.IsPagePredefined;
        }

        /// <summary>
        /// Shortcut for an equality filter of predefined type, with IsLastModifiedDate, IsOwn and
        /// IsPagePredefined left false.
        /// </summary>
        public StateFilter(string filterName, string filterValue)
        {
            Filter = filterName;
            Criteria = filterValue;
            SearchType = FilterSearchType.Equal;
            Type = ListFilterType.Predefined;
        }
    }
}
