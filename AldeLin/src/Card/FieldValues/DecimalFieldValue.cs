/*
 * Converts a nullable double between the text forms a field value uses: a culture-fixed real form,
 * a current-culture editable form, a display form and a server filter form. Real text is always
 * read and written with the en-US culture, while editable and visible text follow the current
 * culture. Two decimal-place counts drive both the check on typed input and the display format;
 * they default to -1, and instances built from real or server filter text keep that default. A
 * static separator, when set, swaps the decimal point in server filter text in both directions.
 */
using System;
using System.Collections.Generic;
using AldeLin.Database;
using System.Globalization;

namespace AldeLin.Card.FieldValues
{
    public class DecimalFieldValue : FieldValueBase<double?>
    {
        private static CultureInfo __EnglishCulture = new CultureInfo("en-US");
        /// <summary>
        /// Custom format of 0. followed by many optional digits: it prints fixed-point with no
        /// exponent or group separators and drops trailing zeros, e.g. 1e-5 gives 0.00001 and 2.50
        /// gives 2.5.
        /// </summary>
        public const string DoubleFixedPoint = "0.###################################################################################################################################################################################################################################################################################################################################################";

        /// <summary>
        /// When non-empty, this text stands in for the decimal point in server filter strings;
        /// ServerFilterToObject maps it back to a point and ObjectToServerFilter maps a point to
        /// it.
        /// </summary>
        public static string UP_FILTER_SEPARATOR { get; set; }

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
            // Null counts as the minimum as well as zero, so an empty field and 0 both report
            // true.
            get { return (RealObject == null || RealObject.Value == 0); }
        }

        /// <summary>
        /// Minimum decimal places shown, padded with zeros; -1 means unset, and only values above
        /// zero affect display.
        /// </summary>
        int _FirstDecimalPlacesNumber = -1;
        /// <summary>
        /// Maximum decimal places: at 0 or more it caps the fraction digits of editable input, and
        /// above zero it shapes the display format; -1 turns both off.
        /// </summary>
        int _SecondDecimalPlaceNumber = -1;

        public DecimalFieldValue()
            : base()
        {
        }
        public DecimalFieldValue(double? realObject)
            : this()
        {
            this.RealObject = realObject;
        }
        public DecimalFieldValue(int firstDecimalPlaceNumber, int secondDecimalPlaceNumber)
            : this(firstDecimalPlaceNumber, secondDecimalPlaceNumber, null)
        {
        }
        public DecimalFieldValue(int firstDecimalPlaceNumber, int secondDecimalPlaceNumber, double? realObject)
            : this(realObject)
        {
            _FirstDecimalPlacesNumber = firstDecimalPlaceNumber;
            _SecondDecimalPlaceNumber = secondDecimalPlaceNumber;
        }
        public DecimalFieldValue(IList<IExpressionPart> expressionOriginal, IList<IExpressionPart> expressionProcessed)
            : base(expressionOriginal, expressionProcessed)
        {
        }

        #region Clone

        protected override FieldValueBase<double?> CloneWithExpression(IList<IExpressionPart> expressionOriginalCloned, IList<IExpressionPart> expressionProcessedCloned)
        {
            return new DecimalFieldValue(expressionOriginalCloned, expressionProcessedCloned);
        }
        protected override FieldValueBase<double?> CloneWithRealObject()
        {
            // Keeps the decimal place settings so the clone validates and formats like this
            // instance; clones built from expressions do not carry them.
            return new DecimalFieldValue(this._FirstDecimalPlacesNumber, this._SecondDecimalPlaceNumber, this.RealObject);
        }

        #endregion

        #region Convert

        public override double? RealToObject(string realValue)
        {
            if (string.IsNullOrEmpty(realValue))
            {
                return null;
            }
            else
            {
                // Uses en-US parsing, so '.' is the decimal point and ',' may appear as a group
                // separator, e.g. 1,234.5 gives 1234.5; text that cannot be parsed throws
                // FormatException.
                return double.Parse(realValue, __EnglishCulture);
            }
        }
        protected override double? EditableToObject(string editableValue, bool isFilter)
        {
            if (string.IsNullOrEmpty(editableValue))
            {
                // Empty input is allowed only while editing a filter, where it means no value;
                // otherwise it is rejected.
                if (isFilter)
                {
                    return null;
                }
                throw new FormatException("\"" + editableValue + "\" is not a decimal editable value");
            }
            // Counts fraction digits by splitting on the current culture's decimal separator, e.g.
            // with a limit of 2 in en-US, 1.234 has three digits and is rejected; text without a
            // separator passes this check.
            if (_SecondDecimalPlaceNumber >= 0)
            {
                string[] decimalParts = editableValue.Split(Convert.ToChar(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator));
                if (decimalParts.Length == 2 && decimalParts[1].Length > _SecondDecimalPlaceNumber)
                {
                    throw new FormatException();
                }
            }
            double doubleWithoutError;
            // Only a leading sign and a decimal point are accepted, so group separators, spaces
            // and exponents fail, e.g. 1,000 in en-US throws.
            if (double.TryParse(editableValue, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out doubleWithoutError))
            {
                return doubleWithoutError;
            }
            else
            {
                throw new FormatException("\"" + editableValue + "\" is not a decimal editable value");
            }
        }

        protected override double? ServerFilterToObject(string serverFilterValue)
        {
            if (!string.IsNullOrEmpty(UP_FILTER_SEPARATOR) && !string.IsNullOrEmpty(serverFilterValue))
            {
                // Turns the configured separator back into a point before en-US parsing, e.g. with
                // separator ',' the text 3,5 becomes 3.5 rather than being read as 35.
                serverFilterValue = serverFilterValue.Replace(UP_FILTER_SEPARATOR, __EnglishCulture.NumberFormat.NumberDecimalSeparator);
            }
            return RealToObject(serverFilterValue);
        }
        protected override string ObjectToRealValue(double? realObject, bool returnNull)
        {
            if (realObject.HasValue)
            {
                // Real form example: 1234.5 gives 1234.5 with no group separator; a null gives
                // null or empty text depending on returnNull.
                return ((double)realObject).ToString(DoubleFixedPoint, __EnglishCulture);
            }
            else if (returnNull)
            {
                return null;
            }
            else
            {
                return string.Empty;
            }
        }
        protected override string ObjectToEditable(double? realObject)
        {
            if (realObject.HasValue)
            {
                // Same digits as the real form but in the current culture, e.g. 1.5 becomes 1,5
                // under a culture whose decimal separator is a comma.
                return ((double)realObject).ToString(DoubleFixedPoint);
            }
            else
            {
                return string.Empty;
            }
        }
        protected override string ObjectToVisible(double? realObject, bool withoutNewLines)
        {
            if (realObject.HasValue)
            {
                // Builds a custom format of firstDecimalPlaces zeros followed by enough '#' to
                // reach secondDecimalPlaces, e.g. 2 and 4 give 0.00## so 1.5 shows 1.50 and
                // 1.23456 shows 1.2346, 0 and 2 give 0.##, and 3 and 1 give 0.000.
                if (_FirstDecimalPlacesNumber > 0 || _SecondDecimalPlaceNumber > 0)
                {
                    string firstDecimalPlace = new string('0', _FirstDecimalPlacesNumber);
                    string secondDecimalPlace = new string('#', _SecondDecimalPlaceNumber);
                    string decimalFormat = "0." + firstDecimalPlace + secondDecimalPlace.Remove(0, _FirstDecimalPlacesNumber < _SecondDecimalPlaceNumber ? _FirstDecimalPlacesNumber : _SecondDecimalPlaceNumber);
                    return ((double)realObject).ToString(decimalFormat);
                }
                else
                {
                    // Without decimal places, formats with group separators and two rounded
                    // decimals, then strips trailing zeros and a dangling separator, e.g. in en-US
                    // 1234.5 gives 1,234.50 then 1,234.5, and 100 gives 100.00 then 100.
                    string visibleValue = ((double)realObject).ToString("N2");
                    while (visibleValue.EndsWith("0"))
                    {
                        visibleValue = visibleValue.Substring(0, visibleValue.Length - 1);
                    }
                    if (visibleValue.EndsWith(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator))
                    {
                        visibleValue = visibleValue.Substring(0, visibleValue.Length - 1);
                    }
                    return visibleValue;
                }
            }
            else
            {
                return string.Empty;
            }
        }
        protected override string ObjectToServerFilter(double? realObject, bool isReport, bool isFilter)
        {
            // Report values that are not filters get the fixed-point real form, with empty text
            // for null.
            if (isReport && !isFilter)
            {
                return ObjectToRealValue(realObject, false);
            }
            if (!realObject.HasValue)
            {
                return string.Empty;
            }
            // The G format can switch to exponent notation for very small or large values, e.g.
            // 0.00001 gives 1E-05.
            string s = ((double)realObject).ToString("G", __EnglishCulture);
            if (string.IsNullOrEmpty(UP_FILTER_SEPARATOR))
            {
                return s;
            }
            // With a comma as the separator, 3.5 is sent as 3,5.
            return s.Replace(__EnglishCulture.NumberFormat.NumberDecimalSeparator, UP_FILTER_SEPARATOR);
        }
        public override void SetToMinValue()
        {
            this.RealObject = 0;
        }
        #endregion
        protected override FieldValueBase<double?> CreateByEditable(string editableValue)
        {
            // Passes the decimal place settings on, so the new value gets the same fraction-digit
            // check on edited text.
            DecimalFieldValue decimalFieldValue = new DecimalFieldValue(_FirstDecimalPlacesNumber, _SecondDecimalPlaceNumber, null);
            decimalFieldValue.SetEditable(editableValue, false);
            return decimalFieldValue;
        }
        protected override FieldValueBase<double?> CreateByReal(string realValue)
        {
            // Real text carries no decimal place settings, so this instance keeps the -1 defaults
            // and displays through the N2 path.
            DecimalFieldValue decimalFieldValue = new DecimalFieldValue();
            decimalFieldValue.SetReal(realValue, false);
            return decimalFieldValue;
        }
        protected override FieldValueBase<double?> CreateByServerFilter(string serverFilterValue)
        {
            DecimalFieldValue decimalFieldValue = new DecimalFieldValue();
            decimalFieldValue.SetServerFilter(serverFilterValue);
            return decimalFieldValue;
        }
        public static string DoubleToRealValue(double? decimalValue)
        {
            // Goes through a temporary instance so the same en-US real form is produced as for any
            // field value.
            return new DecimalFieldValue(decimalValue).GetReal();
        }
        public static double? RealValueToDouble(string realValue)
        {
            DecimalFieldValue decimalValue = new DecimalFieldValue();
            decimalValue.SetReal(realValue, false);
            return decimalValue.RealObject;
        }
    }
}
