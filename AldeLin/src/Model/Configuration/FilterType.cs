/*
 * Lists filter value sources: a field, a filter or a constant.
 */
namespace AldeLin.Model.Configuration
{
    public enum FilterType { Field, Filter, Const }
}
