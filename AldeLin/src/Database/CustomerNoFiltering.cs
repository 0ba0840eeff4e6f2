/*
 * Four customer-number filtering choices; Filter is the zero default.
 */
namespace AldeLin.Database
{
    public enum CustomerNoFiltering
    {
        Filter,
        NoFilter,
        Set,
        DoesNotMatchSpecified
    }
}
