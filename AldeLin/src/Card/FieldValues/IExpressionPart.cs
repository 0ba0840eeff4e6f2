/*
 * An expression part exposes its kind, its operator as an enum and as original text, its field
 * value, and a Clone.
 */
namespace AldeLin.Card.FieldValues
{
    public interface IExpressionPart
    {
        ExpressionPartType Type { get; }
        OperatorType OperatorType { get; }
        string OriginalOperator { get; }
        IFieldValue FieldValue { get; }

        IExpressionPart Clone();
    }
}
