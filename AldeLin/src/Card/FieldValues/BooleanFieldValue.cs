/*
 * Converts a nullable boolean between text forms. Real text is "true"/"false", and the English
 * "Yes"/"No" are also read; editable and visible text use localized resource words; server filters
 * use "1"/"0", or words for reports. Every operator-parsing flag is false, so filter input is
 * converted as one value after space replacement. Null means unset and false counts as the
 * minimum, so HasValue is true only for true. RealValueToBoolean parses real text without an
 * instance held by the caller.
 */
using AldeLin.Resources.Strings;
using System;
using System.Collections.Generic;

namespace AldeLin.Card.FieldValues
{
    /// <summary>
    /// Represents a NAV Boolean Field in our framework
    /// </summary>
    public class BooleanFieldValue : FieldValueBase<Boolean?>
    {
        /// <summary>
        /// ObjectToRealValue writes only these two; RealToObject also accepts FILTER_YES_ENG and
        /// FILTER_NO_ENG.
        /// </summary>
        public const string NAV_TRUE = "true";
        public const string NAV_FALSE = "false";

        private const string FILTER_YES_ENG = "Yes";
        private const string FILTER_NO_ENG = "No";

        /// <summary>
        /// Non-report server filter form; ServerFilterToObject turns any other string, including
        /// null or empty, into null.
        /// </summary>
        private const string SERVER_FILTER_YES = "1";
        private const string SERVER_FILTER_NO = "0";

        /// <summary>
        /// With every parsing flag below false, a filter such as "Yes" passes through
        /// ExpressionParser.ReplaceSpaces with this mode and then straight to the matching
        /// converter.
        /// </summary>
        public override Database.SpaceRemovingType SpaceRemovingNeededDuringOperationParsing
        {
            get { return Database.SpaceRemovingType.ReplaceAll; }
        }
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
        /// <summary>
        /// False is the minimum, so HasValue is false for both null and false.
        /// </summary>
        public override bool IsMinValue
        {
            get { return RealObject.HasValue ? !RealObject.Value : false; }
        }

        public BooleanFieldValue()
            : base()
        {
        }

        public BooleanFieldValue(bool? realObject)
            : base()
        {
            RealObject = realObject;
        }

        /// <summary>
        /// The parts are dropped and the copy is empty; SetRealObject never stores an expression
        /// for this type because all parsing flags are false.
        /// </summary>
        protected override FieldValueBase<bool?> CloneWithExpression(IList<IExpressionPart> expressionOriginalCloned, IList<IExpressionPart> expressionProcessedCloned)
        {
            return new BooleanFieldValue();
        }

        protected override FieldValueBase<bool?> CloneWithRealObject()
        {
            return new BooleanFieldValue(RealObject);
        }

        /// <summary>
        /// Exact, case-sensitive match: "true" or "Yes" gives true, "false" or "No" gives false,
        /// and null or "" gives null. Anything else, such as "TRUE", throws FormatException.
        /// </summary>
        public override bool? RealToObject(string realValue)
        {
            if (String.IsNullOrEmpty(realValue))
            {
                return null;
            }
            else if (realValue == NAV_TRUE || realValue == FILTER_YES_ENG)
            {
                return true;
            }
            else if (realValue == NAV_FALSE || realValue == FILTER_NO_ENG)
            {
                return false;
            }
            else
            {
                throw new FormatException("\"" + realValue + "\" is not a boolean real value");
            }
        }

        /// <summary>
        /// Accepts only the localized words ObjectToVisible produces, so editable text round-trips;
        /// isFilter is ignored.
        /// </summary>
        protected override bool? EditableToObject(string editableValue, bool isFilter)
        {
            if (String.IsNullOrEmpty(editableValue))
            {
                return null;
            }
            else if (editableValue == Strings.BOOL_VISIBLE_TRUE)
            {
                return true;
            }
            else if (editableValue == Strings.BOOL_VISIBLE_FALSE)
            {
                return false;
            }
            else
            {
                throw new FormatException("\"" + editableValue + "\" is not a boolean editable value");
            }
        }

        /// <summary>
        /// Never throws: "1" and "0" map to true and false, and anything else maps to null.
        /// </summary>
        protected override bool? ServerFilterToObject(string serverFilterValue)
        {
            if (serverFilterValue == SERVER_FILTER_YES)
            {
                return true;
            }
            else if (serverFilterValue == SERVER_FILTER_NO)
            {
                return false;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// returnNull chooses null or "" for an unset value; GetRealNullable passes true so
        /// equality can tell unset apart from a set value.
        /// </summary>
        protected override string ObjectToRealValue(bool? realObject, bool returnNull)
        {
            if (realObject.HasValue == false)
            {
                if (returnNull)
                {
                    return null;
                }
                else
                {
                    return string.Empty;
                }
            }
            else if (realObject.Value == false)
            {
                return NAV_FALSE;
            }
            else
            {
                return NAV_TRUE;
            }
        }

        protected override string ObjectToEditable(bool? realObject)
        {
            return ObjectToVisible(realObject, false);
        }

        /// <summary>
        /// GetVisible handles null before calling this, so the empty branch serves GetEditable;
        /// withoutNewLines has no effect.
        /// </summary>
        protected override string ObjectToVisible(bool? realObject, bool withoutNewLines)
        {
            if (realObject.HasValue == false)
            {
                return string.Empty;
            }
            else if (realObject.Value == false)
            {
                return Strings.BOOL_VISIBLE_FALSE;
            }
            else
            {
                return Strings.BOOL_VISIBLE_TRUE;
            }
        }

        /// <summary>
        /// Three outputs: reports with isFilter get the localized words, reports without it get
        /// "true"/"false", and other callers get "1"/"0". For example, true with isReport false
        /// gives "1". Null always gives "".
        /// </summary>
        protected override string ObjectToServerFilter(bool? realObject, bool isReport, bool isFilter)
        {
            if (realObject.HasValue == false)
            {
                return string.Empty;
            }
            else if (isReport)
            {
                if (isFilter)
                {
                    if (realObject.Value == false)
                    {
                        return Strings.BOOL_VISIBLE_FALSE;
                    }
                    else
                    {
                        return Strings.BOOL_VISIBLE_TRUE;
                    }
                }
                else if (realObject.Value == false)
                {
                    return NAV_FALSE;
                }
                else
                {
                    return NAV_TRUE;
                }
            }
            else if (realObject.Value == false)
            {
                return SERVER_FILTER_NO;
            }
            else
            {
                return SERVER_FILTER_YES;
            }
        }

        public override void SetToMinValue()
        {
            RealObject = false;
        }

        /// <summary>
        /// Each Create hook parses into a fresh instance; isFilter false here keeps the text out of
        /// filter handling.
        /// </summary>
        protected override FieldValueBase<bool?> CreateByEditable(string editableValue)
        {
            BooleanFieldValue bfv = new BooleanFieldValue();
            bfv.SetEditable(editableValue, false);
            return bfv;
        }

        protected override FieldValueBase<bool?> CreateByReal(string realValue)
        {
            BooleanFieldValue bfv = new BooleanFieldValue();
            bfv.SetReal(realValue, false);
            return bfv;
        }

        protected override FieldValueBase<bool?> CreateByServerFilter(string serverFilterValue)
        {
            BooleanFieldValue bfv = new BooleanFieldValue();
            bfv.SetServerFilter(serverFilterValue);
            return bfv;
        }

        /// <summary>
        /// Runs SetReal with isFilter false, so null or "" returns null and unknown text throws
        /// FormatException.
        /// </summary>
        public static bool? RealValueToBoolean(string realValue)
        {
            BooleanFieldValue bfv = new BooleanFieldValue();
            bfv.SetReal(realValue, false);
            return bfv.RealObject;
        }
    }
}
