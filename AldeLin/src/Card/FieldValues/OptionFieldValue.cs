/*
 * Holds a choice from a list of options as that option's position in the list (an int?), and
 * converts it to and from three string forms: the option's Value, its Caption, and its Index.
 * Every constructor shares one options list, and the clone and create methods hand that same list
 * to each new instance, so positions stay valid across copies. The parsing flags allow only
 * equality and "or" expressions in filters, with no ordering comparisons or ranges. An empty
 * string parses to null, and an unknown string throws FormatException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Database;
using AldeLin.Model.Configuration;

namespace AldeLin.Card.FieldValues
{
    public class OptionFieldValue : FieldValueBase<int?>
    {
        private IList<Option> _Options;
        /// <summary>
        /// Set once in the constructor from the captions and returned unchanged by
        /// SpaceRemovingNeededDuringOperationParsing.
        /// </summary>
        SpaceRemovingType _SpaceRemovingType;


        public override SpaceRemovingType SpaceRemovingNeededDuringOperationParsing
        {
            get { return this._SpaceRemovingType; }
        }
        protected override bool ComparisonOperatorParsingNeeded
        {
            get { return false; }
        }
        protected override bool EqualsComparisonOperatorParsingNeeded
        {
            get { return true; }
        }
        protected override bool BeetwenOperatorParsingNeeded
        {
            get { return false; }
        }
        protected override bool OrOperatorParsingNeeded
        {
            get { return true; }
        }

        public override bool IsMinValue
        {
            // The minimum is the first option (position 0), which is the value SetToMinValue
            // assigns.
            get { return RealObject != null && RealObject.Value == 0; }
        }

        public OptionFieldValue(IList<Option> options)
        {
            this._Options = options;
            // If any caption has leading or trailing whitespace, TrimIfApostrophed is chosen;
            // otherwise Trim. For example, captions "A" and " B" give TrimIfApostrophed.
            this._SpaceRemovingType = _Options.Any(a => a.Caption.Trim().Length != a.Caption.Length) ? SpaceRemovingType.TrimIfApostrophed : SpaceRemovingType.Trim;
        }

        public OptionFieldValue(int? realObject, IList<Option> options)
            : this(options)
        {
            RealObject = realObject;
        }

        public OptionFieldValue(IList<IExpressionPart> expressionOriginal, IList<IExpressionPart> expressionProcessed, IList<Option> options)
            : this(options)
        {
            ExpressionOriginal = expressionOriginal;
            ExpressionProcessed = expressionProcessed;
        }

        protected override FieldValueBase<int?> CloneWithExpression(IList<IExpressionPart> expressionOriginalCloned, IList<IExpressionPart> expressionProcessedCloned)
        {
            return new OptionFieldValue(expressionOriginalCloned, expressionProcessedCloned, this._Options);
        }

        protected override FieldValueBase<int?> CloneWithRealObject()
        {
            return new OptionFieldValue(this.RealObject, this._Options);
        }

        public override int? RealToObject(string realValue)
        {
            if (string.IsNullOrEmpty(realValue)) return null;
            // The match is on Value, and the first match wins. The result is the option's position
            // in the list, not its Index property.
            var option = _Options.FirstOrDefault(o => o.Value == realValue);
            if (option == null)
            {
                throw new FormatException("\"" + realValue + "\" is not an option real value");
            }
            return _Options.IndexOf(option);
        }

        protected override int? EditableToObject(string editableValue, bool isFilter)
        {
            if (string.IsNullOrEmpty(editableValue)) return null;
            // Captions are compared exactly and case-sensitively. The longest-first order only
            // decides which option is tried first. The returned number is still the position in
            // the unsorted list.
            var options = this._Options.OrderByDescending(o => o.Caption.Length).ToArray();
            for (var i = 0; i < options.Count(); i++)
            {
                if (editableValue == options[i].Caption)
                {
                    return _Options.IndexOf(options[i]);
                }
            }
            throw new FormatException("\"" + editableValue + "\" is not an option editable value");
        }

        protected override int? ServerFilterToObject(string serverFilterValue)
        {
            if (string.IsNullOrEmpty(serverFilterValue)) return null;
            // Convert.ToInt32 throws for non-numeric text. The number is matched against
            // Option.Index, and its list position is returned. For example, with Index values 5
            // and 7, "7" gives 1.
            var index = Convert.ToInt32(serverFilterValue);
            var option = _Options.FirstOrDefault(o => o.Index == index);
            if (option == null)
            {
                throw new FormatException("\"" + serverFilterValue + "\" is not an option index");
            }
            return _Options.IndexOf(option);
        }

        protected override string ObjectToRealValue(int? realObject, bool returnNull)
        {
            // The position must be inside the list, or the indexer throws. For a null value,
            // returnNull chooses between returning null and an empty string.
            if (realObject != null) return _Options[realObject.Value].Value;
            if (returnNull) return null;
            return string.Empty;
        }

        protected override string ObjectToEditable(int? realObject)
        {
            return ObjectToVisible(realObject, false);
        }

        protected override string ObjectToVisible(int? realObject, bool withoutNewLines)
        {
            if (realObject != null)
            {
                return _Options[realObject.Value].Caption;
            }
            return string.Empty;
        }

        protected override string ObjectToServerFilter(int? realObject, bool isReport, bool isFilter)
        {
            if (realObject != null)
            {
                // Writes the option's Index, not its position, so ServerFilterToObject can map it
                // back to the same position.
                return _Options[realObject.Value].Index.ToString();
            }
            return string.Empty;
        }

        protected override FieldValueBase<int?> CreateByEditable(string editableValue)
        {
            // Each Create method parses into a new instance built on the same options list,
            // leaving this instance untouched.
            var fieldValue = new OptionFieldValue(this._Options);
            fieldValue.SetEditable(editableValue, false);
            return fieldValue;
        }

        protected override FieldValueBase<int?> CreateByReal(string realValue)
        {
            var fieldValue = new OptionFieldValue(this._Options);
            fieldValue.SetReal(realValue, false);
            return fieldValue;
        }

        protected override FieldValueBase<int?> CreateByServerFilter(string serverFilterValue)
        {
            var fieldValue = new OptionFieldValue(this._Options);
            fieldValue.SetServerFilter(serverFilterValue);
            return fieldValue;
        }

        public override void SetToMinValue()
        {
            // With an empty list, RealObject keeps its current value, because position 0 would not
            // exist.
            if (_Options.Count > 0)
            {
                RealObject = 0;
            }
        }
    }
}
