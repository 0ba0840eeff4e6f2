/*
 * Converts a nullable int between the real, editable, visible and server filter text forms of a
 * field value. Real, server filter and editable text are parsed with int.Parse under the current
 * culture. Every output form is the plain ToString of the number, so the forms differ only in how
 * null and errors are handled. The overrides switch on comparison, equality, range and or operator
 * parsing, and the static helpers round-trip through a temporary instance.
 */
using System;
using System.Collections.Generic;
using AldeLin.Database;

namespace AldeLin.Card.FieldValues
{
    public class IntegerFieldValue : FieldValueBase<int?>
    {
        public override SpaceRemovingType SpaceRemovingNeededDuringOperationParsing
        {
            get { return SpaceRemovingType.ReplaceAll; }
        }
        protected override bool ComparisonOperatorParsingNeeded
        {
            get { return true; }
        }
        protected override bool EqualsComparisonOperatorParsingNeeded
        {
            get { return true; }
        }
        protected override bool BeetwenOperatorParsingNeeded
        {
            get { return true; }
        }
        protected override bool OrOperatorParsingNeeded
        {
            get { return true; }
        }
        public override bool IsMinValue
        {
            // Null and zero both count as the minimum value.
            get { return (RealObject == null || RealObject.Value == 0); }
        }

        public IntegerFieldValue() : base()
        {
        }
        public IntegerFieldValue(int? realObject)
            : this()
        {
            this.RealObject = realObject;
        }
        public IntegerFieldValue(IList<IExpressionPart> expressionOriginal, IList<IExpressionPart> expressionProcessed)
            : base(expressionOriginal, expressionProcessed)
        {
        }

        #region Clone

        protected override FieldValueBase<int?> CloneWithExpression(IList<IExpressionPart> expressionOriginalCloned, IList<IExpressionPart> expressionProcessedCloned)
        {
            return new IntegerFieldValue(expressionOriginalCloned, expressionProcessedCloned);
        }
        protected override FieldValueBase<int?> CloneWithRealObject()
        {
            // The clone carries only the number, since no other state is kept.
            return new IntegerFieldValue(this.RealObject);
        }

        #endregion

        #region Convert

        public override int? RealToObject(string realValue)
        {
            // Empty real text means no value rather than an error.
            if (string.IsNullOrEmpty(realValue))
            {
                return null;
            }
            else
            {
                // Accepts surrounding white space and a leading sign; text that is not a whole
                // number throws FormatException, and values outside the int range throw
                // OverflowException, e.g. 3000000000.
                return int.Parse(realValue);
            }
        }
        protected override int? EditableToObject(string editableValue, bool isFilter)
        {
            if (string.IsNullOrEmpty(editableValue))
            {
                // Empty input is accepted only for filters, where it means no value.
                if (isFilter)
                {
                    return null;
                }
                throw new FormatException("\"" + editableValue + "\" is not an integer editable value");
            }
            try
            {
                return int.Parse(editableValue);
            }
            catch(Exception)
            {
                // Any parse failure, including overflow such as 3000000000, is rethrown as
                // FormatException, so a caller sees only that one exception type.
                throw new FormatException("\"" + editableValue + "\" is not an integer editable value");
            }
        }

        protected override int? ServerFilterToObject(string serverFilterValue)
        {
            // Server filter text follows the same rules as real text, so empty text gives null.
            return RealToObject(serverFilterValue);
        }
        protected override string ObjectToRealValue(int? realObject, bool returnNull)
        {
            if (realObject.HasValue)
            {
                return realObject.Value.ToString();
            }
            else if (returnNull)
            {
                // returnNull decides whether a missing value becomes null or an empty string.
                return null;
            }
            else
            {
                return string.Empty;
            }
        }
        protected override string ObjectToEditable(int? realObject)
        {
            if (realObject.HasValue)
            {
                return realObject.Value.ToString();
            }
            else
            {
                return string.Empty;
            }
        }
        protected override string ObjectToVisible(int? realObject, bool withoutNewLines)
        {
            if (realObject.HasValue)
            {
                return realObject.Value.ToString();
            }
            else
            {
                return string.Empty;
            }
        }
        protected override string ObjectToServerFilter(int? realObject, bool isReport, bool isFilter)
        {
            // isReport and isFilter do not change the output here, unlike the decimal version.
            if (realObject.HasValue)
            {
                return realObject.Value.ToString();
            }
            else
            {
                return string.Empty;
            }
        }
        public override void SetToMinValue()
        {
            // Stores zero, which IsMinValue then reports as the minimum.
            this.RealObject = 0;
        }
        #endregion
        protected override FieldValueBase<int?> CreateByEditable(string editableValue)
        {
            // A fresh instance is filled from the edited text with isFilter set to false.
            IntegerFieldValue integerValue = new IntegerFieldValue();
            integerValue.SetEditable(editableValue, false);
            return integerValue;
        }
        protected override FieldValueBase<int?> CreateByReal(string realValue)
        {
            IntegerFieldValue integerValue = new IntegerFieldValue();
            integerValue.SetReal(realValue, false);
            return integerValue;
        }
        protected override FieldValueBase<int?> CreateByServerFilter(string serverFilterValue)
        {
            IntegerFieldValue integerValue = new IntegerFieldValue();
            integerValue.SetServerFilter(serverFilterValue);
            return integerValue;
        }
        public static string IntegerToRealValue(int? integerValue)
        {
            // Goes through a temporary instance so the result matches the instance's real form,
            // e.g. 42 gives its ToString text.
            return new IntegerFieldValue(integerValue).GetReal();
        }
        public static int? RealValueToInteger(string realValue)
        {
            IntegerFieldValue integerValue = new IntegerFieldValue();
            integerValue.SetReal(realValue, false);
            return integerValue.RealObject;
        }
    }
}
