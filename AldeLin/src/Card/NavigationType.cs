/*
 * Record navigation steps: first, previous, next and last.
 */
namespace AldeLin.Card
{
    public enum NavigationType
    {
        First,
        Prev,
        Next,
        Last
    }
}
