/*
 * Holds a date-and-time card field value and converts it between stored text in a fixed UTC
 * layout, editable and displayed text in local time, and server filter text. Each text form enters
 * through its own ...ToObject method and leaves through an ObjectTo... method, and they all meet
 * in the RealObject wrapper, whose setter turns local-kind dates into UTC. A wrapper is a concrete
 * date, a null date or the "NOW" keyword, which CalculatedValue, GetCalculatedReal and
 * ObjectToServerFilter resolve to the current UTC time. The minimum date travels as fixed texts
 * and is shown as empty text. The static UP_FILTER_FORMAT and TIME_ZONE settings are shared by
 * every instance and shape all filter text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AldeLin.Database;
using AldeLin.Utils;

namespace AldeLin.Card.FieldValues
{
    /// <summary>
    /// Date-and-time field value. Concrete values are held in UTC. Editable and displayed text use
    /// local time. Filter text is converted to TIME_ZONE.
    /// </summary>
    public class DateTimeFieldValue : FieldValueBase<DateOrTimeRealObjectInfo<DateTime?>>
    {
        /// <summary>
        /// Both the short and the full minimum texts map to DateTime.MinValue when parsed.
        /// </summary>
        public const string NAV_MIN_VALUE_SHORT = "0001-01-01T00:00:00";
        /// <summary>
        /// ObjectToRealValue writes exactly this text for DateTime.MinValue, because NAV_FORMAT
        /// turns that date into it; the short form is what SetToMinValue stores.
        /// </summary>
        public const string NAV_MIN_VALUE = "0001-01-01T00:00:00.000Z";
        /// <summary>
        /// Quoted characters are literals, so the trailing Z is written and read as plain text and
        /// carries no zone; for example 2024-03-05 08:30 UTC is written as
        /// "2024-03-05T08:30:00.000Z".
        /// </summary>
        private const string NAV_FORMAT = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'";
        /// <summary>
        /// Used with the invariant culture when UP_FILTER_FORMAT is null or empty; it needs seconds
        /// and milliseconds, which FILTER_MIN_VALUE does not have.
        /// </summary>
        private const string FILTER_FORMAT = "MM-dd-yyyy HH:mm:ss.fff";
        /// <summary>
        /// Sent in place of the minimum date in non-report filters, whatever filter format is set.
        /// </summary>
        private const string FILTER_MIN_VALUE = "01-01-0001 00:00";

        /// <summary>
        /// Overrides FILTER_FORMAT for every DateTimeFieldValue when set to a non-empty string; it
        /// is a separate static from DateFieldValue's property of the same name.
        /// </summary>
        public static string UP_FILTER_FORMAT { get; set; }

        /// <summary>
        /// Time zone that concrete values are converted into when filter text is built.
        /// </summary>
        public static string TIME_ZONE { get; set; }

        public override DateOrTimeRealObjectInfo<DateTime?> RealObject
        {
            get
            {
                return base.RealObject;
            }
            // Local-kind values are converted to UTC on assignment. Unspecified and UTC values are
            // stored unchanged.
            set
            {
                // A Local date is replaced by a new Value wrapper holding its UTC equivalent; for
                // example 10:30 Local in a UTC+2 zone is stored as 08:30 UTC.
                if (value != null 
                    && value.RealObject != null 
                    && value.RealObject.Value.Kind == DateTimeKind.Local)
                {
                    base.RealObject = new DateOrTimeRealObjectInfo<DateTime?>(value.RealObject.Value.ToUniversalTime());
                    return;
                }
                base.RealObject = value;
            }
        }

        /// <summary>
        /// True only for a concrete date equal to DateTime.MinValue; "NOW" and null never count as
        /// the minimum.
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

        private static bool IsMinValueReal(DateTime realObject)
        {
            return realObject == DateTime.MinValue;
        }
        
        /// <summary>
        /// While an expression is held, the value is null only if the base says so; without one, a
        /// missing wrapper or a Value wrapper with no date is null, and a "NOW" wrapper is not.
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
        /// Gives the stored concrete date, or null when there is no wrapper or no date.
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
                    // Unlike the date-only field, "NOW" keeps the time of day and is read afresh
                    // on each call.
                    return DateTime.UtcNow;
                }
                if (RealObject.RealObject != null)
                {
                    return RealObject.RealObject;
                }
                return null;
            }
        }

        /// <summary>
        /// Returns stored text with "NOW" replaced by the current UTC time, such as
        /// "2024-03-05T08:30:12.345Z"; RealObject.Type is read directly, so RealObject must be set.
        /// </summary>
        public string GetCalculatedReal()
        {
            if (RealObject.Type == DateOrTimeRealObjectType.Now)
            {
                return new DateTimeFieldValue(DateTime.UtcNow).GetReal();
            }
            return GetReal();
        }

        /// <summary>
        /// Filter operator parsing trims spaces and accepts comparison, equals, between and or
        /// operators, as the date-only field does.
        /// </summary>
        public override SpaceRemovingType SpaceRemovingNeededDuringOperationParsing
        {
            get
            {
                return SpaceRemovingType.Trim;
            }
        }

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

        public DateTimeFieldValue()
        {
        }

        /// <summary>
        /// Goes through the RealObject setter, so a Local date is converted to UTC here.
        /// </summary>
        public DateTimeFieldValue(DateTime? date)
        {
            RealObject = new DateOrTimeRealObjectInfo<DateTime?>(date);
        }

        public DateTimeFieldValue(DateOrTimeRealObjectInfo<DateTime?> realObject)
        {
            RealObject = realObject;
        }

        public DateTimeFieldValue(IList<IExpressionPart> expressionOriginal, IList<IExpressionPart> expressionProcessed) : base(expressionOriginal, expressionProcessed)
        {
        }

        protected override FieldValueBase<DateOrTimeRealObjectInfo<DateTime?>> CloneWithExpression(IList<IExpressionPart> expressionOriginalCloned, IList<IExpressionPart> expressionProcessedCloned)
        {
            return new DateTimeFieldValue(expressionOriginalCloned, expressionProcessedCloned);
        }

        protected override FieldValueBase<DateOrTimeRealObjectInfo<DateTime?>> CloneWithRealObject()
        {
            return new DateTimeFieldValue((RealObject == null) ? RealObject : RealObject.Clone());
        }

        /// <summary>
        /// Order matters: empty text, then "NOW", then the minimum texts, then padding to the full
        /// format, then an exact parse. A result with no kind is treated as UTC.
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
            // Both minimum texts are matched before padding and parsing, so each maps straight to
            // DateTime.MinValue.
            if (realValue == NAV_MIN_VALUE_SHORT || realValue == NAV_MIN_VALUE)
            {
                return new DateOrTimeRealObjectInfo<DateTime?>(DateTime.MinValue);
            }

            // Partial text such as "2024-03-05 10:30" is padded here, because the exact parse
            // below accepts only the full layout.
            realValue = ExtendRealValue(realValue);

            var dateTime = DateTime.ParseExact(realValue, NAV_FORMAT, CultureInfo.InvariantCulture);
            // The literal Z gives the parse no zone information, so the kind is set here to match
            // the UTC stored text.
            if (dateTime.Kind == DateTimeKind.Unspecified)
            {
                dateTime = DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
            }
            return new DateOrTimeRealObjectInfo<DateTime?>(dateTime);
        }

        /// <summary>
        /// isFilter does not change parsing. With a "dd.MM.yyyy" pattern in a UTC+2 zone,
        /// "05.03.2024 10:30" parses as 10:30 with no kind, which ToUniversalTime treats as local,
        /// giving 08:30 UTC.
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
            // Stored minimum texts are accepted here too, although ObjectToEditable shows the
            // minimum as empty text.
            if (editableValue == NAV_MIN_VALUE_SHORT || editableValue == NAV_MIN_VALUE)
            {
                return new DateOrTimeRealObjectInfo<DateTime?>(DateTime.MinValue);
            }
            // Editable text is in local time with the culture's short date pattern plus " HH:mm",
            // and is converted to UTC.
            return new DateOrTimeRealObjectInfo<DateTime?>(DateTime.ParseExact(editableValue, DateOrTimeRealObjectHelper.ShortDatePattern + " HH:mm", CultureInfo.InvariantCulture).ToUniversalTime());
        }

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

            // Matched exactly before parsing, since this text has no seconds or milliseconds and
            // would not fit the default filter format.
            if (serverFilterValue == FILTER_MIN_VALUE)
            {
                return new DateOrTimeRealObjectInfo<DateTime?>(DateTime.MinValue);
            }

            var serverFilterFormat = GetServerFilterFormat();
            var dateTime = DateTime.ParseExact(serverFilterValue, serverFilterFormat, CultureInfo.InvariantCulture);
            // The parsed filter value is marked UTC as it stands; no TIME_ZONE conversion is
            // applied on this path.
            if (dateTime.Kind == DateTimeKind.Unspecified)
            {
                dateTime = DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
            }
            return new DateOrTimeRealObjectInfo<DateTime?>(dateTime);
        }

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
                    // Writes the stored digits whatever the Kind, followed by a literal Z; the
                    // invariant culture keeps the separators and digits fixed.
                    return realObject.RealObject.Value.ToString(NAV_FORMAT, CultureInfo.InvariantCulture);
                }
            }
            if (returnNull)
            {
                return null;
            }
            return string.Empty;
        }

        /// <summary>
        /// Converted back to local time for editing, in the same layout that EditableToObject
        /// parses.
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
                    if (IsMinValueReal(realObject.RealObject.Value))
                    {
                        return string.Empty;
                    }
                    // ToLocalTime converts UTC values and treats values of Unspecified kind as
                    // UTC; for example 08:30 UTC in a UTC+2 zone becomes "05.03.2024 10:30" with a
                    // dd.MM.yyyy pattern.
                    var dt = realObject.RealObject.Value.ToLocalTime();
                    return DateTimeToShortDateString(dt) + " " + dt.ToString("HH:mm", CultureInfo.InvariantCulture);
                }
            }
            return string.Empty;
        }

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
                    // Uses the same layout as the editable text, so the displayed and editable
                    // forms of one value match.
                    var dt = realObject.RealObject.Value.ToLocalTime();
                    return DateTimeToShortDateString(dt) + " " + DateTimeToShortTimeString(dt);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Report fields that are not filters get UTC stored text. Other filters get text converted
        /// to TIME_ZONE, but "NOW" stays in UTC without that conversion.
        /// </summary>
        protected override string ObjectToServerFilter(DateOrTimeRealObjectInfo<DateTime?> realObject, bool isReport, bool isFilter)
        {
            // On this path "NOW" becomes the current UTC time in stored layout, and the minimum
            // date becomes NAV_MIN_VALUE text.
            if (isReport && !isFilter)
            {
                if (realObject != null && realObject.Type == DateOrTimeRealObjectType.Now)
                {
                    return ObjectToRealValue(new DateOrTimeRealObjectInfo<DateTime?>(DateTime.UtcNow), false);
                }
                return ObjectToRealValue(realObject, false);
            }
            else
            {
                DateTime date;
                // A missing value gives empty filter text instead of a condition.
                if (realObject == null || (realObject.Type == DateOrTimeRealObjectType.Value && realObject.RealObject == null))
                {
                    return string.Empty; 
                }
                else if (realObject.Type == DateOrTimeRealObjectType.Value && IsMinValueReal(realObject.RealObject.Value))
                {
                    // Report filters drop a minimum-date condition; other filters send
                    // FILTER_MIN_VALUE, which ServerFilterToObject maps back to DateTime.MinValue.
                    if (isReport && isFilter)
                    {
                        return string.Empty;
                    }
                    return FILTER_MIN_VALUE;
                }

                if (realObject.Type == DateOrTimeRealObjectType.Now)
                {
                    date = DateTime.UtcNow;
                }
                else
                {
                    // The converted value is then formatted as it is; with the default format, a
                    // result of 10:30 on March 5th 2024 gives "03-05-2024 10:30:00.000".
                    date = MNPlatform.Inst.ConvertDateTime(realObject.RealObject.Value, TIME_ZONE);
                }

                var serverFilterFormat = GetServerFilterFormat();

                return date.ToString(serverFilterFormat, CultureInfo.InvariantCulture);
            }
        }

        protected override FieldValueBase<DateOrTimeRealObjectInfo<DateTime?>> CreateByEditable(string editableValue)
        {
            var dt = new DateTimeFieldValue();
            dt.SetEditable(editableValue, false);
            return dt;
        }

        protected override FieldValueBase<DateOrTimeRealObjectInfo<DateTime?>> CreateByReal(string realValue)
        {
            var dt = new DateTimeFieldValue();
            dt.SetReal(realValue, false);
            return dt;
        }

        protected override FieldValueBase<DateOrTimeRealObjectInfo<DateTime?>> CreateByServerFilter(string serverFilterValue)
        {
            var dt = new DateTimeFieldValue();
            dt.SetServerFilter(serverFilterValue);
            return dt;
        }

        /// <summary>
        /// The short minimum text goes through RealToObject, which maps it to DateTime.MinValue;
        /// GetReal then returns the full NAV_MIN_VALUE text.
        /// </summary>
        public override void SetToMinValue()
        {
            SetReal(NAV_MIN_VALUE_SHORT, false);
        }

        private static string DateTimeToShortDateString(DateTime d)
        {
            return d.ToString(DateOrTimeRealObjectHelper.ShortDatePattern, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Hours and minutes on a 24-hour clock with fixed separators, matching the time part that
        /// EditableToObject parses.
        /// </summary>
        private static string DateTimeToShortTimeString(DateTime d)
        {
            return d.ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Pads partial stored text to the full format. For example, "2024-03-05 10:30" becomes
        /// "2024-03-05T10:30:00.000Z", and "…:00.5Z" becomes "…:00.500Z".
        /// </summary>
        public static string ExtendRealValue(string value)
        {
            // Null and empty text are returned unchanged; any other text is expected to start with
            // a ten-character date.
            if (value == null || value.Length == 0)
            {
                return value;
            }

            var output = value;

            // in case "T" is not at the 10th position, put "T" in place of the character there
            if(output.IndexOf("T") != 10)
            {
                // Replaces whatever character sits at index 10, for example the space in
                // "2024-03-05 10:30".
                output = output.Remove(10, 1);
                output = output.Insert(10, "T");
            }

            // extend the datetime string with seconds and milliseconds 
            if (output[output.Length - 1] != 'Z')
            {
                // Two parts means only hours and minutes are present, so seconds are added:
                // "…T10:30" becomes "…T10:30:00".
                if (StringHelper.Split(output, ":", false).Count() == 2)
                {
                    output = output = output + ":00";
                }
                // The Z is added even when seconds were already present, so "…T10:30:15" becomes
                // "…T10:30:15Z".
                output = output = output + "Z";
            }
            // Ldiff is the number of characters from "." to "Z". A value of 4 means three fraction
            // digits.
            if (output.IndexOf(".") == -1)
            {
                // With no fraction, three zero digits go before the Z: "…:00Z" becomes
                // "…:00.000Z".
                output = output.Replace("Z", ".000Z");
            }
            else
            {
                var Ldiff = output.IndexOf("Z") - output.IndexOf(".");
                if (Ldiff != 4)
                {
                    // For "…:00.5Z" the dot and the Z are two characters apart, so two zeros are
                    // added; any distance other than 2, 3 or 4 is left as it is.
                    if (Ldiff == 2)
                    {
                        output = output.Replace("Z", "00Z");
                    }
                    else if (Ldiff == 3)
                    {
                        output = output.Replace("Z", "0Z");
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// Returns null for empty text and the current UTC time for "NOW".
        /// </summary>
        public static DateTime? RealValueToDate(string realValue)
        {
            // Resolves through SetReal and CalculatedValue, so "0001-01-01T00:00:00" gives
            // DateTime.MinValue and a concrete date comes back as stored.
            var dt = new DateTimeFieldValue();
            dt.SetReal(realValue, false);
            return dt.CalculatedValue;
        }

        /// <summary>
        /// Passes isReport as false, so the text takes the TIME_ZONE conversion and the filter
        /// format instead of the stored layout.
        /// </summary>
        public static string RealValueToServerFilter(string realValue)
        {
            var dt = new DateTimeFieldValue();
            dt.SetReal(realValue, false);
            return dt.GetServerFilter(false, false);
        }

        /// <summary>
        /// The setter turns a Local date into UTC before it is written in stored layout.
        /// </summary>
        public static string DateToRealValue(DateTime? date)
        {
            return new DateTimeFieldValue(date).GetReal();
        }

        /// <summary>
        /// Follows the same non-report path as RealValueToServerFilter, but starts from a date
        /// instead of stored text.
        /// </summary>
        public static string DateToServerFilter(DateTime? date)
        {
            return new DateTimeFieldValue(date).GetServerFilter(false, false);
        }

        /// <summary>
        /// Read on each call, so changing UP_FILTER_FORMAT affects later parsing and formatting by
        /// every instance.
        /// </summary>
        private static string GetServerFilterFormat()
        {
            if (!string.IsNullOrEmpty(UP_FILTER_FORMAT))
            {
                return UP_FILTER_FORMAT;
            }
            return FILTER_FORMAT;
        }
    }
}
