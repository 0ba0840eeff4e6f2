/*
 * Stores text unchanged: each input form passes the string through, and each output form returns
 * it with null mapped to "" unless returnNull asks for null. Filters are parsed for comparison and
 * or operators but not between, with TrimIfApostrophed spacing. The empty string is the minimum,
 * so "" counts as neither filled nor having a value. Factory methods build one part per parsed
 * filter value.
 */
using AldeLin.Database;
using AldeLin.Utils;
using System;
using System.Collections.Generic;

namespace AldeLin.Card.FieldValues
{
    /// <summary>
    /// Represents a NAV Text Field in our framework
    /// </summary>
    public class TextFieldValue : FieldValueBase<String>
    {
        /// <summary>
        /// In this mode, GetStringWithExpression puts a space beside an operator only when the
        /// adjacent value is surrounded by apostrophes.
        /// </summary>
        public override SpaceRemovingType SpaceRemovingNeededDuringOperationParsing
        {
            get { return SpaceRemovingType.TrimIfApostrophed; }
        }
        protected override bool ComparisonOperatorParsingNeeded
        {
            get { return true; }
        }
        protected override bool EqualsComparisonOperatorParsingNeeded
        {
            get { return true; }
        }
        /// <summary>
        /// A ".." filter is never turned into a range for text.
        /// </summary>
        protected override bool BeetwenOperatorParsingNeeded
        {
            get { return false; }
        }
        protected override bool OrOperatorParsingNeeded
        {
            get { return true; }
        }
        /// <summary>
        /// Same result as HasValue: false for null or "", true for other text or a stored
        /// expression.
        /// </summary>
        public override bool IsFilled
        {
            get { return base.IsNull || IsMinValue ? false : true; }
        }
        /// <summary>
        /// Only "" is the minimum; null is not.
        /// </summary>
        public override bool IsMinValue
        {
            get { return RealObject != null && RealObject.Length == 0 ? true : false; }
        }

        public TextFieldValue()
            : base()
        {
        }

        public TextFieldValue(string realObject)
            : base()
        {
            RealObject = realObject;
        }

        public TextFieldValue(IList<IExpressionPart> expressionOriginal, IList<IExpressionPart> expressionProcessed)
            : base(expressionOriginal, expressionProcessed)
        {
        }

        protected override FieldValueBase<string> CloneWithExpression(IList<IExpressionPart> expressionOriginalCloned, IList<IExpressionPart> expressionProcessedCloned)
        {
            return new TextFieldValue(expressionOriginalCloned, expressionProcessedCloned);
        }

        protected override FieldValueBase<string> CloneWithRealObject()
        {
            return new TextFieldValue(RealObject);
        }

        public override string RealToObject(string realValue)
        {
            return realValue;
        }

        protected override string EditableToObject(string editableValue, bool isFilter)
        {
            return editableValue;
        }

        protected override string ServerFilterToObject(string serverFilterValue)
        {
            return serverFilterValue;
        }

        /// <summary>
        /// returnNull chooses null or "" for a null object; any other string, "" included, comes
        /// back unchanged.
        /// </summary>
        protected override string ObjectToRealValue(string realObject, bool returnNull)
        {
            var returnValue = realObject;
            if (realObject == null)
            {
                if (returnNull)
                {
                    returnValue = null;
                }
                else
                {
                    returnValue = String.Empty;
                }
            }

            return returnValue;
        }

        protected override string ObjectToEditable(string realObject)
        {
            return ObjectToRealValue(realObject, false);
        }

        /// <summary>
        /// With withoutNewLines set, the text passes through StringHelper.RemoveNewLine.
        /// </summary>
        protected override string ObjectToVisible(string realObject, bool withoutNewLines)
        {
            string returnValue = ObjectToRealValue(realObject, false);

            if (withoutNewLines == false)
            {
                return returnValue;
            }
            else
            {
                return StringHelper.RemoveNewLine(returnValue);
            }
        }

        /// <summary>
        /// isReport and isFilter make no difference for text.
        /// </summary>
        protected override string ObjectToServerFilter(string realObject, bool isReport, bool isFilter)
        {
            return ObjectToRealValue(realObject, false);
        }

        public override void SetToMinValue()
        {
            RealObject = string.Empty;
        }

        /// <summary>
        /// Editable and real parts are converted with isFilter false, so a value inside a filter is
        /// taken literally.
        /// </summary>
        protected override FieldValueBase<string> CreateByEditable(string editableValue)
        {
            TextFieldValue tfv = new TextFieldValue();
            tfv.SetEditable(editableValue, false);
            return tfv;
        }

        protected override FieldValueBase<string> CreateByReal(string realValue)
        {
            TextFieldValue tfv = new TextFieldValue();
            tfv.SetReal(realValue, false);
            return tfv;
        }

        /// <summary>
        /// SetServerFilter always treats its input as a filter, so each part built here goes
        /// through comparison and or parsing again.
        /// </summary>
        protected override FieldValueBase<string> CreateByServerFilter(string serverFilterValue)
        {
            TextFieldValue tfv = new TextFieldValue();
            tfv.SetServerFilter(serverFilterValue);
            return tfv;
        }
    }
}
