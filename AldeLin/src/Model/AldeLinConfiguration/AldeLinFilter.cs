/*
 * Extends a condition with a destination field and a comparison type; the copying constructor
 * builds a filter from an existing condition.
 */
namespace AldeLin.Model.AldeLinConfiguration
{
    public class AldeLinFilter : AldeLinCondition
    {
        public string DestFieldName { get; set; }
        public string ComparisonType { get; set; }

        public AldeLinFilter()
        { }

        /// <summary>
        /// Copies all six inherited properties, while DestFieldName and ComparisonType stay null. A
        /// null condition throws NullReferenceException.
        /// </summary>
        public AldeLinFilter(AldeLinCondition condition)
        {
            PageName = condition.PageName;
            FieldName = condition.FieldName;
            SourceFieldName = condition.SourceFieldName;
            FilterType = condition.FilterType;
            FilterValue = condition.FilterValue;
            RelationNo = condition.RelationNo;
        }
    }
}
