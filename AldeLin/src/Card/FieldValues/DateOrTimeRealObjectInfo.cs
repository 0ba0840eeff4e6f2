/*
 * Pairs a date or time value with a type tag: a Value wrapper holds RealObject, possibly null,
 * while a Now wrapper carries no value and callers resolve it to the current moment. The helper
 * recognises "NOW" text and supplies the culture's short date pattern.
 */
using System;

namespace AldeLin.Card.FieldValues
{
    public class DateOrTimeRealObjectInfo<T> : IRealObjectWrapper
    {
        public T RealObject { get; private set; }

        public DateOrTimeRealObjectType Type { get; private set; }

        public DateOrTimeRealObjectInfo(T realObject)
        {
            this.RealObject = realObject;
            this.Type = DateOrTimeRealObjectType.Value;
        }

        /// <summary>
        /// RealObject keeps its default here, so a Now wrapper holds no value.
        /// </summary>
        public DateOrTimeRealObjectInfo(DateOrTimeRealObjectType type)
        {
            this.Type = type;
        }

        /// <summary>
        /// Copies the tag and value together.
        /// </summary>
        public DateOrTimeRealObjectInfo<T> Clone()
        {
            return new DateOrTimeRealObjectInfo<T>(Type)
            {
                RealObject = this.RealObject
            };
        }

        /// <summary>
        /// Looks only at RealObject, so a Now wrapper reports null here, unlike
        /// DateFieldValue.IsNull.
        /// </summary>
        public bool IsNull
        {
            get { return RealObject == null; }
        }
    }

    public static class DateOrTimeRealObjectHelper
    {

        /// <summary>
        /// Value matches any text; Now matches "NOW" regardless of case.
        /// </summary>
        public static bool IsValueType(string value, DateOrTimeRealObjectType type)
        {
            switch (type)
            {
                case DateOrTimeRealObjectType.Value:
                    return true;
                case DateOrTimeRealObjectType.Now:
                    return value.ToUpper() == "NOW";   
                default:
                    return false;
            }
        }

        public static string ShortDatePattern
        {
            get
            {
                // Read fresh on each access, so culture changes apply immediately.
                return System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
            }
        }
    }
}
