/*
 * Marks a date or time as an explicit value or as Now.
 */
namespace AldeLin.Card.FieldValues
{
    public enum DateOrTimeRealObjectType
    {
        Value,
        Now
    }
}
