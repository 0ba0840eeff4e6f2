/*
 * Holds the search type shared by filter criteria and card items, set when constructed.
 */
using AldeLin.Card.FieldValues;
using AldeLin.Model.Configuration;

namespace AldeLin.Model
{
    public class FilterCriteriaBase
    {
        public FilterSearchType SearchType { get; set; }

        public FilterCriteriaBase(FilterSearchType searchType)
        {
            SearchType = searchType;
        }
    }
}
