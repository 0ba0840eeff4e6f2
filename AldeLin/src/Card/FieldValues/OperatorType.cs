/*
 * Comparison and logical operators of an expression part; NotEqual comes first and is the zero
 * default.
 */
namespace AldeLin.Card.FieldValues
{
    public enum OperatorType
    {
        NotEqual,
        Equal,
        Between,
        LessThen,
        LessThenOrEqual,
        GreaterThen,
        GreaterThenOrEqual,
        Or,
        And
    }
}
