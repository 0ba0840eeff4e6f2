/*
 * Holds one token of a parsed field expression over a value type T: an operator, a typed field
 * value, or a bare field marker. Operator symbols are mapped to an OperatorType when a part is
 * built from text. Clone copies a part and calls Clone on its field value instead of sharing the
 * reference.
 */
using System;
using AldeLin.Card.FieldValues;

namespace AldeLin.Card.FieldValues
{
    public class ExpressionPart<T> : IExpressionPart
    {
        public ExpressionPartType Type { get; private set; }
        public OperatorType OperatorType { get; private set; }
        public string OriginalOperator { get; private set; }
        public FieldValueBase<T> FieldValue { get; private set; }
        /// <summary>
        /// Exposes the typed value through the non-generic interface so callers can handle parts
        /// without knowing T.
        /// </summary>
        IFieldValue IExpressionPart.FieldValue { get { return FieldValue; } }

        #region Constructors

        public ExpressionPart()
        {
            // The default part marks the field itself; Clone also starts from this constructor but
            // overwrites every property.
            this.Type = ExpressionPartType.Field;
        }

        public ExpressionPart(OperatorType opType)
        {
            this.Type = ExpressionPartType.Operator;
            this.OperatorType = opType;
        }

        public ExpressionPart(string op)
            : this(ExpressionPart<T>.OperatorValueToType(op))
        {
            // Keeps the symbol as typed alongside the mapped OperatorType.
            this.OriginalOperator = op;
        }

        public ExpressionPart(FieldValueBase<T> fieldValue)
        {
            this.Type = ExpressionPartType.Value;
            this.FieldValue = fieldValue;
        }

        #endregion

        #region Public methods

        public IExpressionPart Clone()
        {
            // A null field value stays null; otherwise the copy gets the result of the value's own
            // Clone.
            return new ExpressionPart<T>()
            {
                Type = this.Type,
                OperatorType = this.OperatorType,
                OriginalOperator = this.OriginalOperator,
                FieldValue = this.FieldValue == null ? null : (FieldValueBase<T>)this.FieldValue.Clone()
            };
        }

        #endregion

        #region Private methods

        private static OperatorType OperatorValueToType(string op)
        {
            // Matches exact symbols only, with no trimming, e.g. '..' maps to Between and '|' to
            // Or; anything else, including a symbol with surrounding spaces, throws.
            if (op == "=")
            {
                return OperatorType.Equal;
            }
            else if (op == "<>")
            {
                return OperatorType.NotEqual;
            }
            else if (op == "..")
            {
                return OperatorType.Between;
            }
            else if (op == ">")
            {
                return OperatorType.GreaterThen;
            }
            else if (op == ">=")
            {
                return OperatorType.GreaterThenOrEqual;
            }
            else if (op == "<")
            {
                return OperatorType.LessThen;
            }
            else if (op == "<=")
            {
                return OperatorType.LessThenOrEqual;
            }
            else if (op == "|")
            {
                return OperatorType.Or;
            }
            else
            {
                throw new Exception("Invalid operator found: " + op);
            }

        }

        #endregion
    }
}
