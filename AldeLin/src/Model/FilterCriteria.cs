using System;
using AldeLin.Card.FieldValues;
using AldeLin.Model.Configuration;

namespace AldeLin.Model
{
    /// <summary>
    /// A filter on a configured field. FilterType stays Undefined unless the criteria comes from a
    /// relation filter; only Filter-type criteria (filter expressions) are not field filters.
    /// </summary>
    public class FilterCriteria : FilterCriteriaBase
    {
        public Field Field { get; private set; }
        public IFieldValue FieldValue { get; set; }
        public CriteriaFilterType FilterType { get; private set; }
        public bool IsLastModifiedDate { get; private set; }

        public bool IsFieldFilter
        {
            get { return FilterType != CriteriaFilterType.Filter; }
        }

        public FilterCriteria(Field field, IFieldValue fieldValue) : this(field, fieldValue, FilterSearchType.Equal) { }
        public FilterCriteria(Field field, IFieldValue fieldValue, FilterSearchType searchType) : base(searchType)
        {
            Field = field;
            FieldValue = fieldValue;
        }

        /// <summary>
        /// FilterType has no Undefined member, so it is mapped to CriteriaFilterType by name.
        /// </summary>
        public FilterCriteria(Field field, IFieldValue fieldValue, FilterSearchType searchType, bool isLastModifiedDate, FilterType filterType)
            : this(field, fieldValue, searchType, isLastModifiedDate, (CriteriaFilterType)Enum.Parse(typeof(CriteriaFilterType), filterType.ToString())) { }

        protected FilterCriteria(Field field, IFieldValue fieldValue, FilterSearchType searchType, bool isLastModifiedDate, CriteriaFilterType filterType)
            : this(field, fieldValue, searchType)
        {
            IsLastModifiedDate = isLastModifiedDate;
            FilterType = filterType;
        }

        /// <summary>
        /// The value is sent in its real form.
        /// </summary>
        public FilterCriteriaCommon ToCommon()
        {
            return new FilterCriteriaCommon(Field.Name, FieldValue.GetReal(), SearchType);
        }
    }
}
