/*
 * Plain property bag describing one condition: page and field names, a source field, a filter type
 * and value, and an optional relation number.
 */
namespace AldeLin.Model.AldeLinConfiguration
{
    public class AldeLinCondition
    {
        public string PageName { get; set; }
        public string FieldName { get; set; }
        public string SourceFieldName { get; set; }
        public string FilterType { get; set; }
        public string FilterValue { get; set; }
        public int? RelationNo { get; set; }
    }
}
