/*
 * How a flow-field list opens: without scrolling, with scrolling, or scrolling or replacing.
 */
namespace AldeLin.Card
{
    public enum FlowFieldListOpenType
    {
        NoScroll,
        WithScroll,
        WithScrollOrReplace
    }
}
