/*
 * Kinds of parts in a field expression: operator, literal value, or field reference.
 */
namespace AldeLin.Card.FieldValues
{
    public enum ExpressionPartType
    {
        Operator,
        Value,
        Field
    }
}
