using AldeLin.Card.FieldValues;
using AldeLin.Model;
using AldeLin.Model.Configuration;

namespace AldeLin.List.Filter
{
    /// <summary>
    /// A criteria of a list filter, with the place it has in the list (Type), whether it holds the
    /// user's own value and whether it comes from the page's predefined filters.
    /// </summary>
    public class ListFilterCriteria : FilterCriteria
    {
        public ListFilterType Type { get; private set; }
        public bool IsOwn { get; private set; }
        public bool IsPagePredefined { get; private set; }

        public bool IsGrouped
        {
            get { return Type == ListFilterType.ConfiguredGrouped; }
        }

        /// <summary>
        /// Takes over the field, the value object itself, the search and filter type of criteria.
        /// </summary>
        public ListFilterCriteria(FilterCriteria criteria, ListFilterType type, bool isOwn = false)
            : base(criteria.Field, criteria.FieldValue, criteria.SearchType, criteria.IsLastModifiedDate, criteria.FilterType)
        {
            Type = type;
            IsOwn = isOwn;
        }

        public ListFilterCriteria(Field field, IFieldValue fieldValue, ListFilterType type, bool isOwn)
            : this(field, fieldValue, FilterSearchType.Equal, type, isOwn) { }

        public ListFilterCriteria(Field field, IFieldValue fieldValue, FilterSearchType searchType, ListFilterType type, bool isOwn, bool isPagePredefined = false)
            : base(field, fieldValue, searchType)
        {
            Type = type;
            IsOwn = isOwn;
            IsPagePredefined = isPagePredefined;
        }

        /// <summary>
        /// The copy gets a clone of the value, so editing one does not change the other.
        /// </summary>
        public ListFilterCriteria Copy()
        {
            return new ListFilterCriteria(this, Type, IsOwn) { FieldValue = FieldValue.Clone(), IsPagePredefined = IsPagePredefined };
        }
    }
}
