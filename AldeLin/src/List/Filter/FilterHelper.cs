/*
 * Builds the filter rows a list page offers, loads and saves flow-filter values through the
 * session's database manager, and turns relation and offline page filters into predefined filter
 * criteria. GetFilterItems and GetFlowFilterItems create FilterItem objects from page fields.
 * SaveFlowFilters compares the user's criteria with the stored FlowFilterItem rows and writes the
 * new or changed ones. A server schema of at least 4.6 means RealValue, the server filter text, is
 * the stored column that counts; on older schemas VisibleValue, the editable text, counts instead.
 * This choice applies when flow filters are loaded, saved and read into card relation filters.
 */
using AldeLin.Barcode;
using AldeLin.Card;
using AldeLin.Card.FieldValues;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AldeLin.List.Filter
{
    static class FilterHelper
    {
        public static List<FilterItem> GetFilterItems(Model.Configuration.Page page, IList<ListFilterCriteria> predefinedFilters,
            IList<ListFilterCriteria> configuredFilters)
        {
            // Passes skipFlowField as true, so callers of this overload never get flow-filter
            // fields back; the four-argument form lets them be included.
            return GetFilterItems(page, predefinedFilters, configuredFilters, true);
        }

        public static List<FilterItem> GetFilterItems(Model.Configuration.Page page, IList<ListFilterCriteria> predefinedFilters,
            IList<ListFilterCriteria> configuredFilters, bool skipFlowField)
        {
            // Barcoding counts as available only when it is both enabled and initialized; the flag
            // is computed once and passed to every item.
            var isBarcodingEnabled = BarcodeManager.IsEnabled && BarcodeManager.IsInitialized;
            var isOfflineTable = page.IsOffline;

            var filterItems = new List<FilterItem>();
            // Items keep the page's field order; each field passes a series of exclusion checks
            // before an item is built for it.
            foreach (var field in page.Fields)
            {
                //Check if the field is already predefined as a filter
                if (predefinedFilters != null)
                {
                    //Check if the field is predefined as a filter
                    if (predefinedFilters.Any(pf => pf.Field.Name == field.Name))
                    {
                        continue;
                    }
                }

                if (configuredFilters != null)
                {
                    // Only ungrouped configured filters remove the field here; grouped ones keep
                    // their item and receive the configured criteria in the second pass below.
                    if (configuredFilters.Any(pf => pf.Field.Name == field.Name && !pf.IsGrouped))
                    {
                        continue;
                    }
                }

                // Menu fields, hidden fields, blob fields and global fields never become filter
                // items.
                if (field.IsDisplayInMenu || !field.IsVisible || field.IsBlob || field.IsGlobal)
                {
                    continue;
                }

                if (skipFlowField && field.Class == FieldClass.FlowFilter)
                {
                    continue; //Flow filters are shown in the flow filter strip
                }

                // Only offline pages consult page.Filters, which matches GetPageFilters returning
                // page filters for offline pages only.
                if (isOfflineTable)
                {
                    if (page.Filters.Any(f => f.SourceField.Name == field.Name))
                    {
                        continue; //Offline filters cannot be changed, so they don't need to be shown as filter items
                    }
                }

                IList<BarcodeFieldInfo> barcodeFieldInfos = RelatedBarcodeHelper.GetBarcodeFieldsForField(field);

                // The default criteria holds an empty value and uses Equal when the field has a
                // search type, Contains otherwise.
                filterItems.Add(new FilterItem(
                    page,
                    field,
                    new FilterCriteria(
                        field,
                        FieldValueFactory.Create(field),
                        field.HasSearchType ? FilterSearchType.Equal : FilterSearchType.Contains),
                    isBarcodingEnabled,
                    barcodeFieldInfos));
            }

            if (configuredFilters != null)
            {
                // Second pass over the surviving items: the first configured entry with the same
                // field name replaces the default criteria through Copy().
                foreach (var filterItem in filterItems)
                {
                    var filterCriteria = configuredFilters.FirstOrDefault(cf => cf.Field.Name == filterItem.Field.Name);
                    if (filterCriteria != null)
                    {
                        filterItem.Filter = filterCriteria.Copy();
                    }
                }
            }

            return filterItems;
        }

        public static List<FilterItem> GetFlowFilterItems(Model.Configuration.Page page)
        {
            var isBarcodingEnabled = BarcodeManager.IsEnabled && BarcodeManager.IsInitialized;

            // One item per flow-filter field, in page order, each starting with an empty value and
            // the search type FilterCriteria uses by default.
            var filterItems = page.Fields.Where(f => f.Class == FieldClass.FlowFilter).Select(f => new FilterItem(page,
                f,
                new FilterCriteria(
                    f,
                    FieldValueFactory.Create(f)),
                isBarcodingEnabled,
                RelatedBarcodeHelper.GetBarcodeFieldsForField(f))
                ).ToList();

            // Returning early avoids both database calls when the page has no flow-filter fields.
            if (filterItems.Count == 0)
            {
                return filterItems; //No flow filter fields
            }

            // Decides which stored column is read back: on 4.6 or later RealValue is parsed as a
            // server filter, otherwise VisibleValue is parsed as editable text.
            var isServerFilter = SessionManager.Instance.DatabaseManager.IsServerSchemaVersionMin(4, 6);

            var ff = SessionManager.Instance.DatabaseManager.GetFlowFilters(page.Name);

            foreach (var filterItem in filterItems)
            {
                // The rows come from GetFlowFilters for this page, so matching on field name alone
                // finds the saved value.
                var savedFilterItem = ff.FirstOrDefault(ff1 => ff1.FieldName == filterItem.Field.Name);
                // A field with no saved row keeps the empty value it was built with.
                if (savedFilterItem != null)
                {
                    if (isServerFilter)
                    {
                        filterItem.Filter.FieldValue = FieldValueFactory.CreateWithServerFilterValue(filterItem.Field, savedFilterItem.RealValue);
                    }
                    else
                    {
                        filterItem.Filter.FieldValue = FieldValueFactory.CreateWithEditableValue(filterItem.Field, savedFilterItem.VisibleValue);
                    }
                }
            }

            return filterItems;
        }

        public static IList<FlowFilterItem> SaveFlowFilters(Model.Configuration.Page[] pages, IList<ListFilterCriteria> filters)
        {
            // Saved rows for all pages are loaded up front, which is why the lookup below must
            // match PageName as well as FieldName.
            var ff = new List<FlowFilterItem>();

            foreach (var p in pages)
            {
                ff.AddRange(SessionManager.Instance.DatabaseManager.GetFlowFilters(p.Name));
            }

            var updatedItems = new List<FlowFilterItem>();

            // A single UTC tick timestamp is shared by every row stamped in this save.
            var modifiedTime = DateTime.Now.ToUniversalTime().Ticks;
            var isServerFilter = SessionManager.Instance.DatabaseManager.IsServerSchemaVersionMin(4, 6);

            foreach (var page in pages)
            {
                // pages[0] is the main page, compared by name; the index is only evaluated inside
                // the loop, so an empty array never reaches it.
                var isMainPage = page.Name == pages[0].Name;
                foreach (var field in page.Fields.Where(f => f.Class == FieldClass.FlowFilter))
                {
                    // Criteria are matched by field name only, so one criteria applies to every
                    // same-named flow-filter field across the pages.
                    var filterItem = filters.FirstOrDefault(f => f.Field.Name == field.Name);
                    var ffi = ff.FirstOrDefault(fi => fi.PageName == page.Name && fi.FieldName == field.Name);

                    if (filterItem == null)
                    {
                        //Reset flow filter
                        if (isMainPage)
                        {
                            // With no stored row, the main page gets a new empty row with no
                            // ModifiedTime.
                            if (ffi == null)
                            {
                                updatedItems.Add(new FlowFilterItem
                                {
                                    PageName = page.Name,
                                    FieldName = field.Name,
                                    RealValue = string.Empty,
                                    VisibleValue = string.Empty
                                });
                            }
                            else if (!string.IsNullOrEmpty(ffi.VisibleValue) || !string.IsNullOrEmpty(ffi.RealValue))
                            {
                                // We need to clear the existing value on the table (so set to empty string rather than 
                                // null). We don't do this for child tables as doesn't make UX sense for child tables
                                // to still have flow filters if reset belongs to main page.
                                ffi.RealValue = string.Empty;
                                ffi.VisibleValue = string.Empty;
                                ffi.ModifiedTime = modifiedTime;
                                updatedItems.Add(ffi);
                            }
                        }

                        // Child pages with no criteria keep their stored rows untouched.
                        continue;
                    }

                    // Both forms are computed so that whichever column the schema treats as
                    // authoritative can be compared below.
                    var serverFilterValue = filterItem.FieldValue.GetServerFilter(false, true);
                    var editableValue = filterItem.FieldValue.GetEditable();

                    // A new row is stamped with the save time only when the value is set; an empty
                    // value leaves ModifiedTime null.
                    if (ffi == null)
                    {
                        updatedItems.Add(new FlowFilterItem
                        {
                            PageName = page.Name,
                            FieldName = field.Name,
                            RealValue = serverFilterValue,
                            VisibleValue = editableValue,
                            ModifiedTime = filterItem.FieldValue.HasValue ? modifiedTime : (long?)null
                        });
                        continue;
                    }

                    // Only the authoritative column is compared. For example, on 4.6 or later, a
                    // stored RealValue of "10..20" against a new "10..30" updates both columns and
                    // stamps the row.
                    if ((isServerFilter && serverFilterValue != ffi.RealValue) || (!isServerFilter && editableValue != ffi.VisibleValue))
                    {
                        ffi.RealValue = serverFilterValue;
                        ffi.VisibleValue = editableValue;
                        ffi.ModifiedTime = modifiedTime;
                        updatedItems.Add(ffi);
                    }
                    else if (filterItem.FieldValue.HasValue && string.IsNullOrEmpty(ffi.RealValue))
                    {
                        ffi.RealValue = serverFilterValue;
                        ffi.VisibleValue = editableValue;
                        ffi.ModifiedTime = null;
                        updatedItems.Add(ffi);
                    }
                }
            }

            // Every collected row is written in one call, including new empty rows for the main
            // page.
            SessionManager.Instance.DatabaseManager.UpdateFlowFilters(updatedItems);
            // All rows are written, but only those whose Modified flag is set are returned to the
            // caller.
            return updatedItems.Where(ffi => ffi.Modified).ToList();
        }

        public static FilterSearchType ConvertComparisonTypeToSearchType(ComparisonType compType)
        {
            // Each comparison maps to the search type of the same name; any other ComparisonType
            // falls back to Equal.
            switch (compType)
            {
                case ComparisonType.Equal:
                    return FilterSearchType.Equal;
                case ComparisonType.NotEqual:
                    return FilterSearchType.NotEqual;
                case ComparisonType.Greater:
                    return FilterSearchType.Greater;
                case ComparisonType.GreaterOrEqual:
                    return FilterSearchType.GreaterOrEqual;
                case ComparisonType.Less:
                    return FilterSearchType.Less;
                case ComparisonType.LessOrEqual:
                    return FilterSearchType.LessOrEqual;
                default:
                    return FilterSearchType.Equal;
            }
        }

        public static void AddPagePredefinedFilters(Model.Configuration.Page page, ListFilter filter)
        {
            // GetPageFilters yields nothing for online pages, so this adds predefined filters only
            // on offline pages.
            foreach (var f in GetPageFilters(page))
            {
                filter.AddPredefined(f.SourceField, FieldValueFactory.CreateWithRealValue(f.SourceField, f.Value),
                    ConvertComparisonTypeToSearchType(f.ComparisonType));
            }
        }

        public static void AddPagePredefinedFilters(Model.Configuration.Page page, List<FilterCriteria> predefinedFilters)
        {
            foreach (var currentFilter in GetPageFilters(page))
            {
                // An earlier criteria for the same field is replaced, so the page filter wins.
                // Remove takes out only the first match, so any further duplicates already in the
                // list stay.
                FilterCriteria existingFilter = predefinedFilters.FirstOrDefault(f => f.Field.Name == currentFilter.SourceField.Name);
                if (existingFilter != null)
                {
                    predefinedFilters.Remove(existingFilter);
                }

                predefinedFilters.Add(new FilterCriteria(currentFilter.SourceField, FieldValueFactory.CreateWithRealValue(currentFilter.SourceField, currentFilter.Value),
                ConvertComparisonTypeToSearchType(currentFilter.ComparisonType)));
            }
        }

        private static IEnumerable<Model.Configuration.Filter> GetPageFilters(Model.Configuration.Page page)
        {
            // Online pages contribute no page filters.
            if (!page.IsOffline)
            {
                return new List<Model.Configuration.Filter>();
            }

            return page.Filters;
        }


        public static IList<FilterCriteria> GetCardPredefinedFiltersForCreation(Card.Card card, Relation relation)
        {
            // Creation reads the Modified card values and drops entries of FilterType.Filter.
            return GetCardPredefinedFilters(card, relation, CardItemValueType.Modified, true);
        }

        public static IList<FilterCriteria> GetCardPredefinedFilters(Card.Card card, Relation relation)
        {
            return GetCardPredefinedFilters(card, relation, CardItemValueType.Modified, false);
        }

        public static IList<FilterCriteria> GetCardPredefinedFilters(Card.Card card, Relation relation, CardItemValueType cardItemValueType)
        {
            return GetCardPredefinedFilters(card, relation, cardItemValueType, false);
        }

        private static IList<FilterCriteria> GetCardPredefinedFilters(Card.Card card, Relation relation, CardItemValueType cardItemValueType, bool isForCreation)
        {
            List<FilterCriteria> predefinedFilters = new List<FilterCriteria>();

            // A null relation yields an empty list without touching the database.
            if (relation == null)
            {
                return predefinedFilters;
            }

            // Flow filters of the card's page are loaded once and reused for every relation
            // filter.
            IList<FlowFilterItem> ff = SessionManager.Instance.DatabaseManager.GetFlowFilters(card.Page.Name);

            foreach (var filter in relation.Filters)
            {
                IFieldValue r = null;
                if (filter.Type == FilterType.Field)
                {
                    // The relation's source field is expected to exist on the card page, since its
                    // Class is read directly.
                    var srcField = card.Page.GetFieldByName(filter.SourceField.Name);
                    if (srcField.Class == FieldClass.FlowFilter)
                    {
                        FlowFilterItem ffItem = ff.FirstOrDefault(ff1 => ff1.FieldName == srcField.Name);
                        var isServerFilter = SessionManager.Instance.DatabaseManager.IsServerSchemaVersionMin(4, 6);

                        // A flow filter with no saved row, or with its authoritative column empty,
                        // adds no criteria.
                        if (ffItem == null || (isServerFilter && string.IsNullOrEmpty(ffItem.RealValue)) || (!isServerFilter && string.IsNullOrEmpty(ffItem.VisibleValue)))
                        {
                            continue; //Skip if empty
                        }

                        if (isServerFilter)
                        {
                            r = FieldValueFactory.CreateWithServerFilterValue(srcField, ffItem.RealValue);
                        }
                        else
                        {
                            r = FieldValueFactory.CreateWithEditableValue(srcField, ffItem.VisibleValue);
                        }
                    }
                    else
                    {
                        // For an ordinary field, the value comes from the card item of the same
                        // name in the requested value type. If there is no such item, r stays null
                        // and nothing is added.
                        var it = card.Items.FirstOrDefault(i => i.Field.Name == filter.SourceField.Name);
                        if (it != null)
                        {
                            r = it.GetValue(cardItemValueType);
                        }
                    }
                }
                else
                {
                    // The other filter types are constants or current-time filters; Filter-type
                    // entries are skipped only when a record is being created.
                    if (filter.Type == FilterType.Filter && isForCreation)
                    {
                        // Predefined Filters are not applicable for the record creation 
                        continue;
                    }

                    // A current-time filter becomes a date value for the destination field, taken
                    // at the moment of the call.
                    if (filter.IsCurrentTimeSetNeeded)
                    {
                        r = FieldValueFactory.CreateWithDate(filter.DestField, DateTime.Now);
                    }
                    else
                    {
                        // A constant with a null Value still yields a criteria, because r is
                        // non-null with an empty value.
                        r = FieldValueFactory.Create(filter.DestField);
                        if (filter.Value != null)
                        {
                            r.SetReal(filter.Value);
                        }
                    }
                }

                if (r != null)
                {
                    // The criteria is keyed on the destination field and keeps the relation
                    // filter's type.
                    FilterCriteria f = new FilterCriteria(filter.DestField, r, FilterHelper.ConvertComparisonTypeToSearchType(filter.ComparisonType), false, filter.Type);
                    predefinedFilters.Add(f);
                }
            }

            return predefinedFilters;
        }

        public static void ApplyLastUsedSearchType(SavedFilter savedFilter, List<FilterItem> filters, List<string> configuredFilterNames)
        {
            // A null saved filter leaves every search type unchanged.
            if (savedFilter != null)
            {
                foreach (var fi in filters)
                {
                    if (!configuredFilterNames.Contains(fi.Filter.Field.Name)) //otherwise, SearchTexts are displayed problematically in filters with configured operator
                    {
                        // Only configured entries whose IsOwn is false supply a search type, and
                        // the first one matching the field name is used.
                        ListFilterCriteria cf = savedFilter.ConfiguredFilters.Where(c => c.Field.Name == fi.Filter.Field.Name && c.IsOwn == false).FirstOrDefault();
                        if (cf != null)
                            fi.Filter.SearchType = cf.SearchType;
                    }
                };
            }
        }

        public static string AppendApostrophesToBarcode(string barcode, Field field)
        {
            // For example, the barcode 12345 on a code or text field becomes '12345', while
            // flow-filter fields and other field kinds get it back unchanged.
            if (field.Class == FieldClass.FlowFilter)
            {
                return barcode; //Do not append to flow filters
            }

            if (!field.IsCode && !field.IsText)
            {
                return barcode;
            }

            return string.Format("'{0}'", barcode);
        }

        public static List<FilterCriteria> CollectListPredefinedFilters(List<FilterCriteria> listPredefinedFilters,
            Relation relation)
        {
            var predefinedFilters = new List<FilterCriteria>();

            if (relation == null)
            {
                return predefinedFilters;
            }

            foreach (var filter in relation.Filters)
            {
                // Relation filters without a destination field cannot form criteria and are
                // skipped.
                if (filter.DestField == null)
                    continue;

                if (filter.SourceField == null)
                {
                    // Case when "filter" is constant.
                    // For example, we need to filter records by "Location Code" with value "My location".
                    // In this case "filter" has DestField = "Location Code" and Value = "My location".
                    predefinedFilters.Add(new FilterCriteria(filter.DestField, FieldValueFactory.CreateWithRealValue(filter.DestField, filter.Value), FilterHelper.ConvertComparisonTypeToSearchType(filter.ComparisonType)));
                }
                else
                {
                    // Case when "filter" refers to one of the list pedefined filters
                    if (listPredefinedFilters != null)
                    {
                        // The Type condition tests the relation filter, not the list entry, so a
                        // source-bound filter of any other type adds nothing.
                        var predefinedFilter = listPredefinedFilters.Where(f => f.Field.Name == filter.SourceField.Name && filter.Type == FilterType.Field).FirstOrDefault();
                        if (predefinedFilter != null)
                        {
                            // The matched list filter's real value is carried over to the
                            // destination field with the relation's comparison type.
                            predefinedFilters.Add(new FilterCriteria(filter.DestField, FieldValueFactory.CreateWithRealValue(filter.DestField, predefinedFilter.FieldValue.GetReal()), FilterHelper.ConvertComparisonTypeToSearchType(filter.ComparisonType)));
                        }
                    }
                }
            }

            return predefinedFilters;
        }
    }
}
