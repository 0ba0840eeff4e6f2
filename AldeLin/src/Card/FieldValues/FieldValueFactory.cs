/*
 * Builds the concrete field value for a configured field and can load it from text or from a
 * DateTime. Create picks the class from the field type and passes decimal places to decimal values
 * and options to option values. The real, editable and server filter creators call Create first
 * and then set the text through the interface setters. CreateWithDate builds date and time values
 * directly.
 */
using System;
using AldeLin.Card.FieldValues;
using AldeLin.Model.Configuration;

namespace AldeLin.Card.FieldValues
{
    public static class FieldValueFactory
    {
        public static IFieldValue Create(Field field)
        {
            switch (field.Type)
            {
                case FieldType.Integer:
                    return new IntegerFieldValue();
                case FieldType.Decimal:
                    return new DecimalFieldValue(field.FirstDecimalPlace, field.SecondDecimalPlace);
                case FieldType.Boolean:
                    return new BooleanFieldValue();
                case FieldType.Date:
                    return new DateFieldValue();
                case FieldType.DateTime:
                    return new DateTimeFieldValue();
                case FieldType.Time:
                    return new TimeFieldValue();
                case FieldType.Text:
                    return new TextFieldValue();
                case FieldType.Code:
                    return new CodeFieldValue();
                case FieldType.Blob:
                    return new BlobFieldValue();
                case FieldType.Option:
                    return new OptionFieldValue(field.Options);

                default:
                    // Field types without a case here throw instead of falling back to a default
                    // value.
                    throw new Exception("No field value implemented to " + field.Type);
            }
        }

        public static IFieldValue CreateWithRealValue(Field field, string realValue)
        {
            // Overloads without isFilter pass false, so the text is treated as a plain value, not
            // a filter.
            return FieldValueFactory.CreateWithRealValue(field, realValue, false);
        }
        public static IFieldValue CreateWithRealValue(Field field, string realValue, bool isFilter)
        {
            IFieldValue fieldValue = FieldValueFactory.Create(field);
            fieldValue.SetReal(realValue, isFilter);
            return fieldValue;
        }
        public static IFieldValue CreateWithEditableValue(Field field, string editableValue)
        {
            return FieldValueFactory.CreateWithEditableValue(field, editableValue, false);
        }
        public static IFieldValue CreateWithEditableValue(Field field, string editableValue, bool isFilter)
        {
            IFieldValue fieldValue = FieldValueFactory.Create(field);
            fieldValue.SetEditable(editableValue, isFilter);
            return fieldValue;
        }
        public static IFieldValue CreateWithServerFilterValue(Field field, string serverFilterValue)
        {
            IFieldValue fieldValue = FieldValueFactory.Create(field);
            fieldValue.SetServerFilter(serverFilterValue);
            return fieldValue;
        }
        public static IFieldValue CreateWithDate(Field field, DateTime date)
        {
            switch (field.Type)
            {
                case FieldType.Date:
                    // Date and DateTime values wrap the full DateTime directly, with no text
                    // conversion.
                    return new DateFieldValue()
                    {
                        RealObject = new DateOrTimeRealObjectInfo<DateTime?>(date)
                    };
                case FieldType.DateTime:
                    return new DateTimeFieldValue()
                    {
                        RealObject = new DateOrTimeRealObjectInfo<DateTime?>(date)
                    };
                case FieldType.Time:
                    TimeFieldValue timeValue = new TimeFieldValue();
                    // Time values go through SetTimeValue, which keeps only the time of day.
                    timeValue.SetTimeValue(date);
                    return timeValue;
            }
            // Any other field type, including Text and Integer, throws.
            throw new Exception("No time field: " + field.Type);
        }

        public static DecimalFieldValue CreateDecimalValue(string realValue)
        {
            DecimalFieldValue decimalValue = new DecimalFieldValue();
            decimalValue.SetReal(realValue, false);
            return decimalValue;
        }
    }
}
