/*
 * Keeps the offline and cacheable page data of the backup database in step with the server, and
 * copies locally changed flow filters and user key selections into another database manager. For
 * each page that changed since its last sync, it downloads the server's deleted-card keys and
 * removes them. It then pages through the card data in chunks into the backup store and finally
 * records the server date as the page's new sync date. Downloads go through `_Cancellation` and
 * report to `_ProgressView`. Pictures, app icons and printing templates are fetched afterwards
 * with shared progress counters.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Card;
using AldeLin.Card.FieldValues;
using AldeLin.Database;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Offline;
using AldeLin.Resources.Strings;
using AldeLin.Synchronization;
using AldeLin.Utils;
using AldeLin.WebService.Exceptions;
using AldeLin.WebService.Parser;

#endregion

namespace AldeLin
{
    public partial class ConfigurationDownloader : ICancelable
    {
        #region Private methods

        /// <summary>
        /// Loads the live card named by the change log item into `loadedCard` at most once. The
        /// `ActiveLiveCardLoaded` flag turns later calls into no-ops, even when both lookups found
        /// nothing.
        /// </summary>
        private static void LoadClientCard(ChangeLogItem changeLogItem, LoadedCards loadedCard)
        {
            if (loadedCard.ActiveLiveCardLoaded)
                return;

            // The first lookup passes `notDeletedOnly` as true, so only a card that is not marked
            // deleted is returned here.
            loadedCard.ActiveLiveCard = LoadCardByCardId(changeLogItem, true, SessionManager.Instance.DatabaseManager);
            if (loadedCard.ActiveLiveCard == null)
            {
                // it may be in the DB and have been deleted, we can be notified of a deletion after creation for non-serverkey cards
                loadedCard.DeletedActiveLiveCard = LoadCardByCardId(changeLogItem, false, SessionManager.Instance.DatabaseManager);
            }
            // The flag is set even when both lookups returned null, so a card that cannot be found
            // is not looked up again for the same `loadedCard`.
            loadedCard.ActiveLiveCardLoaded = true;
        }

        /// <summary>
        /// Resolves the page from the change log item's page name and loads one card by its id from
        /// the given database manager. It returns the card of the first result.
        /// `CardNotFoundException` is turned into null, and any other exception reaches the caller.
        /// </summary>
        private static Card.Card LoadCardByCardId(ChangeLogItem changeLogItem, bool notDeletedOnly, IDatabaseManager dbManager)
        {
            var page = SessionManager.Instance.Configuration.GetPageByName(changeLogItem.PageName);
            try
            {
                return new CardDownloader().Load(new CardLoadParam(page, changeLogItem.CardId) { FillRelatedVisibleValues = false, NotDeletedOnly = notDeletedOnly, DbManager = dbManager }).Current.Card;
            }
            catch (CardNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Fetches a single card from the server using the key filters, with `ForceOnline` set so
        /// local data is not used. The call is wrapped by `_Cancellation.CallSoap`, and it returns
        /// null when the card is not found.
        /// </summary>
        private Card.Card DownloadCard(Page page, IList<FilterCriteria> keyFilters)
        {
            try
            {
                return _Cancellation.CallSoap(
                    () =>
                        new CardDownloader().LoadOrDownload(new CardDownloadParam(page) { ProgressView = _ProgressView, Filters = keyFilters, ForceOnline = true }).Current.Card);
            }
            catch (CardNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Copies flow filters whose modified time is later than a stored watermark into
        /// `notActiveLiveDbManager`, returning true only if anything was copied. Example: with
        /// `FFLastUploadTime` 100 on the first call and filters modified at 90, 120 and 150, the
        /// filters at 120 and 150 are copied and `FFLastReplayTime` becomes 150. A later call with
        /// `isFirst` false then copies only filters modified after 150.
        /// </summary>
        private static bool CopyChangedFlowFilters(IDatabaseManager notActiveLiveDbManager, bool isFirst, ref bool isDbLocked)
        {
            Trace.LogInfo("CopyChangedFlowFilters: called");
            IList<FlowFilterItem> flowFilters = SessionManager.Instance.DatabaseManager.GetFlowFilters();

            long lastReplayTime;
            if (isFirst)
            {
                // On the first call, the baseline is the last upload time. The replay watermark is
                // seeded from it so later calls have a starting point even if nothing is copied
                // now.
                lastReplayTime = (long) notActiveLiveDbManager.LoadSettingULong("FFLastUploadTime");

                // initializing this for the case when there are no flowfilters changed during this replay and the user changes some
                notActiveLiveDbManager.SaveSetting("FFLastReplayTime", (ulong) lastReplayTime);
            }
            else
            {
                lastReplayTime = (long) notActiveLiveDbManager.LoadSettingULong("FFLastReplayTime");
            }

            // Filters with no modified time are never copied, and the comparison is strict, so a
            // filter modified exactly at the watermark is skipped.
            IList<FlowFilterItem> changedFlowFilters = flowFilters.Where(ff => ff.ModifiedTime != null && ff.ModifiedTime.Value > lastReplayTime).ToList();

            if (changedFlowFilters.Count() == 0)
                return false;

            // The lock is released only when there is something to copy. The caller sees the new
            // state through the `ref` parameter.
            if (isDbLocked)
            {
                SessionManager.Instance.DatabaseManager.ReleaseLock(true);
                isDbLocked = false;
                Trace.LogInfo("CopyChangedFlowFilters: unlocked for replaying");
            }

            // Finds the largest modified time among the copied filters. The list is non-empty here
            // and every item has a modified time, so `maxModifiedTime` is set by the time it is
            // saved below.
            long? maxModifiedTime = null;
            foreach (FlowFilterItem ff in changedFlowFilters)
            {
                if (maxModifiedTime != null)
                {
                    if (maxModifiedTime.Value >= ff.ModifiedTime.Value)
                        continue;
                }
                maxModifiedTime = ff.ModifiedTime.Value;
            }
            notActiveLiveDbManager.UpdateFlowFilters(changedFlowFilters);

            notActiveLiveDbManager.SaveSetting("FFLastReplayTime", (ulong) maxModifiedTime.Value);
            return true;
        }

        /// <summary>
        /// Same watermark scheme as `CopyChangedFlowFilters`, using the `UKS` settings. On the
        /// first call, it also writes every selection returned by `GetUserKeySelections(false)` to
        /// the target manager. It returns false only when nothing changed and no full copy was
        /// needed.
        /// </summary>
        private static bool CopyChangedUserKeySelections(IDatabaseManager notActiveLiveDbManager, bool isFirst, ref bool isDbLocked)
        {
            Trace.LogInfo("CopyChangedUserKeySelections: called");
            IList<UserKeySelection> modifiedUserKeySelections = SessionManager.Instance.DatabaseManager.GetModifiedUserKeySelections();

            long lastReplayTime;
            if (isFirst)
            {
                lastReplayTime = (long) notActiveLiveDbManager.LoadSettingULong("UKSLastUploadTime");

                // initializing this for the case when there are no UKSs changed during this replay and the user changes some
                notActiveLiveDbManager.SaveSetting("UKSLastReplayTime", (ulong) lastReplayTime);
            }
            else
            {
                lastReplayTime = (long) notActiveLiveDbManager.LoadSettingULong("UKSLastReplayTime");
            }

            // This is a deferred query, so it is re-run over `modifiedUserKeySelections` by each
            // `Count()` and by the `foreach` below.
            IEnumerable<UserKeySelection> changedUserKeySelections = modifiedUserKeySelections.Where(uks1 => uks1.ModifiedTime.Value > lastReplayTime);

            // The full set is read only on the first call; later calls use an empty list, so only
            // changed selections are written.
            IList<UserKeySelection> allMobileUserKeySelections = isFirst ? SessionManager.Instance.DatabaseManager.GetUserKeySelections(false) : new List<UserKeySelection>();

            if (changedUserKeySelections.Count() == 0 && allMobileUserKeySelections.Count == 0)
                return false;

            if (isDbLocked)
            {
                SessionManager.Instance.DatabaseManager.ReleaseLock(true);
                isDbLocked = false;
                Trace.LogInfo("CopyChangedUserKeySelections: unlocked for replaying");
            }

            // The full set is written first, and the changed selections are then written again
            // after it. The changed selections are also the only ones that advance the watermark.
            foreach (UserKeySelection uks in allMobileUserKeySelections)
            {
                notActiveLiveDbManager.UpdateUserKeySelection(uks);
            }

            if (changedUserKeySelections.Count() > 0)
            {
                long? maxModifiedTime = null;
                foreach (UserKeySelection uks in changedUserKeySelections)
                {
                    notActiveLiveDbManager.UpdateUserKeySelection(uks);
                    if (maxModifiedTime != null)
                    {
                        if (maxModifiedTime.Value >= uks.ModifiedTime.Value)
                            continue;
                    }
                    maxModifiedTime = uks.ModifiedTime.Value;
                }
                // The watermark moves only when changed selections exist. A first call that copies
                // just the full set keeps the upload time seeded above.
                notActiveLiveDbManager.SaveSetting("UKSLastReplayTime", (ulong) maxModifiedTime.Value);
            }

            return true;
        }

        /// <summary>
        /// Picks the pages to process, in `_Pages` order. The cacheable pass takes pages flagged
        /// `OfflineUsedInOnline` plus report pages, and the offline pass takes pages flagged
        /// `IsOffline`.
        /// </summary>
        private Page[] GetDownloadablePages(bool onlyUsedInOnline)
        {
            var downloadablePages = new List<Page>();
            foreach (Page page in _Pages)
            {
                if (onlyUsedInOnline)
                {
                    if (page.OfflineUsedInOnline || page.IsReportPage)
                        downloadablePages.Add(page);
                }
                else
                {
                    if (page.IsOffline)
                        downloadablePages.Add(page);
                }
            }
            return downloadablePages.ToArray();
        }

        // Returns true if it should call this method again, because we are caching normal pages
        private bool SaveOfflineAndCacheablePages(bool onlyUsedInOnline, string queryID, Config config, IDatabaseManager backupDbManager)
        {
            string progressMessage = onlyUsedInOnline ? Strings.LOGIN_SAVECACHEABLE : Strings.OFFLINE_DOWNLOAD_PROGRESS;
            _ProgressView.ProgressMessage = progressMessage;

            // The server's date from the configuration is the upper bound of the modified-date
            // window and is saved as each page's new sync date. Both therefore come from the
            // server's clock rather than the device's.
            DateTime currentOfflineSyncDate = config.ConfigInfo.ServerDate;

            Page[] downloadablePages = GetDownloadablePages(onlyUsedInOnline);

            // Determine what pages need to be downloaded based on whether the page has changes since the last synchronization
            var pageSyncInfos = new List<PageSyncInfo>();
            for (int pageIndex = 0; pageIndex < downloadablePages.Length; pageIndex++)
            {
                Page page = downloadablePages[pageIndex];

                // `DateTime.MinValue` from the backup settings means the page was never
                // synchronized, which always forces a download below.
                DateTime lastSyncDate = backupDbManager.LoadSettingPageLastModified(page);
                // Get last modified date on server, also the record count and whether the page has to be synchronized at once
                DateTime? lastModifiedDateOnServer = null;
                int? recordCountOnServer = null;
                bool? serverSideIsTableLastModifiedSyncType = null;
                OfflinePageInfo offlinePageInfo = null;
                if (config.OfflinePages.TryGetValue(page.Name, out offlinePageInfo))
                {
                    lastModifiedDateOnServer = offlinePageInfo.LastModified;
                    recordCountOnServer = offlinePageInfo.RecordCount;
                    serverSideIsTableLastModifiedSyncType = offlinePageInfo.IsPageLevelSync;
                }

                // A page is skipped only when it has page-level sync or a server date, has been
                // synced before, and the server date is not later than the last sync. Example:
                // last sync T and server date T means the page is skipped; a server date after T
                // means it is downloaded. A page with no server info and no page-level sync is
                // always downloaded.
                bool isTableLastModifiedSyncType = page.IsTableLastModifiedSyncType || (serverSideIsTableLastModifiedSyncType.HasValue && serverSideIsTableLastModifiedSyncType.Value);

                // Check if the page has changed since the last time it was synchronized
                if ((isTableLastModifiedSyncType || lastModifiedDateOnServer.HasValue) && !(lastSyncDate == DateTime.MinValue || (lastModifiedDateOnServer.HasValue && lastModifiedDateOnServer.Value > lastSyncDate)))
                    continue;

                // Do not use too small number of records for progress calculation
                if (recordCountOnServer != null && recordCountOnServer < 1)
                    recordCountOnServer = null;

                // `RecordCount` is null when the server gave no info or reported fewer than one
                // record; in that case progress shows no record counter.
                pageSyncInfos.Add(new PageSyncInfo { Page = page, LastSyncDate = lastSyncDate, RecordCount = recordCountOnServer, IsTableLastModifiedSyncType = isTableLastModifiedSyncType });
            }

            // We don't have changes in any pages
            if (pageSyncInfos.Count == 0)
                return false;

            int currentPage = 0;
            // The change log lists are built lazily on the first page that is processed, then
            // reused for every later page in this pass.
            IEnumerable<ChangeLogItem> notDownloadedCreationChangeLogItems = null;
            IEnumerable<ChangeLogItem> notDownloadedDeletionChangeLogItems = null;

            foreach (PageSyncInfo pageSyncInfo in pageSyncInfos)
            {
                string progressFormat = null;
                // The message shows the pass message, the page position such as "2 / 5", and the
                // page name on separate lines.
                string message = String.Format("{0}\n{1} / {2}\n{3}", progressMessage, currentPage + 1, pageSyncInfos.Count(), pageSyncInfo.Page.LocalizedName);
                if (pageSyncInfo.RecordCount != null)
                {
                    // The doubled braces leave a literal `{0}` in `progressFormat`, for example
                    // `...\n{0} / 250`. The download loops later fill it with the running count;
                    // here it starts at 1.
                    progressFormat = message + String.Format("\n{{0}} / {0}", pageSyncInfo.RecordCount.Value);
                    _ProgressView.ProgressMessage = String.Format(progressFormat, 1);
                }
                else
                {
                    _ProgressView.ProgressMessage = message;
                }

                if (notDownloadedCreationChangeLogItems == null || notDownloadedDeletionChangeLogItems == null)
                {
                    CollectNotDownloadedCreationChangeLogItems(out notDownloadedCreationChangeLogItems, out notDownloadedDeletionChangeLogItems);
                }

                SaveOfflineAndCacheablePage(pageSyncInfo, currentOfflineSyncDate, progressFormat, queryID, notDownloadedCreationChangeLogItems, notDownloadedDeletionChangeLogItems, backupDbManager);
                currentPage++;
            }

            // The cacheable pass always returns false. The offline pass returns true once any page
            // was downloaded, asking the caller to run it again.
            return !onlyUsedInOnline;
        }

        /// <summary>
        /// Splits synchronized change log items that have a card key and still need upload into
        /// deletions and creations. A creation is dropped when a deletion for the same card id
        /// appears later in the list. Example: the sequence Create 5, Delete 5 keeps only the
        /// deletion; the sequence Delete 5, Create 5 keeps both.
        /// </summary>
        private static void CollectNotDownloadedCreationChangeLogItems(out IEnumerable<ChangeLogItem> notDownloadedCreationChangeLogItems, out IEnumerable<ChangeLogItem> notDownloadedDeletionChangeLogItems)
        {
            notDownloadedCreationChangeLogItems = new List<ChangeLogItem>();
            notDownloadedDeletionChangeLogItems = new List<ChangeLogItem>();
            IList<ChangeLogItem> changeLogItems = SessionManager.Instance.DatabaseManager.GetChangeLogItems(UploadNeededType.UploadedNeeded, false).Where(cli => cli.IsStatusSynchronized && !String.IsNullOrEmpty(cli.CardKey)).ToList();
            for (int ind = 0; ind < changeLogItems.Count(); ind++)
            {
                ChangeLogItem cli = changeLogItems[ind];
                if (cli.Type == CLType.Deletion)
                {
                    ((List<ChangeLogItem>) notDownloadedDeletionChangeLogItems).Add(cli);
                }
                else if (cli.Type == CLType.Creation)
                {
                    if (!changeLogItems.Skip(ind + 1).Any(changeLogItem => changeLogItem.CardId.Value == cli.CardId.Value && changeLogItem.Type == CLType.Deletion))
                        ((List<ChangeLogItem>) notDownloadedCreationChangeLogItems).Add(cli);
                }
            }
        }

        /// <summary>
        /// Runs one page's sync in a fixed order: build the modified-date filter or mark all backup
        /// cards, fetch and apply server deletions, download data in chunks, remove still-marked
        /// cards, and save the sync date.
        /// </summary>
        private void SaveOfflineAndCacheablePage(PageSyncInfo pageSyncInfo, DateTime currentOfflineSyncDate, string progressFormat, string queryID, IEnumerable<ChangeLogItem> notDownloadedCreationChangeLogItems, IEnumerable<ChangeLogItem> notDownloadedDeletionChangeLogItems, IDatabaseManager backupDbManager)
        {
            IDatabaseManager liveDbManager = SessionManager.Instance.DatabaseManager;

            var filters = new List<FilterCriteriaCommon>();

            Page page = pageSyncInfo.Page;

            // Incremental pages get a date-range filter. Page-level pages instead have every
            // backup card marked, and the download below is unfiltered by date.
            if (!pageSyncInfo.IsTableLastModifiedSyncType)
            {
                const bool isDeletion = false;
                AddLastModifiedFilter(currentOfflineSyncDate, pageSyncInfo.LastSyncDate, page, filters, isDeletion);
            }
            else
            {
                // Mark all cards in the backup for deletion
                backupDbManager.MarkAllCardForDelete(page);
            }

            // Report pages are additionally restricted to the current query id.
            if (page.IsReportPage)
                filters.Add(new FilterCriteriaCommon("Query_ID", queryID));

            // the backup table is empty
            bool isTableEmpty = !backupDbManager.AnyCardExists(page);

            // The backup and live emptiness checks are combined, and only when both tables are
            // empty does the chunk loop use plain inserts instead of insert-or-update.
            bool liveTableEmpty = !liveDbManager.AnyCardExists(page);

            // both the backup and the live tables are empty
            bool bothTablesEmpty = isTableEmpty && liveTableEmpty;

            int downloadedDataCount = 0;

            // If the table is new then all cards are new and nothing has been deleted
            if (!pageSyncInfo.IsTableLastModifiedSyncType && !isTableEmpty)
            {
                // Deletions are fetched only for incremental pages whose backup table already has
                // cards. The filter uses the deletion timestamp field plus the page's object id.
                var deletionFilters = new List<FilterCriteriaCommon>();
                const bool isDeletion = true;
                AddLastModifiedFilter(currentOfflineSyncDate, pageSyncInfo.LastSyncDate, page, deletionFilters, isDeletion);
                deletionFilters.Add(new FilterCriteriaCommon("Object_ID", page.ObjectID.ToString()));

                var deleted = DownloadAndDeleteDeletedCards(page, deletionFilters, backupDbManager, downloadedDataCount, pageSyncInfo.RecordCount, progressFormat);
                // The number of deleted keys seeds the record counter, so the progress for the
                // data download continues from it.
                downloadedDataCount = deleted.Count;
            }

            DownloadAndSaveDataByChunks(liveDbManager, backupDbManager, pageSyncInfo, filters, progressFormat,
                bothTablesEmpty, notDownloadedCreationChangeLogItems,
                notDownloadedDeletionChangeLogItems, downloadedDataCount);

            if (pageSyncInfo.IsTableLastModifiedSyncType)
            {
                // Cards still marked after the full download are removed here, which applies only
                // to page-level sync.
                backupDbManager.DeleteMarkedCards(page);
            }

            // The new sync date is saved last. If any earlier step throws, the page keeps its old
            // date and is fetched again on the next run.
            backupDbManager.SaveSettingPageLastModified(page, currentOfflineSyncDate);
        }

        /// <summary>
        /// Pages through the server data using the key of the last item as a bookmark, starting
        /// from null. A chunk shorter than `ChunkSize` ends the loop. Example: with a `ChunkSize`
        /// of 100, chunks of 100, 100 and 37 items take three calls. Exactly 200 records need a
        /// third call that returns 0 items. The `isTableEmpty` parameter receives the caller's
        /// `bothTablesEmpty`.
        /// </summary>
        private void DownloadAndSaveDataByChunks(IDatabaseManager liveDbManager, IDatabaseManager backupDbManager, PageSyncInfo pageSyncInfo, List<FilterCriteriaCommon> filters, string progressFormat, bool isTableEmpty, IEnumerable<ChangeLogItem> notDownloadedCreationChangeLogItems, IEnumerable<ChangeLogItem> notDownloadedDeletionChangeLogItems, int downloadedDataCount)
        {
            // Used for progress report and to stop downloading if everything is downloaded
            int? recordCountOnServer = pageSyncInfo.RecordCount;
            Page page = pageSyncInfo.Page;
            Trace.LogInfo("Downloading {0}", page.Name);
            string bookmarkKey = null;

            while (true)
            {
                Data data = _Cancellation.CallSoap(() =>
                    liveDbManager.DownloadData(page, bookmarkKey, pageSyncInfo.IsTableLastModifiedSyncType, filters, notDownloadedCreationChangeLogItems, notDownloadedDeletionChangeLogItems));
                // Checking after every chunk lets a cancellation stop the loop between chunks,
                // before the data is saved.
                _Cancellation.Check();

                downloadedDataCount += data.Items.Count;

                Trace.LogInfo("Downloaded {0} record count : {1} / {2}", page.Name, downloadedDataCount.ToString(),
                    !recordCountOnServer.HasValue ? String.Empty : recordCountOnServer.Value.ToString());

                if (recordCountOnServer != null)
                    _ProgressView.ProgressMessage = String.Format(progressFormat, Math.Min(downloadedDataCount, recordCountOnServer.Value));

                if (isTableEmpty)
                {
                    // With both tables empty, rows are inserted directly. Otherwise each chunk is
                    // merged with insert-or-update inside its own transaction.
                    backupDbManager.InsertData(data, page, true);
                }
                else
                {
                    backupDbManager.RunInTransaction(() =>
                                               backupDbManager.InsertOrUpdateData(data, page));
                }

                if (data.Items.Count < page.ChunkSize)
                    return;

                bookmarkKey = data.Items.Last().Key;
            }
        }

        /// <summary>
        /// Adds a `start..end` range filter on the page's last-modified field, or on the deletion
        /// timestamp field when `isDeletion` is set. The field's decimal flag chooses ticks or the
        /// server date format for both bounds. Example: a decimal field gives
        /// `startTicks..endTicks`.
        /// </summary>
        private static void AddLastModifiedFilter(
            DateTime currentOfflineSyncDate,
            DateTime lastOfflineSyncDate,
            Page page,
            List<FilterCriteriaCommon> filters,
            bool isDeletion)
        {
             FilterCriteriaCommon filterCrit;

            bool isDecimal = page.LastModifiedField.IsDecimal;

            string endFilterValue = GetDateTimeFilterString(isDecimal, currentOfflineSyncDate);
           
            string fieldName = page.LastModifiedField.Name;

            if (isDeletion)
            {
                // Deletion queries use a fixed field name. The ticks variant follows the page's
                // own last-modified field type, so both bounds match that format.
                fieldName = page.LastModifiedField.IsDecimal ? "Last_DateTime_Modified_Ticks" : "Last_DateTime_Modified";
            }

            // LastOfflineSyncDate being DateTime.Min just means minimal dateTime
            // having Modified lower bound also ensures that records with no Modified date are not downloaded
            if (lastOfflineSyncDate == DateTime.MinValue) // 1900. 1. 1.
                lastOfflineSyncDate = new DateTime(1900, 1, 1);
            string startFilterValue = GetDateTimeFilterString(isDecimal, lastOfflineSyncDate);

            // Both bounds are inclusive of whatever the server's range syntax includes, and the
            // end is the current server date for every page in the pass.
            filterCrit = new FilterCriteriaCommon(fieldName, startFilterValue + ".." + endFilterValue);

            filters.Add(filterCrit);
        }

        /// <summary>
        /// Formats a date for a filter value: decimal fields get the tick count as text, and other
        /// fields get `DateToServerFilter` output.
        /// </summary>
        private static string GetDateTimeFilterString(bool isDecimal, DateTime currentOfflineSyncDate)
        {
            // Decimal fields take the date as ticks.
            string endFilterValue = isDecimal ? currentOfflineSyncDate.Ticks.ToString() : DateTimeFieldValue.DateToServerFilter(currentOfflineSyncDate);
            return endFilterValue;
        }

        /// <summary>
        /// Downloads (in chunks) all the deleted card keys of a table since a date and deletes them locally
        /// The read-only tables and child tables do not provide the Deleted_Cards keys, so they can't be used
        /// We could generate local deletes for them, too, but at the moment we do not know these things locally
        /// </summary>
        private IList<DeletedCard> DownloadAndDeleteDeletedCards(Page page, IList<FilterCriteriaCommon> filterCrits, IDatabaseManager dbManager, int downloadedDataCount, int? recordCount, string progressFormat)
        {
            // The bookmark starts as null and then takes the key of the last parsed deleted card,
            // mirroring the data download loop.
            string bookmarkKey = null;

            var parser = new DeletedCardsParser();
            var deletables = new List<DeletedCard>();

            while (true)
            {
                string result = _Cancellation.CallSoap(() =>
                    dbManager.DownloadDeletedCards(page, filterCrits, bookmarkKey));
                _Cancellation.Check();
                var parsedResult = parser.Parse(result);

                deletables.AddRange(parsedResult);

                // `downloadedDataCount` is a value parameter, so this running total only drives
                // progress; the caller uses the returned list's count.
                downloadedDataCount += parsedResult.Length;

                Trace.LogInfo("Downloaded {0} record count : {1} / {2}", page.Name, downloadedDataCount.ToString(), !recordCount.HasValue ? String.Empty : recordCount.Value.ToString());

                if(recordCount.HasValue)
                    _ProgressView.ProgressMessage = String.Format(progressFormat, Math.Min(downloadedDataCount, recordCount.Value));

                if (parsedResult.Length < page.ChunkSize)
                    break;

                bookmarkKey = parsedResult.Last().Key;
            }

            // All keys are collected before any are deleted. Deletion then runs in transactions of
            // at most `ChunkSize`; for example, 250 keys with a chunk size of 100 give batches of
            // 100, 100 and 50.
            int chunkStartIndex = 0;
            while (chunkStartIndex < deletables.Count)
            {
                int chunkCount = deletables.Count - chunkStartIndex > page.ChunkSize ? page.ChunkSize : deletables.Count - chunkStartIndex;
                dbManager.RunInTransaction(() => dbManager.DeleteDeletedCards(deletables, chunkStartIndex, chunkCount));
                chunkStartIndex += chunkCount;
            }

            return deletables;
        }

        /// <summary>
        /// Downloads app icons, then page pictures, then field pictures, sharing one progress
        /// range. Example: 3 icons, 5 pages and 2 fields give a total of 10, with page pictures
        /// starting at index 3 and field pictures at index 8.
        /// </summary>
        private void DownloadPictures(bool forceRefresh)
        {
            Trace.LogInfo("ConfigurationDownloader::DownloadPictures: called");

            List<Page> pagesWithPictures;
            List<KeyValuePair<Page, Field>> pageFieldPictures;
            CollectPageAndFieldPicturesToDownload(forceRefresh, out pagesWithPictures, out pageFieldPictures);

            // The icon count returned is `ImageNames.Count` when icons were downloaded and 0 when
            // not, which offsets the later progress indices.
            int otherDownloadableCount = DownloadAppIcons(_Config, pagesWithPictures.Count + pageFieldPictures.Count);

            DownloadPageBlobs(
                Strings.LOGIN_SAVEPICTURES,
                otherDownloadableCount,
                otherDownloadableCount + pagesWithPictures.Count + pageFieldPictures.Count,
                pagesWithPictures,
                (page) => MNPlatform.Inst.FileHelper.GetPageImages(page),
                (page) => MNPlatform.Inst.FileHelper.GetPageImagePath(page),
                (image, path) => SessionManager.Instance.SOAPCaller.GetPagePicture(image, path),
                true);

            DownloadFieldBlobs(
                Strings.LOGIN_SAVEPICTURES,
                otherDownloadableCount + pagesWithPictures.Count,
                otherDownloadableCount + pagesWithPictures.Count + pageFieldPictures.Count,
                pageFieldPictures,
                (page, field) => MNPlatform.Inst.FileHelper.GetFieldImages(page, field),
                (page, field) => MNPlatform.Inst.FileHelper.GetFieldImagePath(page, field));

            Trace.LogInfo("ConfigurationDownloader::DownloadPictures: finished");
        }

        /// <summary>
        /// Downloads the custom app icons from the server for the current logon.
        /// </summary>
        private int DownloadAppIcons(Config config, int otherDownloadableCount)
        {
            int appIconVersion = SessionManager.Instance.SettingsByLogin.LoadSettingInt("AppIconVersion");
            string iconDir = MNPlatform.Inst.SystemFileHelper.CombinePath(MNPlatform.Inst.FileHelper.GetCurrentConfigDirectory(), MNPlatform.Inst.FileHelper.GetIconsDirectory());
            int settingScale = SessionManager.Instance.SettingsByLogin.LoadSettingInt("ScaleFactor");
            bool isDownloadNeeded = true;

            // If we don't have any app icons, delete the folder we have for them.
            if (!config.AppIcon.Available)
            {
                MNPlatform.Inst.SystemFileHelper.DeleteDirectory(iconDir);
                isDownloadNeeded = false;
            }

            // The scale factor is part of the check, so a change in the platform image size forces
            // a fresh download even at the same icon version.
            if (appIconVersion == config.AppIcon.Version
                && settingScale == (int)MNPlatform.Inst.GetImageSize()
                && MNPlatform.Inst.SystemFileHelper.IsDirecoryExists(iconDir))
            {
                // App icons are the same as what we already have locally. No need to save them. Icons are logon-specific so no need to delete them.
                isDownloadNeeded = false;
            }

            // Without login optimization, each name in `ImageNames` is fetched via
            // `GetLogoPicture`, with progress running from 0 over the icons plus the other
            // pictures.
            if (!config.IsLoginOptimized)
            {
                if (!isDownloadNeeded)
                    return 0;

                DownloadResourceBlobs(
                    Strings.LOGIN_SAVEPICTURES,
                    0,
                    ImageNames.Count + otherDownloadableCount,
                    ImageNames,
                    (image, path) => SessionManager.Instance.SOAPCaller.GetLogoPicture(image, path));
            }
            else
            {
                // The optimized path is called even when no download is needed and receives that
                // flag.
                DownloadOptimizedAppIconsAndLogos(config, isDownloadNeeded);
                if (!isDownloadNeeded)
                    return 0;
            }
            // Save the version so that if we already have the config we don't download the icons again.
            SessionManager.Instance.SettingsByLogin.SaveSetting("AppIconVersion", config.AppIcon.Version);
            // The scale is stored with the version so the check above can detect a later change in
            // image size.
            SessionManager.Instance.SettingsByLogin.SaveSetting("ScaleFactor", (int)MNPlatform.Inst.GetImageSize());

            return ImageNames.Count;
        }

        /// <summary>
        /// Collects the printing template fields that need a download, given `forceRefresh`, and
        /// fetches them with progress running from 0 to their count.
        /// </summary>
        private void DownloadPrintingTemplates(bool forceRefresh)
        {
            Trace.LogInfo("ConfigurationDownloader::DownloadPrintingTemplates: called");

            List<KeyValuePair<Page, Field>> printingTemplates;
            CollectPrintingTemplatesToDownload(forceRefresh, out printingTemplates);

            DownloadFieldBlobs(
                Strings.LOGIN_DOWNLOAD_PRINTING_TEMPLATES,
                0,
                printingTemplates.Count,
                printingTemplates,
                (page, field) => MNPlatform.Inst.FileHelper.GetPrintingTemplates(page, field),
                (page, field) => MNPlatform.Inst.FileHelper.GetPrintingTemplatePath(page, field));

            Trace.LogInfo("ConfigurationDownloader::DownloadPrintingTemplates: finished");
        }
        #endregion
    }
}
