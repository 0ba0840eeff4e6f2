/*
 * Creates new cards, either locally for offline pages or through the SOAP service, and builds the
 * upload record for a creation. Create branches on the page: offline pages get a locally built
 * card, prefilled from equality filters, the number series and a temporary key, which can then be
 * passed to OfflineLogicExecutor. Online pages call the service's CreateCard only when every
 * insert-required field is covered by a filter; otherwise they get an unsaved local card holding
 * the filter values. SynchOfflineCreation replays a creation against the service, and CreateData
 * turns the service's SOAP reply into Data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AldeLin.Database;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Offline;
using AldeLin.Resources.Strings;
using AldeLin.Synchronization;
using AldeLin.Utils;
using AldeLin.WebService;
using AldeLin.WebService.Caller;
using AldeLin.WebService.Exceptions;
using AldeLin.WebService.Parser;

namespace AldeLin.Card
{
    public class CardCreator
    {
        /// <summary>
        /// Forwards with executeOperationOrScript set to true, so offline creations always run
        /// through OfflineLogicExecutor.
        /// </summary>
        internal ModificationResult Create(
            Page page,
            Page listPage,
            IList<Card> parentCards,
            IList<FilterCriteria> predefinedFilters,
            ChangeLogHierarchyItem parentHierarchyItem,
            IProgressView progressView,
            out bool cancelled)
        {
            return Create(
                page,
                listPage,
                parentCards,
                predefinedFilters,
                parentHierarchyItem,
                progressView,
                true,
                out cancelled);
        }

        /// <summary>
        /// cancelled is only set by OfflineLogicExecutor on the offline path. Every other path
        /// leaves it false. When executeOperationOrScript is false, the offline card is returned as
        /// built, without executing any operation or script.
        /// </summary>
        internal ModificationResult Create(
            Page page,
            Page listPage,
            IList<Card> parentCards,
            IList<FilterCriteria> predefinedFilters,
            ChangeLogHierarchyItem parentHierarchyItem,
            IProgressView progressView,
            bool executeOperationOrScript,
            out bool cancelled)
        {
            cancelled = false;
            if (page.IsOffline)
            {
                var card = CreateOfflineCard(page, predefinedFilters);
                if (!executeOperationOrScript)
                    return new ModificationResult(card, parentHierarchyItem, CardModificationType.Creation);
                var connectedOfflineCreationMgt = new OfflineLogicExecutor(progressView);
                var result = connectedOfflineCreationMgt.Create(card, parentCards, parentHierarchyItem, out cancelled);
                if (cancelled)
                    return result;
                return result;
            }

            // Only Equal filters become preset values. BeginMatch, range and other filters are
            // dropped for creation.
            var listPredefinedFilters = predefinedFilters.Where(f => f.SearchType == FilterSearchType.Equal).ToList();
            var commonPredefinedFilters = listPredefinedFilters.Select(s => s.ToCommon()).ToList();

            // If any insert-required field lacks a filter, the server is not called and the code
            // falls through to the local card built below.
            var allRequiredFieldsAreFilled = AreAllRequiredFieldsFilled(page, commonPredefinedFilters);
            if (allRequiredFieldsAreFilled)
            {
                var result = SessionManager.Instance.SOAPCaller.CreateCard(page.Name, commonPredefinedFilters);
                var data = CreateData(page, result);

                try
                {
                    return new ModificationResult(
                        data.CreateCard(page, listPage),
                        parentHierarchyItem,
                        CardModificationType.Creation);
                }
                catch (CardNotFoundException cnf)
                {
                    Trace.LogError(cnf);
                    // Rethrows with the page name and filters for context, keeping the caught
                    // exception's inner exception rather than the caught exception itself.
                    throw new CardNotFoundException(page.Name, listPredefinedFilters, cnf.InnerException);
                }
            }

            // Builds one empty row with a slot for each page field. CreateCard then fills it from
            // the filter dictionary, keyed by field name. Two Equal filters on the same field make
            // ToDictionary throw.
            var localData = new Model.Data();
            localData.CreateItem(string.Empty, page.Fields.Count);
            try
            {
                return new ModificationResult(
                    localData.CreateCard(
                        page,
                        listPage,
                        listPredefinedFilters == null
                            ? null
                            : listPredefinedFilters.ToDictionary(pf => pf.Field.Name, pf => pf.FieldValue.GetReal()),
                        true),
                    parentHierarchyItem,
                    CardModificationType.Creation);
            }
            catch (CardNotFoundException cnf)
            {
                Trace.LogError(cnf);
                throw new CardNotFoundException(page.Name, listPredefinedFilters, cnf.InnerException);
            }
        }

        /// <summary>
        /// Used when syncing offline creations. Unlike Create, a missing required field throws
        /// instead of falling back to a local card.
        /// </summary>
        internal Card SynchOfflineCreation(Page page, IList<FilterCriteriaCommon> filterCrits)
        {
            var ok = AreAllRequiredFieldsFilled(page, filterCrits);
            if (!ok)
                throw new Exception("!areAllRequiredFieldsFilled");
            var result = SessionManager.Instance.SOAPCaller.CreateCard(page.Name, filterCrits);
            var data = CreateData(page, result);
            try
            {
                return data.CreateCard(page, null);
            }
            catch (CardNotFoundException cnf)
            {
                Trace.LogError(cnf);
                throw new CardNotFoundException(page.Name, filterCrits, cnf.InnerException);
            }
        }

        /// <summary>
        /// Parent page, key and id are null when parentInfo or its UnifiedCardId is missing.
        /// RelationNo falls back to -1 and FieldName to null only when parentInfo itself is null.
        /// </summary>
        internal UploadChangeLogInfo CreateUploadInfo(ClientInfo clientInfo, VisibleChangeLogItem changeLogItem, CLStatus uploadedState, ParentInfo parentInfo)
        {
            return new UploadChangeLogInfo
                   {
                       DeviceId = clientInfo.DeviceId,
                       QueryId = clientInfo.QueryId,
                       ChangeLogId = changeLogItem.Id,
                       CreationTime = changeLogItem.CreationTime,
                       PageName = changeLogItem.PageName,
                       Id = changeLogItem.CardId,
                       Type = CLType.Creation,
                       Status = uploadedState,
                       Parameters = changeLogItem.ModifiedValuesForUpload,
                       FirstLine = changeLogItem.FirstLine,
                       SecondLine = changeLogItem.SecondLine,
                       ErrorType = changeLogItem.ErrorType,
                       ErrorMessage = changeLogItem.ErrorText,
                       ParentPageName = (parentInfo == null || parentInfo.UnifiedCardId == null) ? null : parentInfo.UnifiedCardId.PageName,
                       ParentKey = (parentInfo == null || parentInfo.UnifiedCardId == null) ? null : parentInfo.UnifiedCardId.Key,
                       ParentId = (parentInfo == null || parentInfo.UnifiedCardId == null) ? null : parentInfo.UnifiedCardId.CardId,
                       ParentRelationNo = (parentInfo == null) ? -1 : parentInfo.RelationNo,
                       ParentFieldName = (parentInfo == null) ? null : parentInfo.FieldName,
                   };
        }

        /// <summary>
        /// Each insert-required field must match at least one filter by name. Filter values are not
        /// inspected, so a filter with an empty value still counts. A page with no required fields
        /// returns true.
        /// </summary>
        private bool AreAllRequiredFieldsFilled(Page page, IList<FilterCriteriaCommon> predefinedFilters)
        {
            foreach (Field field in page.Fields)
                if (field.IsRequiredForInsert)
                {
                    var ok = false;
                    foreach (var filter in predefinedFilters)
                        if (filter.FieldName == field.Name)
                        {
                            ok = true;
                            break;
                        }
                    if (!ok)
                        return false;
                }
            return true;
        }

        private static Card CreateOfflineCard(Page page, IList<FilterCriteria> filterCrits)
        {
            return CreateOfflineCard(page, filterCrits, null);
        }

        /// <summary>
        /// Fills items in a fixed order: defaults, then Equal filters, then the number series, then
        /// the temporary key. Because the series runs after the filters, it overwrites any filter
        /// value given for its own field.
        /// </summary>
        public static Card CreateOfflineCard(Page page, IList<FilterCriteria> filterCrits, OfflineCardId cardId)
        {
            List<CardItem> items = new List<CardItem>();
            // The last-modified field gets no item, so item positions may not match field indexes
            // when it sits before other fields; items are looked up by field name.
            foreach (Field f in page.Fields)
                if (!page.IsLastModifiedField(f))
                {
                    var fieldValue = FieldValues.FieldValueFactory.Create(f);
                    // Fields that have a default start at their type's minimum value, the same
                    // value CollectDefaultValues reports.
                    if (page.HasDefault(f))
                        fieldValue.SetToMinValue();
                    CardItem item = new CardItem(fieldValue, f);
                    items.Add(item);
                }
            bool keyAlreadySet = false;
            foreach (FilterCriteria filter in filterCrits.Where(f => f.SearchType == FilterSearchType.Equal))
            {
                var item = items.FirstOrDefault(i => i.Field.Name == filter.Field.Name);
                // Filters on fields without an item, such as the last-modified field, are skipped.
                if (item == null)
                    continue;
                // Values holding operators, such as ranges, cannot be stored as a single value, so
                // they are ignored here.
                if (!filter.FieldValue.ContainsOperator)
                {
                    // If SetTextReal rejects the value, the item stays unmarked and does not count
                    // as having set the key.
                    if (item.SetTextReal(filter.FieldValue.GetReal()))
                    {
                        if (page.HasTemporaryOfflineKey && item.Field.Name == page.TemporaryOfflineKeyFieldName)
                            keyAlreadySet = true;
                        item.ModificationType = CardItemModificationType.Manually;
                    }
                }
            }

            // SetNoSeries returns the series field name even when the value was rejected. When
            // that field is the temporary key field, the temporary key is not applied.
            if (SetNoSeries(page, items) == page.TemporaryOfflineKeyFieldName)
                keyAlreadySet = true;

            if (!keyAlreadySet)
                SetTemporaryOfflineKey(page, items);
            return new Card(page, page, items, null, cardId);
        }

        /// <summary>
        /// Maps each field that has a default to the text of its type's minimum value.
        /// </summary>
        public static IDictionary<string, string> CollectDefaultValues(Page page)
        {
            var filters = new Dictionary<string, string>();
            foreach (var field in page.GetFieldsWithDefault())
            {
                var value = FieldValues.FieldValueFactory.Create(field);
                value.SetToMinValue();
                filters[field.Name] = value.GetReal();
            }
            return filters;
        }

        /// <summary>
        /// Derives the next number from the stored Last value and saves it. For example, Last
        /// "INV0099" with increment 1: the digits at positions 6 to 3 end at 'V', giving run "0099"
        /// = 99. 100 is padded to width 4 as "0100", and the prefix "INV" gives "INV0100". For
        /// "A12B" the result is "A13B". The width only grows when needed: "9" becomes "10". Every
        /// offline creation on a page with a series advances the stored series.
        /// </summary>
        private static string SetNoSeries(Page page, List<CardItem> items)
        {
            var noSeries = SessionManager.Instance.DatabaseManager.GetNoSeries(page.Name);
            if (noSeries == null)
            {
                return null;
            }

            var field = page.GetFieldByName(noSeries.FieldName);
            // The series names a field the page does not have.
            if (field == null)
            {
                throw new Exception("Invalid no series configuration: field name is empty!");
            }

            //get no series structure
            var startNumberPos = -1;
            var endNumberPos = -1;

            if (!String.IsNullOrEmpty(noSeries.Last))
            {
                //last is used to get pattern
                for (int i = noSeries.Last.Length - 1; i >= 0; i--)
                {
                    var c = noSeries.Last[i];
                    if (char.IsNumber(c))
                    {
                        // The first digit found from the end fixes the end. Each further digit in
                        // the same run moves the start left. The first non-digit after the run
                        // ends the scan, so earlier digit groups are ignored.
                        if (endNumberPos == -1)
                            endNumberPos = i;
                        else
                            startNumberPos = i;
                    }
                    else if (endNumberPos != -1)
                        break;
                }
            }

            // Throws when Last is empty or contains no digits.
            if (endNumberPos == -1)
            {
                throw new Exception(Strings.ERROR_INVALID_NO_SERIES);
            }

            // A run of one digit leaves startNumberPos unset, so it is set to the end.
            if (startNumberPos == -1)
                startNumberPos = endNumberPos;

            var lastNoString = noSeries.Last.Substring(startNumberPos, endNumberPos - startNumberPos + 1);
            // Throws if the digit run exceeds the Int32 range.
            var lastNo = Int32.Parse(lastNoString);

            var newNoString = (lastNo + noSeries.Increment).ToString("D" + (endNumberPos - startNumberPos + 1));
            var prefix = string.Empty;
            var suffix = string.Empty;
            if (startNumberPos >= 0)
                prefix = noSeries.Last.Substring(0, startNumberPos);
            if (endNumberPos != noSeries.Last.Length - 1)
                suffix = noSeries.Last.Substring(endNumberPos + 1);
            var result = prefix + newNoString + suffix;

            // First throws if the series field has no item, which is the case for the
            // last-modified field.
            var item = items.First(i => i.Field.Name == field.Name);
            // The series is only advanced and persisted when the item accepts the new value.
            if (item.SetTextReal(result))
            {
                item.ModificationType = CardItemModificationType.Manually;
                noSeries.Last = result;
                SessionManager.Instance.DatabaseManager.UpdateNoSeries(noSeries);
            }
            return field.Name;
        }

        /// <summary>
        /// Applies the key from GetTemporaryOfflineKey(0) only if the page has such a key and the
        /// field has an item. It is marked ByOperation, unlike the Manually mark given to filter
        /// and series values.
        /// </summary>
        private static void SetTemporaryOfflineKey(Page page, List<CardItem> items)
        {
            if (!page.HasTemporaryOfflineKey)
                return;
            var item = items.FirstOrDefault(f => f.Field.Name == page.TemporaryOfflineKeyFieldName);
            if (item == null)
                return;
            if (item.SetTextReal(page.GetTemporaryOfflineKey(0)))
                item.ModificationType = CardItemModificationType.ByOperation;
        }

        /// <summary>
        /// Parses the SOAP reply into rows for the page and adds them to a new Data in parse order.
        /// </summary>
        public static Data CreateData(Page page, string soap)
        {
            Data data;
            IList<DataItem> items = DataParser.Parse(soap, page, false);
            data = new Data();
            foreach (DataItem item in items)
                data.AddItem(item);
            return data;
        }
    }
}
