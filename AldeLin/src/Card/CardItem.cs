/*
 * Holds one field of a card as an original value and a separately cloned modified value. Edits go
 * to the modified copy, and comparing the two tells whether the item changed. The typed setters
 * return true only when the stored value actually changed. For lookups whose displayed text
 * differs from the stored value, visible texts are cached by real value. They fill from a
 * formatter lookup, from explicit setters and from FinishUpdate, and GetVisibleValue reads them
 * before looking up again. The relation flags delegate to the Field using the current Relation.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AldeLin.Card.FieldValues;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Utils;
using AldeLin.Utils.ValueFormatter;

namespace AldeLin.Card
{
    public class CardItem : FilterCriteriaBase
    {
        /// <summary>
        /// Maps a real value string to its visible text for lookup fields; an entry is reused until
        /// overwritten and is never removed.
        /// </summary>
        private Dictionary<string, string> _RelatedVisibleValue = new Dictionary<string, string>();

        /// <summary>
        /// The modified value is a clone, so editing it leaves the original untouched and
        /// IsModified can compare the two.
        /// </summary>
        public CardItem(IFieldValue value, Field field) : base(FilterSearchType.Equal)
        {
            ValueOriginal = value;
            ValueModified = value.Clone();
            Field = field;
            ModificationType = CardItemModificationType.Manually;
        }

        /// <summary>
        /// Values and the visible-text cache are copied, while Field and both relations are shared
        /// by reference.
        /// </summary>
        public CardItem(CardItem cardItem)
            : base(cardItem.SearchType)
        {
            ValueOriginal = cardItem.ValueOriginal.Clone();
            ValueModified = cardItem.ValueModified.Clone();
            Field = cardItem.Field;
            IsUpdateInProgress = cardItem.IsUpdateInProgress;
            ModificationType = cardItem.ModificationType;
            foreach (KeyValuePair<string, string> relval in cardItem._RelatedVisibleValue)
            {
                _RelatedVisibleValue.Add(relval.Key, relval.Value);
            }
            Relation = cardItem.Relation;
            RelationOriginal = cardItem.RelationOriginal;
        }

        public IFieldValue ValueOriginal { get; private set; }
        public IFieldValue ValueModified { get; private set; }
        public Field Field { get; private set; }
        public Relation Relation { get; set; }
        public Relation RelationOriginal { get; set; }
        public bool IsUpdateInProgress { get; set; }
        public CardItemModificationType ModificationType { get; set; }

        /// <summary>
        /// This overload writes into the existing value objects, while the IFieldValue overload
        /// replaces both with clones.
        /// </summary>
        public void SetRestoredValues(string valueRealOriginal, string valueRealModified, bool isFilter)
        {
            ValueOriginal.SetReal(valueRealOriginal, isFilter);
            ValueModified.SetReal(valueRealModified, isFilter);
        }              

        public void SetRestoredValues(IFieldValue valueRealOriginal, IFieldValue valueRealModified)
        {
            ValueOriginal = valueRealOriginal.Clone();
            ValueModified = valueRealModified.Clone();
        }      

        public CardItem Clone()
        {
            return new CardItem(this);
        }

        public string GetVisibleValue(){
            return GetVisibleValue(ValueModified, true, Field.IsFilter);
        }

        public string GetVisibleValue(bool withoutNewLines)
        {
            return GetVisibleValue(ValueModified, withoutNewLines);
        }

        /// <param name="withoutNewLines">true means we want a string which fits in one line</param>
        public string GetVisibleValue(bool withoutNewLines, bool showEmptyIsNull)
        {
            return GetVisibleValue(ValueModified, withoutNewLines, showEmptyIsNull);
        }

        /// <summary>
        /// Gets the visible value of the value from the database, using the same label formatting as GetVisibleValue.
        /// </summary>
        public string GetOriginalVisibleValue()
        {
            return GetOriginalVisibleValue(true);
        }

        /// <summary>
        /// Gets the visible value of the value from the database, using the same label formatting as GetVisibleValue.
        /// </summary>
        /// <param name="withoutNewLines">true means we want a string which fits in one line</param>
        public string GetOriginalVisibleValue(bool withoutNewLines)
        {
            return GetVisibleValue(ValueOriginal, withoutNewLines);
        }

        public string GetVisibleValue(IFieldValue value, bool withoutNewLines)
        {
            return GetVisibleValue(value, withoutNewLines, Field.IsFilter);
        }

        /// <summary>
        /// A lookup value with a cached text returns it at once, without newlines when asked.
        /// Otherwise the visible value comes from VisibleValueFormatter using the current Relation,
        /// and the raw value is used when the formatter returns null. For example, a cached real
        /// "C01" returns its stored text with no lookup.
        /// </summary>
        public string GetVisibleValue(IFieldValue value, bool withoutNewLines, bool showEmptyIsNull)
        {
            bool calculated = false;
            IFieldValue relatedValue = null;
            
            if (value.HasValue && IsLookupWithDifferentVisible)
            {
                string realValue = value.GetReal();
                if (_RelatedVisibleValue.ContainsKey(realValue))
                {
                    if (withoutNewLines)
                        return StringHelper.RemoveNewLine(_RelatedVisibleValue[realValue]);
                    else
                        return _RelatedVisibleValue[realValue];
                }

                calculated = true;
                relatedValue = VisibleValueFormatter.GetLookupValue(value, Relation, null);
            }
            if (relatedValue == null)
            {
                relatedValue = value;
            }

            // Only a freshly computed lookup is cached, which makes the next call for the same
            // real value a dictionary hit.
            if (calculated)
                StoreRelatedVisibleValue(value, relatedValue);

            return relatedValue.GetVisible(withoutNewLines,showEmptyIsNull);
        }

        public string GetTextEdit()
        {
            return ValueModified.GetEditable();
        }

        public DateTime? GetDate()
        {
            return GetDate(CardItemValueType.Modified);
        }

        /// <summary>
        /// The cast throws InvalidCastException when the field's value is not a date value.
        /// </summary>
        public DateTime? GetDate(CardItemValueType valueType)
        {
            var val = (DateFieldValue)GetValue(valueType);
            return val.CalculatedValue;
        }

        public DateTime? GetTime()
        {
            return GetTime(CardItemValueType.Modified);
        }

        public DateTime? GetTime(CardItemValueType valueType)
        {
            var val = (TimeFieldValue)GetValue(valueType);
            return val.CalculatedDateTimeValue;
        }

        public DateTime? GetDateTime()
        {
            var val = (DateTimeFieldValue)GetValue(CardItemValueType.Modified);
            return val.CalculatedValue;
        }      

        /// <summary>
        /// A null stored boolean reads as false.
        /// </summary>
        public bool GetBool()
        {
            var val = (BooleanFieldValue)GetValue(CardItemValueType.Modified);
            bool? real = val.RealObject;
            return real != null && (bool)real;
        }

        public double? GetDouble()
        {
            var val = (DecimalFieldValue)ValueModified;
            return val.RealObject;
        }

        /// <summary>
        /// A change means the null-ness differs or both hold different dates. So null to null
        /// returns false, and null to any date writes it and returns true.
        /// </summary>
        public bool SetDate(DateTime? newValue)
        {
            DateTime? newDate = newValue;
            DateTime? curDate = GetDate(CardItemValueType.Modified);

            if (newDate.HasValue != curDate.HasValue || (newDate.HasValue && newDate.GetValueOrDefault() != curDate.GetValueOrDefault()))
            {
                ((DateFieldValue)ValueModified).RealObject =
                    new DateOrTimeRealObjectInfo<DateTime?>(newValue);
                return true;
            }

            return false;  
        }

        public bool SetDateTime(DateTime? newValue)
        {
            DateTime? newDate = newValue;
            DateTime? curDate = GetDateTime();

            if (newDate.HasValue != curDate.HasValue || (newDate.HasValue && newDate.GetValueOrDefault() != curDate.GetValueOrDefault()))
            {
                ((DateTimeFieldValue)ValueModified).RealObject =
                    new DateOrTimeRealObjectInfo<DateTime?>(newValue);
                return true;
            }

            return false;  
        }

        public void SetToMinValue()
        {
            ValueModified.SetToMinValue();
        }

        /// <summary>
        /// Uses SetTimeValue rather than assigning RealObject as the date setters do.
        /// </summary>
        public bool SetTime(DateTime? newValue)
        {
            DateTime? newDate = newValue;
            DateTime? curDate = GetTime(CardItemValueType.Modified);

            if (newDate.HasValue != curDate.HasValue || (newDate.HasValue && newDate.GetValueOrDefault() != curDate.GetValueOrDefault()))
            {
                ((TimeFieldValue)ValueModified).SetTimeValue(newValue);
                return true;
            }

            return false;    
        }

        /// <summary>
        /// A null current value always counts as a change, so the new value is written and true
        /// returned.
        /// </summary>
        public bool SetBool(bool newValue)
        {
            if (ValueModified.HasValue)
            {
                var val = (BooleanFieldValue)ValueModified;
                bool? curVal = val.RealObject;
                if (curVal == newValue && curVal != null)
                {
                    return false;
                }
            }
            ((BooleanFieldValue)ValueModified).RealObject = newValue;
            return true;
        }

        public bool IsFlowField
        {
            get { return Field.IsFlowField(Relation); }
        }

        public bool IsFlowFieldCard
        {
            get { return Field.IsFlowFieldCard(Relation); }
        }

        public bool IsFlowFieldList
        {
            get { return Field.IsFlowFieldList(Relation); }
        }

        public bool IsLookup
        {
            get { return Field.IsLookup(Relation); }
        }

        internal bool IsLookupWithDifferentVisible
        {
            get { return Field.IsLookupWithDifferentVisible(Relation); }
        }

        public bool IsLookupCard
        {
            get { return Field.IsLookupCard(Relation); }
        }

        internal bool IsFlowFieldReport
        {
            get { return Field.IsFlowFieldReport(Relation); }
        }

        /// <summary>
        /// A field counts as scannable if its mobile type is barcode, if the related page has a
        /// barcode filter field, or if one is reachable through code-field relations.
        /// </summary>
        public bool IsBarcodeable()
        {
            return
                Field.MobileType == MobileType.Barcode ||
                (Relation != null && (Relation.RelatedPage.HasBarcodeFieldForFilter() || IsBarcodeableByCodeFieldRelations(Relation)));
        }

        /// <summary>
        /// Searches depth-first through the related code field's relations and stops at the first
        /// related page with a barcode filter field.
        /// </summary>
        private static bool IsBarcodeableByCodeFieldRelations(Relation relation)
        {
            if (relation.RelatedPgCodeField != null)
            foreach (Relation codeFieldsRelation in relation.RelatedPgCodeField.Relations.Values)
            {
                if (codeFieldsRelation.RelatedPage != null && codeFieldsRelation.RelatedPage.HasBarcodeFieldForFilter())
                    return true;
                if (IsBarcodeableByCodeFieldRelations(codeFieldsRelation))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Scanning also counts while a workflow runs, for scanning-only fields or fields that are
        /// mandatory to validate.
        /// </summary>
        public bool IsBarcodeableAndEditable(bool isWorkFlowInProgress)
        {
            return IsBarcodeable()
                && (Field.IsEditable || (isWorkFlowInProgress && Field.IsWorkflowScanningOnly) || (isWorkFlowInProgress && Field.WorkflowValidationBehavior == ValidationBehavior.MandatoryToValidate));
        }

        public void SetRelation(Relation rel, Relation relOri, IFieldValue relatedValue = null)
        {
            Relation = rel;
            RelationOriginal = relOri;

            // Caches relatedValue's text under the current modified value; a null relatedValue
            // caches nothing.
            StoreRelatedVisibleValue(ValueModified, relatedValue);
        }

        public bool IsModified
        {
            get { return !ValueModified.Equals(ValueOriginal); }
        }

        public bool SetTextReal(string newValue)
        {
            return SetTextReal(newValue,false);
        }

        public bool SetTextReal(string newValue, bool isFilter)
        {
            // Returns false without writing when both sides are null or the real strings match, so
            // callers learn whether anything changed.
            if (newValue == null && ValueModified.IsNull)
                return false;
            if (newValue == ValueModified.GetReal())
                return false;

            ValueModified.SetReal(newValue, isFilter);
            return true;
        }

        public bool SetTextReal(string newValue, string newVisibleValue, out bool visibleValueChanged)
        {
            // The cached visible text is replaced when it is new or different, and
            // visibleValueChanged reports that separately from the returned value change.
            visibleValueChanged = _RelatedVisibleValue.ContainsKey(newValue)
                ? (_RelatedVisibleValue[newValue] != newVisibleValue)
                : true;
            if (visibleValueChanged)
                _RelatedVisibleValue[newValue] = newVisibleValue;

            return SetTextReal(newValue);
        }

        public bool SetTextEdit(string newValue, bool isFilter, bool isOffline)
        {
            // Offline, non-filter code fields are upper-cased before parsing.
            if (isOffline && !isFilter && Field.IsCode)
                newValue = newValue.ToUpper();

            // The text is parsed through a fresh value from the factory, so the editable form
            // turns into the real form before SetTextReal compares it.
            IFieldValue fieldValue = FieldValueFactory.Create(Field);
            fieldValue.SetEditable(newValue,isFilter);
            return SetTextReal(fieldValue.GetReal(), isFilter);
        }

        public void ResetModification()
        {
            // Copies the original real value, null included, back into the modified value.
            ValueModified.SetReal(ValueOriginal.GetRealNullable(), false);
        }

        public void FinishUpdate(CardItem newItem)
        {
            // Both values become clones of the new item's values. Its cache entries overwrite
            // matching keys and other cached entries stay.
            ValueModified = newItem.ValueModified.Clone();
            ValueOriginal = newItem.ValueOriginal.Clone();
            foreach (KeyValuePair<string, string> pair in newItem._RelatedVisibleValue)
            {
                _RelatedVisibleValue[pair.Key] = pair.Value;
            }
        }

        internal bool SetOptionIndex(int index)
        {
            // Reading Field.Options first makes an out-of-range index throw before anything is
            // changed.
            Option option = Field.Options[index];
            var typedValue = (OptionFieldValue)ValueModified;
            if (!typedValue.IsNull)
            {
                if (typedValue.RealObject.Value == index)
                    return false;
            }

            typedValue.RealObject = index;
            return true;
        }

        /// <summary>
        /// at cases when the value depends from relations (e.g here it adds the visible value for the related item, mainly for lookup with different visible value) we create a mapping between value and relatedVisibleValue (e.g. for Virements - if the Virements are links - the visible and real value is the same),
        /// </summary>
        /// <param name="realValue">the real value</param>
        /// <param name="relatedValue">the code for that value</param>
        private void StoreRelatedVisibleValue(IFieldValue realValue, IFieldValue relatedValue)
        {
            // A lookup that finds no row hands back the value itself, which is not cached.
            if (relatedValue != null && !ReferenceEquals(relatedValue, realValue))
            {
                // The key is the real string and the text is kept with its newlines.
                _RelatedVisibleValue[realValue.GetReal()] = relatedValue.GetVisible(false, Field.IsFilter);
            }
        }

        public bool IsRelatedVisibleValueSet
        {
            get
            {
                return _RelatedVisibleValue.ContainsKey(ValueModified.GetReal()); ;
            }
        }

        internal void SaveTextField(string value)
        {
            // Non-editable fields and null or empty text leave the value unchanged.
            if (Field.IsEditable && !string.IsNullOrEmpty(value))
                SetTextReal(value);
        }

        public IFieldValue GetValue(CardItemValueType type)
        {
            switch (type)
            {
                case CardItemValueType.Original:
                    return ValueOriginal;
                case CardItemValueType.Modified:
                    return ValueModified;
                default:
                    // Any enum value other than Original or Modified throws.
                    throw new Exception("Invalid card item value type");
            }
        }

        public Relation GetRelation(CardItemValueType type)
        {
            switch (type)
            {
                case CardItemValueType.Original:
                    return RelationOriginal;
                case CardItemValueType.Modified:
                    return Relation;
                default:
                    throw new Exception("Invalid card item value type");
            }
        }

        public bool IsMinValueSet(CardItemValueType valueType)
        {
            return GetValue(valueType).IsMinValue;
        }

        public bool HasValue(CardItemValueType valueType)
        {
            return GetValue(valueType).HasValue;
        }

        public override string ToString()
        {
            // Produces the field name, then the original and the modified real values on separate
            // lines, marked O and M.
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0}:", Field.Name);
            sb.AppendLine();
            sb.AppendFormat(" O=\"{0}\"", ValueOriginal.GetReal());
            sb.AppendLine();
            sb.AppendFormat(" M=\"{0}\"", ValueModified.GetReal());
            return sb.ToString();
        }
    }
}
