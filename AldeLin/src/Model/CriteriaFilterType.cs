/*
 * Lists criteria filter kinds; Undefined comes first, so it is the enum's default value.
 */
namespace AldeLin.Model
{
    public enum CriteriaFilterType { Undefined, Field, Filter, Const}
}
