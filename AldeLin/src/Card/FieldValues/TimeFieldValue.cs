/*
 * Stores a time of day as ticks since midnight, wrapped in a real-object info that holds either a
 * concrete value or the Now marker, and converts it between real, editable, visible and server
 * filter text. Incoming text can be empty, which gives a value with null ticks, or the Now marker,
 * or the minimum string, which gives zero ticks. Any other time is padded by ExtendTimeString and
 * parsed with TimeSpan.Parse. Outgoing text formats the ticks as a DateTime at a set precision:
 * seven fraction digits for real text, hours and minutes for editing and display, and seconds for
 * filters. Now stays a marker and is only turned into the current time when a calculated value or
 * server filter text is requested.
 */
using System.Collections.Generic;
using System;
using System.Globalization;
using AldeLin.Database;

namespace AldeLin.Card.FieldValues
{
    public class TimeFieldValue : FieldValueBase<DateOrTimeRealObjectInfo<long?>>
    {
        /// <summary>
        /// Minimum time string; RealToObject and EditableToObject map it straight to zero ticks,
        /// and ObjectToRealValue writes it back for zero.
        /// </summary>
        private const string NAV_MIN_VALUE = "00:00:00.0000000";
        /// <summary>
        /// Real form with seven fraction digits on a 24-hour clock, e.g. 08:30:00.0000000.
        /// </summary>
        public const string NAV_FORMAT = "HH:mm:ss.fffffff";
        /// <summary>
        /// The editable and visible form drops seconds, so 08:30:45 is shown and edited as 08:30.
        /// </summary>
        public const string EDITABLE_FORMAT = "HH:mm";
        public const string FILTER_FORMAT = "HH:mm:ss";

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
            get
            {
                // Only a concrete zero counts; unlike the number types, a null or Now value is not
                // the minimum.
                return (this.RealObject != null && RealObject.Type == DateOrTimeRealObjectType.Value && this.RealObject.RealObject != null && this.RealObject.RealObject.Value == 0);
            }
        }
        public override bool IsNull
        {
            get
            {
                // Besides the base rule, a value with no original expression is null when it has
                // no info at all or a concrete value without ticks; the Now marker does not pass
                // this second test.
                return base.IsNull
                    || (
                        this.ExpressionOriginal == null
                        && (
                            (this.RealObject == null)
                            || (
                                    this.RealObject.Type == DateOrTimeRealObjectType.Value
                                    && this.RealObject.RealObject == null
                                )
                        )
                    );
            }
        }
        public DateTime? CalculatedDateTimeValue
        {
            get
            {
                if (this.RealObject == null)
                {
                    return null;
                }
                else if (this.RealObject.Type == DateOrTimeRealObjectType.Now)
                {
                    // Now is resolved by formatting the current time of day and parsing it back,
                    // so the result keeps only the time, on DateTime's minimum date.
                    TimeFieldValue timeValue = new TimeFieldValue();
                    timeValue.SetTimeValue(DateTime.Now);
                    return timeValue.CalculatedDateTimeValue;
                }
                else
                {
                    if (this.RealObject.RealObject == null)
                    {
                        return null;
                    }
                    else
                    {
                        // Ticks since midnight become a DateTime at that time on DateTime's
                        // minimum date, e.g. 306000000000 ticks gives 08:30.
                        return new DateTime(this.RealObject.RealObject.Value);
                    }
                }
            }
        }
        public long? CalculatedValue
        {
            get
            {
                if (this.RealObject == null)
                {
                    return null;
                }
                else if (this.RealObject.Type == DateOrTimeRealObjectType.Now)
                {
                    TimeFieldValue timeValue = new TimeFieldValue();
                    timeValue.SetTimeValue(DateTime.Now);
                    // Ticks of the current time of day, read again at every call.
                    return timeValue.RealObject.RealObject;
                }
                else
                {
                    // Gives null when a value-type object holds no ticks.
                    return this.RealObject.RealObject;
                }
            }
        }
        public string GetCalculatedReal()
        {
            // Expects RealObject to be set; Now becomes the real text of the current time of day,
            // and other values give their stored real text.
            if (this.RealObject.Type == DateOrTimeRealObjectType.Now)
            {
                TimeFieldValue timeValue = new TimeFieldValue();
                timeValue.SetTimeValue(DateTime.Now);
                return timeValue.GetReal();
            }
            return this.GetReal();
        }

        public TimeFieldValue() : base()
        {
        }
        public TimeFieldValue(long? value)
            : this()
        {
            // A plain tick count, including null, is wrapped as a concrete value, not as Now.
            this.RealObject = new DateOrTimeRealObjectInfo<long?>(value);
        }
        public TimeFieldValue(DateOrTimeRealObjectInfo<long?> realObject)
            : this()
        {
            this.RealObject = realObject;
        }
        public TimeFieldValue(IList<IExpressionPart> expressionOriginal, IList<IExpressionPart> expressionProcessed)
            : base(expressionOriginal, expressionProcessed)
        {
        }

        #region Clone

        protected override FieldValueBase<DateOrTimeRealObjectInfo<long?>> CloneWithExpression(IList<IExpressionPart> expressionOriginalCloned, IList<IExpressionPart> expressionProcessedCloned)
        {
            return new TimeFieldValue(expressionOriginalCloned, expressionProcessedCloned);
        }
        protected override FieldValueBase<DateOrTimeRealObjectInfo<long?>> CloneWithRealObject()
        {
            // Calls Clone on the info object rather than reusing the same instance in the copy.
            return new TimeFieldValue(this.RealObject == null ? this.RealObject : this.RealObject.Clone());
        }

        #endregion

        #region Convert

        public override DateOrTimeRealObjectInfo<long?> RealToObject(string realValue)
        {
            if (string.IsNullOrEmpty(realValue))
            {
                // Empty text still yields an info object, a concrete value with null ticks, which
                // IsNull treats as empty.
                return new DateOrTimeRealObjectInfo<long?>(null);
            }
            else if (DateOrTimeRealObjectHelper.IsValueType(realValue, DateOrTimeRealObjectType.Now))
            {
                return new DateOrTimeRealObjectInfo<long?>(DateOrTimeRealObjectType.Now);
            }
            else if(realValue == NAV_MIN_VALUE)
            {
                // The minimum string maps straight to zero ticks.
                return new DateOrTimeRealObjectInfo<long?>((long?)0);
            }
            else
            {
                realValue = ExtendTimeString(realValue);
                // Example: 08:30 is padded to 08:30:00.0000000 and parsed to 306000000000 ticks.
                return new DateOrTimeRealObjectInfo<long?>(TimeSpan.Parse(realValue).Ticks);
            }
        }
        protected override DateOrTimeRealObjectInfo<long?> EditableToObject(string editableValue, bool isFilter)
        {
            if (string.IsNullOrEmpty(editableValue))
            {
                // Empty input is allowed whether or not a filter is being edited.
                return new DateOrTimeRealObjectInfo<long?>(null);
            }
            else if (DateOrTimeRealObjectHelper.IsValueType(editableValue, DateOrTimeRealObjectType.Now))
            {
                return new DateOrTimeRealObjectInfo<long?>(DateOrTimeRealObjectType.Now);
            }
            else if (editableValue == NAV_MIN_VALUE)
            {
                return new DateOrTimeRealObjectInfo<long?>((long?)0);
            }
            editableValue = ExtendTimeString(editableValue);

            DateOrTimeRealObjectInfo<long?> returnValue;
            try
            {
                returnValue = new DateOrTimeRealObjectInfo<long?>(TimeSpan.Parse(editableValue).Ticks);
            }
            catch (OverflowException ex)
            {
                // Parts out of range, such as an hour of 25, make TimeSpan.Parse overflow; this is
                // rethrown as FormatException so it surfaces like badly formed text, which already
                // throws FormatException.
                throw new FormatException("OverflowException", ex);
            }
            return returnValue;
        }

        protected override DateOrTimeRealObjectInfo<long?> ServerFilterToObject(string serverFilterValue)
        {
            if (string.IsNullOrEmpty(serverFilterValue))
            {
                return new DateOrTimeRealObjectInfo<long?>(null);
            }
            else if (DateOrTimeRealObjectHelper.IsValueType(serverFilterValue, DateOrTimeRealObjectType.Now))
            {
                return new DateOrTimeRealObjectInfo<long?>(DateOrTimeRealObjectType.Now);
            }
            else
            {
                // The minimum string needs no separate case here because it pads and parses to
                // zero ticks.
                serverFilterValue = ExtendTimeString(serverFilterValue); 
                return new DateOrTimeRealObjectInfo<long?>(TimeSpan.Parse(serverFilterValue).Ticks);
            }
        }
        protected override string ObjectToRealValue(DateOrTimeRealObjectInfo<long?> realObject, bool returnNull)
        {
            // A null info and a concrete value without ticks both count as no value; returnNull
            // picks null or empty text.
            if (realObject == null || (realObject.Type == DateOrTimeRealObjectType.Value && realObject.RealObject == null))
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
            else if (realObject.Type == DateOrTimeRealObjectType.Now)
            {
                return "NOW";
            }
            else if(realObject.RealObject.Value == 0)
            {
                // Zero gives the fixed minimum string, the same text the format would produce for
                // zero ticks.
                return NAV_MIN_VALUE;
            }
            else
            {
                // Ticks of a day or more would roll into a later date that the format drops, so
                // only the time of day survives.
                return new DateTime(realObject.RealObject.Value).ToString(NAV_FORMAT, System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        protected override string ObjectToEditable(DateOrTimeRealObjectInfo<long?> realObject)
        {
            if (realObject == null || (realObject.Type == DateOrTimeRealObjectType.Value && realObject.RealObject == null))
            {
                return string.Empty;
            }
            else if (realObject.Type == DateOrTimeRealObjectType.Now)
            {
                return "NOW";
            }
            else
            {
                // Seconds and fractions are dropped, so an edit round trip of 08:30:45 gives
                // 08:30:00.
                return new DateTime(realObject.RealObject.Value).ToString(EDITABLE_FORMAT, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        protected override string ObjectToVisible(DateOrTimeRealObjectInfo<long?> realObject, bool withoutNewLines)
        {
            if (realObject == null || (realObject.Type == DateOrTimeRealObjectType.Value && realObject.RealObject == null))
            {
                return string.Empty;
            }
            else if (realObject.Type == DateOrTimeRealObjectType.Now)
            {
                return "NOW";
            }
            else
            {
                // Display uses the same hours-and-minutes format as editing.
                return DateTimeToShortTimeString(realObject.RealObject.Value);
            }
        }
        protected override string ObjectToServerFilter(DateOrTimeRealObjectInfo<long?> realObject, bool isReport, bool isFilter)
        {
            if (realObject == null || (realObject.Type == DateOrTimeRealObjectType.Value && realObject.RealObject == null))
            {
                return string.Empty;
            }
            else
            {
                long date;
                // Now is resolved at the moment the filter text is built, so the filter holds a
                // concrete time instead of the NOW marker.
                if (realObject.Type == DateOrTimeRealObjectType.Now)
                {
                    TimeFieldValue timeValue = new TimeFieldValue();
                    timeValue.SetTimeValue(DateTime.Now);
                    date = timeValue.RealObject.RealObject.Value;
                }
                else
                {
                    date = realObject.RealObject.Value;
                }
                // Filter text keeps seconds but not fractions, e.g. 08:30:45.
                return new DateTime(date).ToString(FILTER_FORMAT, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        public void SetTimeValue(DateTime? date)
        {
            // A null date goes to SetToMinValue, which stores the minimum string's zero ticks
            // rather than an empty value.
            if (date == null)
            {
                this.SetToMinValue();
            }
            else
            {
                // Only the time of day is formatted, so the date part is discarded before the text
                // goes through the real path.
                SetReal(date.Value.ToString(NAV_FORMAT, System.Globalization.CultureInfo.InvariantCulture), false);
            }
        }

        public override void SetToMinValue()
        {
            // Goes through the real-text path so the minimum string maps to zero ticks.
            this.SetReal(NAV_MIN_VALUE, false);
        }

        #endregion
        protected override FieldValueBase<DateOrTimeRealObjectInfo<long?>> CreateByEditable(string editableValue)
        {
            TimeFieldValue timeValue = new TimeFieldValue();
            timeValue.SetEditable(editableValue, false);
            return timeValue;
        }
        protected override FieldValueBase<DateOrTimeRealObjectInfo<long?>> CreateByReal(string realValue)
        {
            TimeFieldValue timeValue = new TimeFieldValue();
            timeValue.SetReal(realValue, false);
            return timeValue;
        }
        protected override FieldValueBase<DateOrTimeRealObjectInfo<long?>> CreateByServerFilter(string serverFilterValue)
        {
            TimeFieldValue timeValue = new TimeFieldValue();
            timeValue.SetServerFilter(serverFilterValue);
            return timeValue;
        }

        #region private

        private static string ExtendTimeString(string realValue)
        {
            // Both indexes are equal when the text has one colon or none, so seconds are added,
            // e.g. 08:30 becomes 08:30:00.
            if (realValue.IndexOf(":") == realValue.LastIndexOf(":"))
            {
                realValue = realValue + ":00";
            }
            if (realValue.IndexOf(".") == -1)
            {
                // Without a point, seven zero fraction digits are added.
                realValue = realValue + ".0000000";
            }
            else
            {
                // Otherwise zeros are appended until at least seven digits follow the first point,
                // e.g. 08:30:00.5 becomes 08:30:00.5000000.
                while (realValue.IndexOf(".") > realValue.Length - 8)
                {
                    realValue = realValue + "0";
                }
            }
            return realValue;
        }
        private static string DateTimeToShortTimeString(long ticks)
        {
            // Uses the same hours-and-minutes format as the editable form.
            return new DateTime(ticks).ToString(EDITABLE_FORMAT, System.Globalization.CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
