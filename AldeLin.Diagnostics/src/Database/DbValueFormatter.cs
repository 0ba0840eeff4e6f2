/*
 * Converts card field values to the primitive forms stored in the database, and converts database
 * values back to the strings that field values hold. Each ...ToDb method casts the incoming
 * IFieldValue to one concrete type, so passing a different field type throws InvalidCastException.
 * The Db...ToRealValue methods go the other way: they either pass strings through or wrap a number
 * in a new field value and read its GetReal text.
 */
using System;
using AldeLin.Card.FieldValues;

namespace AldeLin.Database
{
    public static class DbValueFormatter
    {
        public static int BooleanFieldValueToDbInt(IFieldValue value)
        {
            BooleanFieldValue val = (BooleanFieldValue) value;
            // True is stored as 1 and false as 0; DbBoolToRealValue reverses this.
            return val.RealObject.Value ? 1 : 0;
        }

        public static string OptionFieldValueToDbString(IFieldValue value, bool forFiltering)
        {
            // Option, text and code values all follow the same path: the GetReal string is passed
            // through ExpressionParser.RemoveAposthropes, with the value's own space-removal flag,
            // only when the result is used in a filter expression.
            string newValue = value.GetReal();
            if (forFiltering)
                newValue = ExpressionParser.RemoveAposthropes(newValue, value.SpaceRemovingNeededDuringOperationParsing);

            return newValue;
        }

        public static string DateFieldValueToDbString(IFieldValue value)
        {
            DateFieldValue val = (DateFieldValue)value;
            // Date, date-time and time values use GetCalculatedReal rather than GetReal.
            return val.GetCalculatedReal();
        }

        public static string DateTimeFieldValueToDbString(IFieldValue value)
        {
            DateTimeFieldValue val = (DateTimeFieldValue)value;
            return val.GetCalculatedReal();
        }

        public static string TimeFieldValueToDbString(IFieldValue value)
        {
            TimeFieldValue val = (TimeFieldValue)value;
            return val.GetCalculatedReal();
        }

        public static int IntFieldValueToDbInt(IFieldValue value)
        {
            IntegerFieldValue val = (IntegerFieldValue)value;
            return val.RealObject.Value;
        }

        public static double DecimalFieldValueToDbDouble(IFieldValue value)
        {
            DecimalFieldValue val = (DecimalFieldValue)value;
            return val.RealObject.Value;
        }

        public static string TextFieldValueToDbString(IFieldValue value, bool forFiltering)
        {
            string newValue = value.GetReal();
            if (forFiltering)
                newValue = ExpressionParser.RemoveAposthropes(newValue, value.SpaceRemovingNeededDuringOperationParsing);

            return newValue;
        }

        public static string CodeFieldValueToDbString(IFieldValue value, bool forFiltering)
        {
            string newValue = value.GetReal();
            if (forFiltering)
                newValue = ExpressionParser.RemoveAposthropes(newValue, value.SpaceRemovingNeededDuringOperationParsing);
            return newValue;
        }

        public static String DbOptionStringToRealValue(String value)
        {
            return value;
        }

        public static String DbDateToRealValue(String value)
        {
            return value;
        }

        public static String DbDateTimeToRealValue(String value)
        {
            return value;
        }

        public static String DbTimeToRealValue(String value)
        {
            return value;
        }

        public static string DbTextToRealValue(string value)
        {
            // A null from the database becomes an empty string for text and code, whereas the
            // option, date, date-time and time readers above return null unchanged.
            if (value == null)
                return String.Empty;
            return value;
        }

        public static string DbCodeToRealValue(string value)
        {
            if (value == null)
                return String.Empty;
            return value;
        }

        public static string DbIntegerToRealValue(int value)
        {
            // Formatting goes through a new IntegerFieldValue, so the text matches what GetReal
            // gives for a field holding that value.
            return new IntegerFieldValue(value).GetReal();
        }

        public static String DbBoolToRealValue(int value)
        {
            // Only exactly 1 reads as true; 0, 2 or -1 all read as false.
            return new BooleanFieldValue(value == 1).GetReal();
        }

        public static string DbDoubleToDecimalRealValue(double value)
        {
            return new DecimalFieldValue(value).GetReal();
        }
    }
}
