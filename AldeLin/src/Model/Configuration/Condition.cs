
/*
 * Links a source field to a filter value and a filter type.
 */
namespace AldeLin.Model.Configuration
{
    public class Condition
    {
		public Field SourceField { get; set; }
		public string FilterValue { get; set; }
        public FilterType FilterType { get; set; }
    }
}
