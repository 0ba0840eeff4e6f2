/*
 * Models one field's row in a filter editor. It pairs a page field with its filter criteria,
 * decides which pickers and barcode input apply, and checks entered text. Validate first writes
 * the text into the criteria's field value, then checks that the chosen search type fits the
 * operators in the parsed expression, and stores the outcome in IsError. SetSearchType changes the
 * type and reruns that check on the current editable text, so the error flag follows the latest
 * type and value.
 */
using AldeLin.Barcode;
using AldeLin.Card.FieldValues;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Utils.Modal;
using AldeLin.ViewModelController;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AldeLin.List.Filter
{
    public class FilterItem
    {
        public Page Page { get; private set; }
        public Field Field { get; private set; }
        public FilterCriteria Filter { get; set; }
        public IList<BarcodeFieldInfo> BarcodeFieldInfos { get; private set; }
        public IList<FilterCriteria> RelPagePredefinedFilters { get; set; }

        private string _Caption;
        public string Caption
        {
            get
            {
                // Only null falls back to the field's localized name; an empty caption that was
                // set explicitly is shown as empty.
                if (this._Caption == null)
                {
                    return Field.LocalizedName;
                }
                else
                {
                    return this._Caption;
                }
            }
            set
            {
                this._Caption = value;
            }
        }

        public bool FilterTypeVisible
        {
            get
            { 
                // Flow-filter fields never offer a search-type choice, even when the field has
                // search types.
                return Field.HasSearchType && Field.Class != AldeLin.Model.Configuration.FieldClass.FlowFilter;
            }
        }

        public void SetSearchType(FilterSearchType searchType)
        {
            Filter.SearchType = searchType;
            this.Validate(Filter.FieldValue.GetEditable());
        }
        public bool HasEditor
        {
            get
            {
                // Any one of these makes a picker available: option or boolean values, at least
                // one valid relation, or a date, date-time or time type.
                return Field.IsOption || Field.IsBoolean || Field.GetValidRelations().Count > 0 ||
                    Field.IsDate || Field.IsDateTime || Field.IsTime;
            }
        }

        public bool IsBarcodingEnabled { get; private set; }

        private bool _IsError;
        public bool IsError 
        {
            get
            {
                return _IsError;
            }
            set
            {
                this._IsError = value;
            }
        }

        public IList<MNMenuItem> LookupMenuItems { get; set; }

        public FilterItem(Page page, Field field, FilterCriteria filter, bool isBarcodingEnabled, IList<BarcodeFieldInfo> barcodeFieldInfos, IList<FilterCriteria> relPagePredefinedFilters = null)
        {
            this.Page = page;
            this.Field = field;
            this.Filter = filter;
            this.BarcodeFieldInfos = barcodeFieldInfos;
            // Barcoding needs both the flag and at least one barcode field info; barcodeFieldInfos
            // must not be null because its Count is read.
            this.IsBarcodingEnabled = isBarcodingEnabled && barcodeFieldInfos.Count > 0;
            this.RelPagePredefinedFilters = relPagePredefinedFilters;
        }

        public void Validate(string value)
        {
            // The value check runs first, so text that can't be parsed is reported without looking
            // at the search type.
            if (!ValidateValue(value))
            {
                IsError = true;
                return;
            }
            if (!ValidateSearchType())
            {
                IsError = true;
                return;
            }
            IsError = false;
        }

        private bool ValidateValue(string value)
        {
            // Null means there is no new text: the stored field value is kept and counts as valid.
            if (value == null)
            {
                return true;
            }
            try
            {
                // Parsing and storing happen in one call, so valid text also becomes the filter's
                // new value; only a FormatException is read as invalid input.
                this.Filter.FieldValue.SetEditable(value, true);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
                       
        }
        private bool ValidateSearchType()
        {
            // There is nothing to check when the type choice is hidden, the type is Equal, or no
            // field value exists.
            if (!FilterTypeVisible || this.Filter.SearchType == FilterSearchType.Equal
                || this.Filter.FieldValue == null)
            {
                return true;
            }
            if (!this.Filter.FieldValue.ContainsOperator)
            {
                return true;
            }

            // With a non-Equal search type, the expression may combine its parts only with Equal,
            // And or Or; any other operator marks the item as in error.
            if (this.Filter.FieldValue.ExpressionProcessed.Any(part => 
                part.Type == AldeLin.Card.FieldValues.ExpressionPartType.Operator && 
                part.OperatorType != OperatorType.Equal && 
                part.OperatorType != OperatorType.And &&
                part.OperatorType != OperatorType.Or
                ))
            {
                return false;
            }

            return true;
        }
    }
}
