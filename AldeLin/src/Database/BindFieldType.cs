/*
 * Purpose of a bound database field: value, filtering or where clause.
 */
namespace AldeLin.Database
{
    public enum BindFieldType
    {
        ForValue,
        ForFiltering,
        ForWhere,
    }
}
