/*
 * Declares an empty formatter class that has only a parameterless constructor.
 */
namespace AldeLin.Utils.ValueFormatter
{
    public class FilterValueFormatter
    {
        public FilterValueFormatter()
        {
        }
    }
}
