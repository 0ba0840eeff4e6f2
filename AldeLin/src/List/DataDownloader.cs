/*
 * Fetches list data from the SOAP service or the local database, and turns filter criteria into
 * server filter strings. The DownloadData overloads convert each FilterCriteria to text with
 * GetServerFilter, read records through a stream reader and parse them into Data. LoadData reads
 * from the local database instead. It drops empty date and time filters and queries by parent when
 * the parent card is an unsynchronized offline creation. GetServerFilter handles three cases:
 * empty predefined values, plain values with quoting and search-type prefixes, and operator
 * expressions handled value by value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AldeLin.Card;
using AldeLin.Card.FieldValues;
using AldeLin.Database;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Utils;
using AldeLin.WebService;
using AldeLin.WebService.Caller;
using AldeLin.WebService.Parser;

namespace AldeLin.List
{
    public class DataDownloader
    {
        protected enum DownloadingMode
        {
            Offline,
            Online,
            ConnectedOffline
        }

        /// <summary>
        /// forceOnline overrides the page's offline flag. An offline page yields ConnectedOffline
        /// only when isConnectedOffline is set.
        /// </summary>
        protected static DownloadingMode GetDownloadingMode(Page page, bool forceOnline, bool isConnectedOffline)
        {
            if (!forceOnline && page.IsOffline)
            {
                if (!isConnectedOffline)
                    return DownloadingMode.Offline;
                return DownloadingMode.ConnectedOffline;
            }
            return DownloadingMode.Online;
        }

        public Data DownloadData(Page page, IList<FilterCriteriaCommon> filters)
        {
            // Defaults to 1000 records and no bookmark, so reading starts at the first record.
            return DownloadData(page, filters, 1000, null);
        }

        public Data DownloadData(Page page, IList<FilterCriteriaCommon> filters, int downloadLimit, string bookmarkKey)
        {
            // The reader is disposed once parsing returns, so DataParser has to read everything it
            // needs before then.
            using (StreamReader reader = SessionManager.Instance.SOAPCaller.GetReadMultipleReader(page.Name, downloadLimit, bookmarkKey, filters))
            {
                IList<DataItem> items = DataParser.Parse(reader, page, false);
                var data = new Data();
                foreach (DataItem item in items)
                    data.AddItem(item);
                return data;
            }
        }

        public Data DownloadData(Page page, IList<FilterCriteria> predefinedFilters, IList<FilterCriteria> configuredFilters)
        {
            var filters = new List<FilterCriteriaCommon>();
            // Option values are replaced by their index only on online pages not marked as
            // offline-used-in-online.
            var replaceOptionWithIndex = !page.OfflineUsedInOnline && !page.IsOffline; 
            if (predefinedFilters != null)
                foreach (FilterCriteria filter in predefinedFilters)
                    filters.Add(new FilterCriteriaCommon(filter.Field.Name, GetServerFilter(page, filter, replaceOptionWithIndex, true)));
            if (configuredFilters != null)
                foreach (FilterCriteria filter in configuredFilters)
                    filters.Add(new FilterCriteriaCommon(filter.Field.Name, GetServerFilter(page, filter, replaceOptionWithIndex, false)));
            return DownloadData(page, filters);
        }

        public Data LoadData(Page page, IList<FilterCriteria> predefinedFilterCrits, IList<FilterCriteria> configuredFilterCrits, bool allField, ChangeLogHierarchyItem parentCardHierarchyItem, IList<ListItem> aldeLinKeys)
        {
            return LoadData(page, predefinedFilterCrits, configuredFilterCrits, allField, parentCardHierarchyItem, aldeLinKeys, false);
        }

        public Data LoadData(Page page, IList<FilterCriteria> predefinedFilterCrits, IList<FilterCriteria> configuredFilterCrits, bool allField, ChangeLogHierarchyItem parentCardHierarchyItem, IList<ListItem> aldeLinKeys, bool onlineOnly)
        {
            // Configured Date, DateTime and Time filters without a value are dropped. Filters on
            // other field types are kept even when empty.
            IList<FilterCriteria> fixedConditionsFilters = new List<FilterCriteria>();
            if (configuredFilterCrits != null)
                foreach (var filter in configuredFilterCrits)
                {
                    var field = page.GetFieldByName(filter.Field.Name);
                    if(
                        filter.FieldValue.HasValue ||
                        !(field.IsDate || field.IsDateTime || field.IsTime))
                    {
                        fixedConditionsFilters.Add(filter);                        
                    }
                }
            var predefinedFilters = predefinedFilterCrits;
            var configFilters = fixedConditionsFilters;
            // When the parent is an unsynchronized offline creation, data is queried through the
            // parent's change log identity via ParentInfo. Otherwise allField decides the query.
            // Both queries cap results at 1000.
            if (IsParentCreatedOffline(parentCardHierarchyItem))
                return SessionManager.Instance.DatabaseManager.GetData(page, predefinedFilters, configFilters, new ParentInfo(parentCardHierarchyItem), 1000, aldeLinKeys, onlineOnly);
            return SessionManager.Instance.DatabaseManager.GetData(page, predefinedFilters, configFilters, !allField, 1000, aldeLinKeys, onlineOnly);
        }

        public static string GetServerFilter(Page page, FilterCriteria filter, bool replaceOptionWithIndex, bool predefined = false)
        {
            return GetServerFilter(page, filter.Field, filter.FieldValue, filter.SearchType, filter.IsFieldFilter, replaceOptionWithIndex, predefined);
        }

        public static string GetServerFilter(Page page, Field field, IFieldValue fieldValue, FilterSearchType filterSearchType, bool isFieldFilter, bool replaceOptionWithIndex, bool predefined)
        {
            bool isReport = page.Type == PageType.Report;
            // Report pages accept null values. Other pages throw, naming the page and field.
            if (fieldValue.IsNull && !isReport)
                throw new Exception("Filter is null: page  = " + page.Name + ", field = " + field.Name);
            bool isFilter = field.IsFilter;
            bool isOwnField = OwnFilterHelper.IsOwnField(field);

            FieldType type = field.Type;
            return GetServerFilter(isReport, isFilter, isOwnField, type, fieldValue, filterSearchType, isFieldFilter, replaceOptionWithIndex, predefined);
        }

        /// <summary>
        /// Worked case: a predefined Code filter with no value and Equal search gives "=''", while
        /// BeginMatch gives "''*". A plain DateTime value under Equal gets an "=" prefix, unless it
        /// is a report filter field whose rendered text is empty.
        /// </summary>
        public static string GetServerFilter(bool isReport, bool isFilter, bool isOwnField, FieldType fieldType, IFieldValue fieldValue, FilterSearchType filterSearchType, bool isFieldFilter, bool replaceOptionWithIndex, bool predefined)
        {
            if (fieldValue.IsNull && !isReport)
                throw new Exception("Filter is null");

            var result = string.Empty;
            var isDate = fieldType == FieldType.Date;
            var isDateTime = fieldType == FieldType.DateTime;
            var isTime = fieldType == FieldType.Time;
            var isCode = fieldType == FieldType.Code;
            var isText = fieldType == FieldType.Text;

            if (predefined && !isOwnField)
            {
                if ((!fieldValue.HasValue && (isCode || isText)) ||
                    (isDate && (fieldValue.IsMinValue)) ||
                    (isDateTime && (fieldValue.IsMinValue)) ||
                    (isTime && (fieldValue.IsMinValue)))
                {
                    if (filterSearchType == FilterSearchType.Equal)
                    {
                        // Returned directly because ApplySearchType adds nothing for Equal.
                        return "=''";
                    }
                    result = "''";
                    return ApplySearchType(filterSearchType, result);
                }
            }

            if (!fieldValue.ContainsOperator)
            {
                result = fieldValue.GetServerFilter(isReport, isFilter);
                if (predefined)
                {
                    if (isFieldFilter || (!fieldValue.HasValue))
                    {
                        // Text and Code values are quoted, with inner apostrophes doubled, so
                        // O'Neil becomes 'O''Neil'.
                        if (isText || isCode)
                            result = string.Format("'{0}'", StringHelper.ReplaceApostropheWithDoubleApostrophe(result));
                    }
                }
                if (isDateTime && filterSearchType == FilterSearchType.Equal)
                {
                    if (!isReport || !isFilter || result.Length > 0)
                    {
                        result = string.Format("={0}", result);
                    }
                }
                return ApplySearchType(filterSearchType, result);
            }
            else
            {
                // Operators are copied as they are, and each value part gets the search type on
                // its own. If the parts render as A, |, B under BeginMatch, the result is "A*|B*".
                // Parts of other types are ignored.
                foreach (IExpressionPart exprPart in fieldValue.ExpressionOriginal)
                {
                    if (exprPart.Type == ExpressionPartType.Operator)
                        result += exprPart.OriginalOperator;
                    else if (exprPart.Type == ExpressionPartType.Value)
                    {
                        result += ApplySearchType(filterSearchType, exprPart.FieldValue.GetServerFilter(isReport, isFilter));
                    }
                }
            }
            return result;
        }

        private static string ApplySearchType(FilterSearchType filterSearchType, string result)
        {
            // Equal and any case not listed return the text unchanged. AnyMatch wraps it in
            // asterisks, so "ab" becomes "*ab*".
            switch (filterSearchType)
            {
                case FilterSearchType.BeginMatch:
                    result += "*";
                    break;
                case FilterSearchType.AnyMatch:
                    result = string.Format("*{0}*", result);
                    break;
                case FilterSearchType.NotEqual:
                    result = string.Format("<>{0}", result);
                    break;
                case FilterSearchType.Greater:
                    result = string.Format(">{0}", result);
                    break;
                case FilterSearchType.GreaterOrEqual:
                    result = string.Format(">={0}", result);
                    break;
                case FilterSearchType.Less:
                    result = string.Format("<{0}", result);
                    break;
                case FilterSearchType.LessOrEqual:
                    result = string.Format("<={0}", result);
                    break;
            }

            return result;
        }

        /// <summary>
        /// Only the change log item at index 0 is examined. The result is true when that item is a
        /// creation that is not yet synchronized. A missing hierarchy item, card id or change log
        /// gives false.
        /// </summary>
        protected static bool IsParentCreatedOffline(ChangeLogHierarchyItem hierarchyItem)
        {
            if (hierarchyItem == null || hierarchyItem.UnifiedCardId == null || hierarchyItem.UnifiedCardId.CardId == null) return false;

            var changeLogItems = SessionManager.Instance.DatabaseManager.GetChangeLogItems(hierarchyItem.PageName, hierarchyItem.UnifiedCardId.CardId, UploadNeededType.All, false);
            if (changeLogItems.Count == 0) return false;

            var changeLogItem = changeLogItems[0];
            if (changeLogItem.Type == Offline.CLType.Creation && (!changeLogItem.IsStatusSynchronized)) return true;
            return false;
        }
    }
}
