/*
 * Lists field classes: normal, flow field and flow filter.
 */
namespace AldeLin.Model.Configuration
{
    public enum FieldClass { Normal, FlowField, FlowFilter }
}
