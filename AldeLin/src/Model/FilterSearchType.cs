/*
 * Lists match modes and comparison operators for filter searches; BeginMatch, being first, is the
 * default value.
 */
namespace AldeLin.Model
{
    public enum FilterSearchType { BeginMatch, AnyMatch, Equal, NotEqual, Greater, GreaterOrEqual, Less, LessOrEqual, Contains}
}
