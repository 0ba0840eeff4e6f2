/*
 * Models a field whose content is never carried. Each input form maps null or "" to null and any
 * other string to String.Empty, and each output form is an empty string. All operator-parsing
 * flags are false, so filter input is never turned into an expression. Clone and factory methods
 * return new empty instances, and IsMinValue is always false, so HasValue follows IsNull alone.
 */
using System;
using System.Collections.Generic;

namespace AldeLin.Card.FieldValues
{
    /// <summary>
    /// Represents a NAV Blob Field in our framework
    /// </summary>
    internal class BlobFieldValue : FieldValueBase<String>
    {
        /// <summary>
        /// SetRealObject passes this mode to ExpressionParser.ReplaceSpaces before the final
        /// conversion of a filter string.
        /// </summary>
        public override Database.SpaceRemovingType SpaceRemovingNeededDuringOperationParsing
        {
            get { return Database.SpaceRemovingType.ReplaceAll; }
        }
        /// <summary>
        /// With this flag and the next three false, SetRealObject skips comparison, between and or
        /// parsing.
        /// </summary>
        protected override bool ComparisonOperatorParsingNeeded
        {
            get { return false; }
        }
        protected override bool EqualsComparisonOperatorParsingNeeded
        {
            get { return false; }
        }
        protected override bool BeetwenOperatorParsingNeeded
        {
            get { return false; }
        }
        protected override bool OrOperatorParsingNeeded
        {
            get { return false; }
        }
        public override bool IsMinValue
        {
            get { return false; }
        }
        /// <summary>
        /// False makes GetVisible show an empty string for a null value, not the not-available
        /// text.
        /// </summary>
        public override bool IsNotAvailableVisibleValueEnabled
        {
            get { return false; }
        }
        
        protected override FieldValueBase<string> CloneWithExpression(IList<IExpressionPart> expressionOriginalCloned, IList<IExpressionPart> expressionProcessedCloned)
        {
            return new BlobFieldValue();
        }

        /// <summary>
        /// The copy starts with RealObject null, so a source holding String.Empty yields a clone
        /// whose IsNull is true.
        /// </summary>
        protected override FieldValueBase<string> CloneWithRealObject()
        {
            return new BlobFieldValue();
        }

        /// <summary>
        /// Keeps only whether content existed: "abc" gives String.Empty, so IsNull turns false
        /// while the text itself is dropped.
        /// </summary>
        public override string RealToObject(string realValue)
        {
            if (String.IsNullOrEmpty(realValue))
            {
                return null;
            }
            else
            {
                return String.Empty;
            }
        }

        protected override string EditableToObject(string editableValue, bool isFilter)
        {
            if (String.IsNullOrEmpty(editableValue))
            {
                return null;
            }
            else
            {
                return String.Empty;
            }
        }

        protected override string ServerFilterToObject(string serverFilterValue)
        {
            if (String.IsNullOrEmpty(serverFilterValue))
            {
                return null;
            }
            else
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Always "", even when returnNull is true, so GetRealNullable gives "" and any two blob
        /// values compare equal and hash alike.
        /// </summary>
        protected override string ObjectToRealValue(string realObject, bool returnNull)
        {
            return string.Empty;
        }

        protected override string ObjectToEditable(string realObject)
        {
            return string.Empty;
        }

        protected override string ObjectToVisible(string realObject, bool withoutNewLines)
        {
            return string.Empty;
        }

        protected override string ObjectToServerFilter(string realObject, bool isReport, bool isFilter)
        {
            return string.Empty;
        }

        public override void SetToMinValue()
        {
        }

        protected override FieldValueBase<string> CreateByEditable(string editableValue)
        {
            return new BlobFieldValue();
        }

        protected override FieldValueBase<string> CreateByReal(string realValue)
        {
            return new BlobFieldValue();
        }

        protected override FieldValueBase<string> CreateByServerFilter(string serverFilterValue)
        {
            return new BlobFieldValue();
        }
    }
}
