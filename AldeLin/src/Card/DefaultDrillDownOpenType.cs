/*
 * What a drill-down opens by default; None is the zero value.
 */
namespace AldeLin.Card
{
    public enum DefaultDrillDownOpenType
    {
        None,
        Card,
        List,
        Report
    }
}
