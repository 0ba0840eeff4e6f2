/*
 * Holds a date field value as a nullable DateTime, or as a "NOW" marker, inside
 * DateOrTimeRealObjectInfo, and converts it between four text forms. The real form is yyyy-MM-dd
 * or "NOW". The editable and visible forms use the current culture's short date pattern. The
 * server filter form uses UP_FILTER_FORMAT when set, else MM-dd-yyyy. The base class drives
 * parsing and formatting through the overridden hooks: the *ToObject methods parse input, the
 * ObjectTo* methods write output, and the CreateBy* methods build fresh instances. Dates stored
 * through the RealObject setter lose their time of day, and NOW becomes today's date only when a
 * calculated or server filter value is read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using AldeLin.Database;

namespace AldeLin.Card.FieldValues
{
    public class DateFieldValue : FieldValueBase<DateOrTimeRealObjectInfo<DateTime?>>
    {
        /// <summary>
        /// Real (stored) text format; it is parsed by RealToObject and written by
        /// ObjectToRealValue, so both sides must keep the same pattern.
        /// </summary>
        private const string NAV_FORMAT = "yyyy-MM-dd";
        /// <summary>
        /// Real text that stands for DateTime.MinValue; SetToMinValue writes it, and RealToObject
        /// and EditableToObject map it straight to MinValue before any pattern parsing.
        /// </summary>
        public const string NAV_MIN_VALUE = "0001-01-01";
        /// <summary>
        /// Default server filter format, used whenever UP_FILTER_FORMAT is null or empty.
        /// </summary>
        private const string FILTER_FORMAT = "MM-dd-yyyy";

        /// <summary>
        /// Static, so one setting applies to every instance, and it governs both reading and
        /// writing server filter text.
        /// </summary>
        public static string UP_FILTER_FORMAT { get; set; }

        public override SpaceRemovingType SpaceRemovingNeededDuringOperationParsing
        {
            get
            {
                return SpaceRemovingType.Trim;
            }
        }

        /// <summary>
        /// Dates allow comparison, equals, between and or operators when the base class parses a
        /// filter expression.
        /// </summary>
        protected override bool ComparisonOperatorParsingNeeded
        {
            get
            {
                return true;
            }
        }

        protected override bool EqualsComparisonOperatorParsingNeeded
        {
            get
            {
                return true;
            }
        }

        protected override bool BeetwenOperatorParsingNeeded
        {
            get
            {
                return true;
            }
        }

        protected override bool OrOperatorParsingNeeded
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// True only for a Value wrapper holding exactly DateTime.MinValue; NOW, a null wrapper or
        /// a null date all give false.
        /// </summary>
        public override bool IsMinValue
        {
            get
            {
                if (RealObject != null && RealObject.Type == DateOrTimeRealObjectType.Value && RealObject.RealObject != null)
                {
                    return IsMinValueReal(RealObject.RealObject.Value);
                }
                return false;
            }
        }

        /// <summary>
        /// After the base check, a value without an original expression is null when it has no
        /// wrapper or a Value wrapper without a date; a NOW wrapper counts as non-null, and any
        /// expression makes it non-null.
        /// </summary>
        public override bool IsNull
        {
            get
            {
                if (base.IsNull)
                {
                    return true;
                }
                if (ExpressionOriginal == null)
                {
                    if (RealObject != null)
                    {
                        if (RealObject.Type == DateOrTimeRealObjectType.Value)
                        {
                            return RealObject.RealObject == null;
                        }
                        return false;
                    }
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// NOW is resolved on every read to today's date at midnight, so the result changes from
        /// day to day; a Value wrapper returns its stored date or null.
        /// </summary>
        public DateTime? CalculatedValue
        {
            get
            {
                if (RealObject == null)
                {
                    return null;
                }
                if (RealObject.Type == DateOrTimeRealObjectType.Now)
                {
                    return DateToRealObjectDate(DateTime.Now);
                }
                if (RealObject.RealObject != null)
                {
                    return RealObject.RealObject;
                }
                return null;
            }
        }

        /// <summary>
        /// For NOW, a temporary value holding today's date is formatted, so the result is
        /// yyyy-MM-dd text rather than "NOW".
        /// </summary>
        public string GetCalculatedReal()
        {
            if (RealObject.Type == DateOrTimeRealObjectType.Now)
            {
                return new DateFieldValue(DateToRealObjectDate(DateTime.Now)).GetReal();
            }
            return GetReal();
        }

        /// <summary>
        /// An exact comparison suffices because the setter strips the time, and MinValue already
        /// has no time part.
        /// </summary>
        private static bool IsMinValueReal(DateTime realObject)
        {
            return realObject == DateTime.MinValue;
        }

        public DateFieldValue()
        {
        }

        /// <summary>
        /// Goes through the RealObject setter, so the time part is dropped; a null date yields a
        /// Value wrapper whose date is null.
        /// </summary>
        public DateFieldValue(DateTime? date)
        {
            RealObject = new DateOrTimeRealObjectInfo<DateTime?>(date);
        }

        public DateFieldValue(DateOrTimeRealObjectInfo<DateTime?> realObject)
        {
            RealObject = realObject;
        }

        public DateFieldValue(IList<IExpressionPart> expressionOriginal, IList<IExpressionPart> expressionProcessed) : base(expressionOriginal, expressionProcessed)
        {
        }

        protected override FieldValueBase<DateOrTimeRealObjectInfo<DateTime?>> CloneWithExpression(IList<IExpressionPart> expressionOriginalCloned, IList<IExpressionPart> expressionProcessedCloned)
        {
            return new DateFieldValue(expressionOriginalCloned, expressionProcessedCloned);
        }

        /// <summary>
        /// The cloned wrapper passes through the setter again, which rebuilds it when it carries a
        /// date.
        /// </summary>
        protected override FieldValueBase<DateOrTimeRealObjectInfo<DateTime?>> CloneWithRealObject()
        {
            return new DateFieldValue((RealObject == null) ? RealObject : RealObject.Clone());
        }

        public override DateOrTimeRealObjectInfo<DateTime?> RealObject
        {
            get
            {
                return base.RealObject;
            }
            set
            {
                // A wrapper carrying a date is replaced by a new Value wrapper holding only the
                // date, e.g. a time of 17:45 on some day becomes 00:00 on that day; a null
                // wrapper, or one without a date such as NOW, is stored as given.
                if (value != null && value.RealObject != null)
                {
                    base.RealObject = new DateOrTimeRealObjectInfo<DateTime?>(DateToRealObjectDate(value.RealObject.Value));
                    return;
                }
                base.RealObject = value;
            }
        }

        /// <summary>
        /// Empty text gives a Value wrapper with no date, "NOW" in any letter case gives a Now
        /// wrapper, and other text must match yyyy-MM-dd exactly or ParseExact throws
        /// FormatException.
        /// </summary>
        public override DateOrTimeRealObjectInfo<DateTime?> RealToObject(string realValue)
        {
            if (string.IsNullOrEmpty(realValue))
            {
                return new DateOrTimeRealObjectInfo<DateTime?>(null);
            }
            if (DateOrTimeRealObjectHelper.IsValueType(realValue, DateOrTimeRealObjectType.Now))
            {
                return new DateOrTimeRealObjectInfo<DateTime?>(DateOrTimeRealObjectType.Now);
            }
            if(realValue == NAV_MIN_VALUE)
            {
                return new DateOrTimeRealObjectInfo<DateTime?>(DateTime.MinValue);
            }

            return new DateOrTimeRealObjectInfo<DateTime?>(DateTime.ParseExact(realValue, NAV_FORMAT, null));
        }

        /// <summary>
        /// The pattern comes from the current culture, while separators are read with the invariant
        /// culture; DateTimeToShortDateString writes with the same pair, so editable text
        /// round-trips.
        /// </summary>
        protected override DateOrTimeRealObjectInfo<DateTime?> EditableToObject(string editableValue, bool isFilter)
        {
            if (string.IsNullOrEmpty(editableValue))
            {
                return new DateOrTimeRealObjectInfo<DateTime?>(null);
            }
            if (DateOrTimeRealObjectHelper.IsValueType(editableValue, DateOrTimeRealObjectType.Now))
            {
                return new DateOrTimeRealObjectInfo<DateTime?>(DateOrTimeRealObjectType.Now);
            }
            if (editableValue == NAV_MIN_VALUE)
            {
                return new DateOrTimeRealObjectInfo<DateTime?>(DateTime.MinValue);
            }

            return new DateOrTimeRealObjectInfo<DateTime?>(DateTime.ParseExact(editableValue, DateOrTimeRealObjectHelper.ShortDatePattern, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Unlike the real and editable parsers, this has no special case for the min value text;
        /// anything other than empty or NOW must match the current server filter format or
        /// ParseExact throws.
        /// </summary>
        protected override DateOrTimeRealObjectInfo<DateTime?> ServerFilterToObject(string serverFilterValue)
        {
            if (string.IsNullOrEmpty(serverFilterValue))
            {
                return new DateOrTimeRealObjectInfo<DateTime?>(null);
            }
            if (DateOrTimeRealObjectHelper.IsValueType(serverFilterValue, DateOrTimeRealObjectType.Now))
            {
                return new DateOrTimeRealObjectInfo<DateTime?>(DateOrTimeRealObjectType.Now);
            }

            var serverFilterFormat = GetServerFilterFormat();
            return new DateOrTimeRealObjectInfo<DateTime?>(DateTime.ParseExact(serverFilterValue, serverFilterFormat, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// NOW is written as the literal "NOW" so RealToObject can read it back; when there is no
        /// date, returnNull chooses between null and an empty string.
        /// </summary>
        protected override string ObjectToRealValue(DateOrTimeRealObjectInfo<DateTime?> realObject, bool returnNull)
        {
            if (realObject != null)
            {
                if (realObject.Type == DateOrTimeRealObjectType.Now)
                {
                    return "NOW";
                }
                if (realObject.RealObject != null)
                {
                    // DateTime.MinValue formats to "0001-01-01", which equals NAV_MIN_VALUE, so it
                    // round-trips through RealToObject.
                    return realObject.RealObject.Value.ToString(NAV_FORMAT);
                }
            }
            if (returnNull)
            {
                return null;
            }
            return string.Empty;
        }

        /// <summary>
        /// The min value is shown as empty text, so the user sees it the same way as a missing
        /// date.
        /// </summary>
        protected override string ObjectToEditable(DateOrTimeRealObjectInfo<DateTime?> realObject)
        {
            if (realObject != null)
            {
                if (realObject.Type == DateOrTimeRealObjectType.Now)
                {
                    return "NOW";
                }
                if (realObject.RealObject != null)
                {
                    if(IsMinValueReal(realObject.RealObject.Value))
                    {
                        return string.Empty;
                    }
                    return DateTimeToShortDateString(realObject.RealObject.Value);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Same rules as ObjectToEditable: NOW as "NOW", the min value and a missing date as empty,
        /// other dates in the short date pattern.
        /// </summary>
        protected override string ObjectToVisible(DateOrTimeRealObjectInfo<DateTime?> realObject, bool withoutNewLines)
        {
            if (realObject != null)
            {
                if (realObject.Type == DateOrTimeRealObjectType.Now)
                {
                    return "NOW";
                }
                if (realObject.RealObject != null)
                {
                    if (IsMinValueReal(realObject.RealObject.Value))
                    {
                        return string.Empty;
                    }
                    return DateTimeToShortDateString(realObject.RealObject.Value);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Report output that is not a filter uses the real yyyy-MM-dd form with NOW replaced by
        /// today's date; every other case uses the server filter format.
        /// </summary>
        protected override string ObjectToServerFilter(DateOrTimeRealObjectInfo<DateTime?> realObject, bool isReport, bool isFilter)
        {
            if (isReport && !isFilter)
            {
                if (realObject != null && realObject.Type == DateOrTimeRealObjectType.Now)
                {
                    return ObjectToRealValue(new DateOrTimeRealObjectInfo<DateTime?>(DateToRealObjectDate(DateTime.Now)), false);
                }
                return ObjectToRealValue(realObject, false);
            }
            else
            {
                // A missing wrapper or a Value wrapper without a date gives empty text here,
                // whereas the report branch passes false and also gets empty text.
                if (realObject == null || (realObject.Type == DateOrTimeRealObjectType.Value && realObject.RealObject == null))
                {
                    return string.Empty;
                }

                DateTime date;
                if (realObject.Type == DateOrTimeRealObjectType.Now)
                {
                    date = DateToRealObjectDate(DateTime.Now);
                }
                else
                {
                    date = realObject.RealObject.Value;
                }

                // NOW is never written as text in this branch; for example, it becomes today's
                // date in MM-dd-yyyy when no override is set.
                var serverFilterFormat = GetServerFilterFormat();

                return date.ToString(serverFilterFormat, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Goes through SetReal with text, so the value passes the same RealToObject path as any
        /// stored real value.
        /// </summary>
        public override void SetToMinValue()
        {
            SetReal(NAV_MIN_VALUE, false);
        }

        /// <summary>
        /// Each CreateBy* method builds a standalone instance from one text form through the
        /// matching base setter.
        /// </summary>
        protected override FieldValueBase<DateOrTimeRealObjectInfo<DateTime?>> CreateByEditable(string editableValue)
        {
            var dt = new DateFieldValue();
            dt.SetEditable(editableValue, false);
            return dt;
        }

        protected override FieldValueBase<DateOrTimeRealObjectInfo<DateTime?>> CreateByReal(string realValue)
        {
            var dt = new DateFieldValue();
            dt.SetReal(realValue, false);
            return dt;
        }

        protected override FieldValueBase<DateOrTimeRealObjectInfo<DateTime?>> CreateByServerFilter(string serverFilterValue)
        {
            var dt = new DateFieldValue();
            dt.SetServerFilter(serverFilterValue);
            return dt;
        }

        /// <summary>
        /// Also used for editable and visible output, which keeps output in step with
        /// EditableToObject's parsing.
        /// </summary>
        public static string DateTimeToShortDateString(DateTime d)
        {
            return d.ToString(DateOrTimeRealObjectHelper.ShortDatePattern, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Read on every call, so a change to UP_FILTER_FORMAT takes effect at once for parsing and
        /// formatting.
        /// </summary>
        private static string GetServerFilterFormat()
        {
            if (!string.IsNullOrEmpty(UP_FILTER_FORMAT))
            {
                return UP_FILTER_FORMAT;
            }
            return FILTER_FORMAT;
        }

        private DateTime DateToRealObjectDate(DateTime date)
        {
            // Only year, month and day are kept; for example, a value at 23:59:59 becomes midnight
            // of that same day.
            var newDate = new DateTime(date.Year, date.Month, date.Day);
            DateTime.SpecifyKind(newDate, DateTimeKind.Utc);
            return newDate;
        }
    }
}
