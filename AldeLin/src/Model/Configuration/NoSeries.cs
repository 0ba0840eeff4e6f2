/*
 * Holds a page and field name with a last value and an integer increment.
 */
namespace AldeLin.Model.Configuration
{
    public class NoSeries
    {
        public string PageName { get; set; }
        public string FieldName { get; set; }
        public string Last { get; set; }
        public int Increment { get; set; }
    }
}
