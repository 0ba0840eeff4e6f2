/*
 * Pairs a configuration field with a value and a way to match it. The filter constructor copies
 * the filter's value and search type, and the two-argument constructor defaults to Equal. All
 * three properties are fixed after construction.
 */
using AldeLin.Card.FieldValues;
using AldeLin.Model;
using AldeLin.Model.Configuration;

namespace AldeLin.Database
{
    public class BindableValue
    {
        public BindableValue(Field field, FilterCriteria filter)
            : this(field, filter.FieldValue, filter.SearchType) { }

        public BindableValue(Field field, IFieldValue fieldValue, FilterSearchType searchType)
        {
            Field = field;
            Value = fieldValue;
            SearchType = searchType;
        }

        public BindableValue(Field field, IFieldValue fieldValue)
            : this(field, fieldValue, FilterSearchType.Equal) { }

        public Field Field { get; private set; }

        public IFieldValue Value { get; private set; }

        public FilterSearchType SearchType { get; private set; }
    }
}
