/*
 * Builds list rows for a configured page, either from the local offline store or from a download,
 * and turns raw data items into ListItem objects with parsed field values. GetDownloadingMode
 * decides the path: offline loads locally, online downloads, and connected offline does both and
 * then reconciles them. Reconciliation gives each downloaded item a persistent offline card id in
 * both the backup and the main database, and marks leftover local items for delete. Local loads
 * are narrowed by filters taken from the "AldeLinKey" page, except on that page itself. Image
 * files are fetched only when the data came from a download.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Card.FieldValues;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Utils;
using AldeLin.Database;
using AldeLin.Utils.ValueFormatter;
using AldeLin.Resources.Strings;

namespace AldeLin.List
{
    public class ListDownloader : DataDownloader
    {
        /// <summary>
        /// Always reads local data through LoadData; it never downloads and never fetches image
        /// files.
        /// </summary>
        public IList<ListItem> Load(ListLoadParam param)
        {
            // Filters from the user key
            var aldeLinKeyFilters = CollectAldeLinKeyFilters(param);
            // Load the local offline data
            var data = LoadData(param.Page, param.PredefinedFilters, param.ConfiguredFilters, param.AllField, param.ParentCardHierarchyItem, aldeLinKeyFilters, param.OnlineOnly);
            return CreateList(data, param.Page.FirstLineFormat, param.Page.SecondLineFormat, param.Page.Fields);
        }

        /// <summary>
        /// Returns null on the AldeLinKey page itself, so loading the key page does not filter it
        /// by its own key.
        /// </summary>
        private IList<ListItem> CollectAldeLinKeyFilters(ListLoadParam param)
        {
            // we are on the AldeLinKey page. No additional filtering is needed here
            if (param.Page.Name == "AldeLinKey") return null;
            // The user's key selection for this page supplies the key number; together with the
            // page's TableNo it selects the matching rows of the AldeLinKey page, and those rows
            // are passed on to LoadData.
            var userKeySelection = SessionManager.Instance.DatabaseManager.GetUserKeySelection(param.Page);
            return LoadAldeLinKey(new List<FilterCriteriaCommon>
								{
									new FilterCriteriaCommon("TableNo", param.Page.TableNo.ToString()), new FilterCriteriaCommon("No", userKeySelection.KeyNo.ToString())
								});
        }

        /// <summary>
        /// Returns items built from whichever data set ends up in data: the local set in offline
        /// mode, or the downloaded set in online and connected offline modes.
        /// </summary>
        public IList<ListItem> LoadOrDownload(ListDownloadParam param)
        {
            DownloadingMode mode = GetDownloadingMode(param.Page, param.ForceDownload, param.IsConnectedOffline);
            Data data;
            if (mode == DownloadingMode.Offline || mode == DownloadingMode.ConnectedOffline)
            {
                // Filters from the user key
                var aldeLinKeyFiltersOff = CollectAldeLinKeyFilters(param);
                data = LoadData(param.Page, param.PredefinedFilters, param.ConfiguredFilters, param.AllField, param.ParentCardHierarchyItem, aldeLinKeyFiltersOff, param.OnlineOnly);
                // The local data is loaded before the download so that SaveOnlineDataToDb can
                // match local cards against the downloaded items; the downloaded set then replaces
                // it for display.
                if (mode == DownloadingMode.ConnectedOffline)
                {
                    var dataOnline = DownloadData(param.Page, param.PredefinedFilters, param.ConfiguredFilters);
                    SaveOnlineDataToDb(param.Page, data, dataOnline);
                    data = dataOnline;
                }
            }
            else
            {
                data = DownloadData(param.Page, param.PredefinedFilters, param.ConfiguredFilters);
            }
            var items = CreateList(data, param.Page.FirstLineFormat, param.Page.SecondLineFormat, param.Page.Fields);
            // Plain offline mode skips image downloading, so a list built from local data alone
            // makes no image requests.
            if (mode == DownloadingMode.Online || mode == DownloadingMode.ConnectedOffline)
            {
                SessionManager.Instance.CacheableFileDownloader.DownloadImageFiles(param.ProgressView, param.Page, items);
            }
            return items;
        }

        /// <summary>
        /// Converts plain name/value pairs into typed FilterCriteria by looking each field name up
        /// on the AldeLinKey page and building a value of that field's type from the string.
        /// </summary>
        public IList<ListItem> LoadAldeLinKey(IList<FilterCriteriaCommon> filtersCommon)
        {
            var page = SessionManager.Instance.Configuration.GetPageByName("AldeLinKey");
            var filters = new List<FilterCriteria>();
            foreach (var filter in filtersCommon)
            {
                var field = page.GetFieldByName(filter.FieldName);
                filters.Add(new FilterCriteria(field, FieldValueFactory.CreateWithRealValue(field, filter.Value)));
            }

            // The fourth argument, true, sits where the other calls pass AllField; there are no
            // configured filters, parent item or key filters here.
            var data = LoadData(page, filters, null, true, null, null);
            return CreateList(data, page.FirstLineFormat, page.SecondLineFormat, page.Fields);
        }

        /// <summary>
        /// Pairs values and fields by position: value j of each data item is parsed with fields[j],
        /// so every item's value array must follow the page's field order and be no longer than the
        /// field list.
        /// </summary>
        private static IList<ListItem> CreateList(Data data, string firstLineFormat, string secondLineFormat, IList<Field> fields)
        {
            var result = new List<ListItem>(data.Items.Count);
            var i = 0;
            foreach (var item in data.Items)
            {
                var listItemFields = new List<ListItemField>(item.Values.Length);
                for (var j = 0; j < item.Values.Length; j++)
                {
                    var fieldValue = FieldValueFactory.Create(fields[j]);
                    try
                    {
                        // A FormatException means the stored value does not fit the configured
                        // field type, so it is rethrown with the configuration-mismatch text in
                        // front of the parser's message, and the original kept as the inner
                        // exception.
                        fieldValue.SetReal(item.Values[j], false);
                    }catch(FormatException e)
                    {
                        throw new Exception(String.Format("{0}\n\n{1}", Strings.ERROR_CONFIGURATION_MISMATCH, e.Message), e);
                    }
                    // The visible value is left null, so ListItemField.GetVisibleValue computes it
                    // the first time it is needed.
                    listItemFields.Add(new ListItemField(fields[j], fieldValue.GetReal(), null, true));
                }
                // Index counts from zero in the order the data items were returned.
                result.Add(new ListItem(item.Key, listItemFields, firstLineFormat, secondLineFormat, item.OfflineCardId) { Index = i++ });
            }
            return result;
        }

        /// <summary>
        /// Matches each downloaded item to a local card so the downloaded item carries a stable
        /// OfflineCardId. Every successful match or insert is written to both the backup and the
        /// main database.
        /// </summary>
        private static void SaveOnlineDataToDb(Page page, Data dataOffline, Data dataOnline)
        {
            // A copy is taken so matched entries can be removed without changing dataOnline.Items.
            var onlineItemsToProcess = new List<DataItem>(dataOnline.Items);
            // Local items with a null or empty key are left out, so they are never matched and
            // never marked for delete.
            var offlineItemsToProcess = dataOffline.Items.Where(di => !string.IsNullOrEmpty(di.Key)).ToList();

            // Walking backwards lets RemoveAt(i) drop the current entry without shifting the
            // entries still to be visited.
            for (var i = onlineItemsToProcess.Count - 1; i >= 0; i--)
            {
                // The lock is taken per item and released in the finally block, so an exception
                // rethrown below still releases it.
                SessionManager.Instance.DatabaseManager.AcquireLock(false);
                try
                {
                    var onlineItem = onlineItemsToProcess[i];
                    var foundMatchingOfflineItem = false;
                    // Local items are checked in order, and the first one that matches either
                    // exactly or after stripping versions wins. An earlier version-only match
                    // therefore takes precedence over a later exact key match.
                    for (var j = 0; j < offlineItemsToProcess.Count; j++)
                    {
                        var offlineItem = offlineItemsToProcess[j];
                        // An identical key means the stored card already matches, so only the id
                        // is copied and nothing is written.
                        if (offlineItem.Key == onlineItem.Key)
                        {
                            // We have matching s_np -> No update is needed
                            onlineItem.OfflineCardId = offlineItem.OfflineCardId;
                            onlineItemsToProcess.RemoveAt(i);
                            offlineItemsToProcess.RemoveAt(j);
                            foundMatchingOfflineItem = true;
                            break;
                        }
                        // We don't have matching s_np -> We check if the version of the np has changed
                        if (Card.Card.RemoveVersionFromKey(offlineItem.Key) == Card.Card.RemoveVersionFromKey(onlineItem.Key))
                        {// The version info has changed -> There is matching item
                            // The id is reused, but the row is rewritten in both databases because
                            // the stored key still has the old version.
                            onlineItem.OfflineCardId = offlineItem.OfflineCardId;
                            // Immediately update, because the id has to be persisted
                            SessionManager.Instance.BackupDatabaseManager.UpdateDataItem(onlineItem, offlineItem.OfflineCardId, page);
                            SessionManager.Instance.DatabaseManager.UpdateDataItem(onlineItem, offlineItem.OfflineCardId, page);

                            onlineItemsToProcess.RemoveAt(i);
                            offlineItemsToProcess.RemoveAt(j);
                            foundMatchingOfflineItem = true;
                            break;
                        }
                    }
                    // There is no matching item -> New offline item is needed
                    if (!foundMatchingOfflineItem)
                    {
                        // Create a new id
                        onlineItem.OfflineCardId = SessionManager.Instance.BackupDatabaseManager.GetNextCardId(page);
                        // Immediately insert to the backup db, because the id needs to be persisted immediately
                        var constraintException = false;
                        // If the backup database already holds a card with this key, it reports a
                        // CardKeyConstraintException listing the conflicting card ids.
                        try
                        {
                            SessionManager.Instance.BackupDatabaseManager.InsertDataItem(onlineItem, onlineItem.OfflineCardId, page, true);
                        }catch(CardKeyConstraintException e)
                        {
                            // More than one conflicting card cannot be resolved to a single id, so
                            // the exception propagates. With exactly one, that existing card is
                            // reused: its data is updated and any pending delete mark is cleared.
                            if (e.CardIds.Count > 1) throw;
                            Trace.LogError(e);
                            constraintException = true;
                            onlineItem.OfflineCardId = e.CardIds[0];
                            SessionManager.Instance.BackupDatabaseManager.UpdateDataItem(onlineItem, onlineItem.OfflineCardId, page);
                            SessionManager.Instance.BackupDatabaseManager.UnmarkCardForDelete(page, onlineItem.OfflineCardId);
                        }

                        // Immediately insert to the db, because the id needs to be persisted immediately
                        try
                        {
                            // The main database follows the backup's outcome: it updates the
                            // adopted card after a backup conflict and inserts otherwise.
                            if (constraintException)
                            {
                                SessionManager.Instance.DatabaseManager.UpdateDataItem(onlineItem, onlineItem.OfflineCardId, page);
                                SessionManager.Instance.DatabaseManager.UnmarkCardForDelete(page, onlineItem.OfflineCardId);
                            }
                            else
                            {
                                SessionManager.Instance.DatabaseManager.InsertDataItem(onlineItem, onlineItem.OfflineCardId, page, true);
                            }
                        }
                        catch (CardKeyConstraintException e)
                        {
                            // Multiple conflicting ids are rethrown. After a backup conflict, a
                            // main-database conflict with a different id is also rethrown, so the
                            // two stores are not given different ids for one item.
                            if (e.CardIds.Count > 1) throw;
                            if (constraintException)
                            {
                                if (onlineItem.OfflineCardId != e.CardIds[0])
                                {
                                    throw;
                                }
                            }
                            // Otherwise the single conflicting card in the main database is
                            // adopted, updated and taken off the delete list, as in the backup
                            // branch.
                            Trace.LogError(e);
                            onlineItem.OfflineCardId = e.CardIds[0];
                            SessionManager.Instance.DatabaseManager.UpdateDataItem(onlineItem, onlineItem.OfflineCardId, page);
                            SessionManager.Instance.DatabaseManager.UnmarkCardForDelete(page, onlineItem.OfflineCardId);
                        }
                    }
                }
                finally
                {
                    SessionManager.Instance.DatabaseManager.ReleaseLock(false);
                }
            }
            // Whatever remains had no downloaded counterpart, neither exact nor version-only, so
            // it is marked for delete in both databases.
            foreach (var item in offlineItemsToProcess)
            {
                SessionManager.Instance.DatabaseManager.AcquireLock(false);
                try
                {
                    // Just mark for delete. The delete will take place when the user does a publish
                    SessionManager.Instance.BackupDatabaseManager.MarkCardForDelete(page, item.OfflineCardId);
                    SessionManager.Instance.DatabaseManager.MarkCardForDelete(page, item.OfflineCardId);
                }
                finally
                {
                    SessionManager.Instance.DatabaseManager.ReleaseLock(false);
                }
            }
        }
    }
}
