/*
 * Filter criterion on one named field with a value, passing the search type to the base class.
 */
namespace AldeLin.Model
{
    public class FilterCriteriaCommon : FilterCriteriaBase
    {
        public string FieldName { get; private set; }
        public string Value { get; set; }

        /// <summary>
        /// Leaving out the search type makes it FilterSearchType.Equal.
        /// </summary>
        public FilterCriteriaCommon(string field, string value) : this(field, value, FilterSearchType.Equal) { }
        public FilterCriteriaCommon(string field, string value, FilterSearchType searchType) : base(searchType) 
        {
            FieldName = field;
            Value = value;
        }
    }
}
