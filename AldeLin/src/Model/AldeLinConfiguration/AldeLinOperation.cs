/*
 * Data holder for one operation on a page field, with the same page, field, relation and filter
 * values as a condition, plus an operation type and a destination field.
 */
namespace AldeLin.Model.AldeLinConfiguration
{
    public class AldeLinOperation
    {
        public string PageName { get; set; }
        public string FieldName { get; set; }
        public int? RelationNo { get; set; }
        public string OperationType { get; set; }
        public string DestFieldName { get; set; }
        public string SourceFieldName { get; set; }
        public string FilterValue { get; set; }
        public string FilterType { get; set; }
    }
}
