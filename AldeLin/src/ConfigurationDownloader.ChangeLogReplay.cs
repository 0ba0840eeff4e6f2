using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Card;
using AldeLin.Database;
using AldeLin.List;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Offline;
using AldeLin.Synchronization;
using AldeLin.Utils;
using AldeLin.WebService;
using AldeLin.WebService.Exceptions;
using AldeLin.WebService.Parser;

namespace AldeLin
{
    public partial class ConfigurationDownloader : ICancelable
    {
        private enum DownloadNeeded
        {
            Yes = 0,
            No = 1,
            NoFile = 2
        };

        private enum LoginConfigRestoreType
        {
            Canceled,
            None,
            Backup,
            Restore,
            BackupAndRestore
        };

        private enum ServerCardState
        {
            Loaded,
            NotLoaded,
            Deleted
        };

        private IList<KeyValuePair<ChangeLogItem, ChangeLogHierarchyItem>> modifiedChangeLogItems;

        /// <summary>
        /// Replays the modified change logs in batches of 100. Each entry is kept, cleaned up or
        /// replayed, depending on its upload and sync status and on whether the server card is
        /// loaded, missing or deleted. The inserts collected for a batch are written, and its
        /// aggregated changes replayed, before the next batch starts.
        /// </summary>
        private void ReplayChangeLogs(IDatabaseManager notActiveLiveDbManager)
        {
            bool isFirst = true;
            var replayCreatedCardIds = new List<UnifiedCardId>();
            IList<ChangeLogItem> currentChangeLogItems = new List<ChangeLogItem>();
            var cards = new Dictionary<UnifiedCardId, LoadedCards>();

            ulong? newLastReplayTime = null;
            // Entries created more than 365 days before now count as expired and may be dropped
            // rather than replayed.
            System.DateTime cleanUpTime = DateTime.Now.Subtract(new TimeSpan(365, 0, 0, 0));
            // Once one expired entry has to be kept, no later entry is dropped for age. Until
            // then, each expired entry is still tested.
            bool anyExpiredButNotCleaned = false;

            //key = GroupId, value = value tells if everything is sync'ed with the server
            var synchronizedGroupIds = new Dictionary<Guid, bool>();

            //key = ChangeLog Id, value = not important. We just want a fast search there
            var synchedChangeDownloadedChangedLogIds = new Dictionary<int, bool>();

            //key = record Id, value = hierarchyRecord Id
            var insertedHierarchyIds = new Dictionary<int, int>();
            
            int i = 0;
            while (i < modifiedChangeLogItems.Count)
            {
                List<KeyValuePair<ChangeLogItem, IList<ChangeLogHierarchyItem>>> changeLogItemsForInsert =
                    new List<KeyValuePair<ChangeLogItem, IList<ChangeLogHierarchyItem>>>();
                // A batch is a window over the full list, so the last batch may be shorter. With
                // 250 items the batches are 0-99, 100-199 and 200-249.
                var changeLogItemsToUpdateTakenAt = modifiedChangeLogItems.Skip(i).Take(100);
                var aggregateChangeLogItems = new Dictionary<int, Dictionary<OfflineCardId, KeyValuePair<ChangeLogItem, ChangeLogHierarchyItem>>>();
                foreach (var changeLogEntry in changeLogItemsToUpdateTakenAt)
                {
                    _Cancellation.Check();

                    ChangeLogItem changeLogItem = changeLogEntry.Key;
                    ChangeLogHierarchyItem hierarchyRecord = changeLogEntry.Value;

                    var curChangeLogUniCardId = new UnifiedCardId(changeLogItem);

                    Trace.LogInfo("ReplayChangeLogs: (replay) {0}", changeLogItem.ToString());

                    // Get the card from either Backup or the Live table (depending on what the current connection mode)
                    LoadedCards loadedCards = LoadServerCard(notActiveLiveDbManager, cards: cards, changeLogItem: changeLogItem,
                                                             uniCardId: curChangeLogUniCardId);

                    bool syncGroupSuccessful = false;
                    bool syncGroupCorrupted = false;
                    // isFirst is never changed here, so this check depends only on IsUploadNeeded and GroupId.
                    if (!changeLogItem.IsUploadNeeded && isFirst && changeLogItem.GroupId != null)
                    {
                        // Check if synchronisation of a group was already checked and conflict was not detected
                        if (!synchronizedGroupIds.TryGetValue(changeLogItem.GroupId.Value, out syncGroupSuccessful))
                        {
                            // This query is lazy. Count() and All() each re-enumerate the whole
                            // modifiedChangeLogItems list, not just the current batch.
                            IEnumerable<ChangeLogItem> thisGroupNotSynchedChangeLogItems =
                                modifiedChangeLogItems.Where(
                                    changeLogInfo =>
                                    changeLogInfo.Key.GroupId == changeLogItem.GroupId && changeLogInfo.Key.IsUploadNeeded).Select(
                                        changeLogInfo => changeLogInfo.Key);

                            // The group counts as synced only if each of its pending uploads is
                            // either synchronized and then downloaded again or deleted on the
                            // server, or dismissed. An entry whose card has not been loaded yet
                            // is not counted as deleted.
                            if (thisGroupNotSynchedChangeLogItems.Count() > 0 &&
                                thisGroupNotSynchedChangeLogItems.All(
                                    changeLog =>
                                    changeLog.IsStatusSynchronized &&
                                    (synchedChangeDownloadedChangedLogIds.ContainsKey(changeLog.Id) ||
                                     (cards.TryGetValue(new UnifiedCardId(changeLog), out LoadedCards loaded) &&
                                      loaded.ServerCardState == ServerCardState.Deleted)) ||
                                    changeLog.IsStatusDismissed))
                            {
                                //replay locally all local changes
                                synchronizedGroupIds[changeLogItem.GroupId.Value] = true;
                                // Caching the result means later entries of the same group skip
                                // this scan, but only through the cache value; syncGroupCorrupted
                                // is set only for the first entry that finds nothing pending.
                                syncGroupSuccessful = true;
                            }
                            else if (thisGroupNotSynchedChangeLogItems.Count() == 0)
                            {
                                //remove all changes for the same group, that are already sent to the server
                                synchronizedGroupIds[changeLogItem.GroupId.Value] = true;
                                // The group has no pending uploads at all, so its already sent
                                // entries are candidates for cleanup.
                                syncGroupCorrupted = true;
                            }
                            else
                            {
                                //remove all changes for the same group, that are already sent to the server
                                synchronizedGroupIds[changeLogItem.GroupId.Value] = false;
                                syncGroupSuccessful = false;
                            }
                        }
                    }

                    // An expired entry is skipped entirely, with no insert or replay, when it
                    // needs nothing more: dismissed, synced and confirmed, or its group resolved.
                    // The replay time still advances past it.
                    if (!anyExpiredButNotCleaned && changeLogItem.CreationTime < cleanUpTime)
                    {
                        //if expired
                        if (changeLogItem.IsStatusDismissed ||
                            (changeLogItem.IsStatusSynchronized &&
                            (synchedChangeDownloadedChangedLogIds.ContainsKey(changeLogItem.Id) ||
                             loadedCards.ServerCardState == ServerCardState.Deleted)) ||
                            syncGroupSuccessful || syncGroupCorrupted)
                        {
                            SetNewLastReplayTime(ref newLastReplayTime, changeLogItem);
                            continue;
                        }

                        anyExpiredButNotCleaned = true;
                    }

                    // Without a server card, the display lines are filled from the change log
                    // itself.
                    if (loadedCards.ServerCard == null)
                        FillFirstAndSecondLine(changeLogItem, hierarchyRecord, loadedCards);

                    if (changeLogItem.IsStatusDismissed || loadedCards.ServerCardState == ServerCardState.Deleted)
                    {
                        Trace.LogInfo("ReplayChangeLogs: insert");

                        //insert
                        ChangeLogHierarchyItem hierarchyItem = hierarchyRecord;
                        // Entries marked for revert keep their hierarchy record. Otherwise the
                        // local change is cleaned up and the entry is reinserted without one.
                        if (!changeLogItem.IsForRevert)
                        {
                            CleanupChangeLogItem(changeLogItem, hierarchyRecord, loadedCards, saveModifiedCardToLiveDB: true);
                            hierarchyItem = null;
                        }

                        CollectChangeLogForInsert(changeLogItem, hierarchyItem, insertedHierarchyIds, changeLogItemsForInsert);
                    }
                    else if (changeLogItem.IsStatusSynchronized)
                    {
                        // The change was confirmed by the download, or the card no longer exists
                        // on the server, so the local edit is cleaned up rather than replayed.
                        if (synchedChangeDownloadedChangedLogIds.ContainsKey(changeLogItem.Id) ||
                            loadedCards.ServerCardState == ServerCardState.Deleted)
                        {
                            Trace.LogInfo("ReplayChangeLogs: insert");

                            CleanupChangeLogItem(changeLogItem, hierarchyRecord, loadedCards,
                                                 saveModifiedCardToLiveDB: true);
                            CollectChangeLogForInsert(changeLogItem, null, insertedHierarchyIds, changeLogItemsForInsert);
                        }
                        else
                        {
                            Trace.LogInfo("ReplayChangeLogs: replay");
                            //replay locally
                            ReplayOrAggregateChangeLog(notActiveLiveDbManager, changeLogItem, hierarchyRecord, loadedCards,
                                                       replayCreatedCardIds, currentChangeLogItems, changeLogItemsForInsert,
                                                       aggregateChangeLogItems, insertedHierarchyIds);
                        }
                    }
                    else
                    {
                        // A pending upload whose server card is missing is fetched directly. A
                        // not-found reply marks the card deleted, so the deleted branch below
                        // handles it.
                        if (changeLogItem.IsUploadNeeded && loadedCards.ServerCardState == ServerCardState.Loaded &&
                            loadedCards.ServerCard == null)
                        {
                            try
                            {
                                // The live card is used only when all its keys are filled.
                                // Otherwise the change log's own card key is tried, and with
                                // neither, nothing is downloaded.
                                if (loadedCards.ActiveLiveCard != null && loadedCards.ActiveLiveCard.AllKeysFilled &&
                                    loadedCards.ActiveLiveCard.KeyFilled)
                                {
                                    loadedCards.ServerCard = this.DownloadCard(loadedCards.ActiveLiveCard);
                                }
                                else if (!string.IsNullOrEmpty(changeLogItem.CardKey))
                                {
                                    loadedCards.ServerCard = this.DownloadCard(changeLogItem);
                                }
                            }
                            catch (CardNotFoundException)
                            {
                                loadedCards.ServerCardState = ServerCardState.Deleted;
                            }
                        }

                        // syncGroupSuccessful is false here unless the group check above found the
                        // group synced.
                        if (!changeLogItem.IsUploadNeeded && syncGroupSuccessful == false)
                        {
                            // The entry is kept only when it has no group or its group is not
                            // recorded as synced.
                            if (changeLogItem.GroupId == null ||
                                (!synchronizedGroupIds.ContainsKey(changeLogItem.GroupId.Value) ||
                                 !synchronizedGroupIds[changeLogItem.GroupId.Value]))
                            {
                                Trace.LogInfo("ReplayChangeLogs: insert");

                                //insert
                                CollectChangeLogForInsert(changeLogItem, hierarchyRecord, insertedHierarchyIds,
                                                          changeLogItemsForInsert);
                            }
                        }
                        else if (loadedCards.ServerCardState == ServerCardState.Deleted)
                        {
                            Trace.LogInfo("ReplayChangeLogs: insert (deleted on the server)");

                            //insert
                            ChangeLogHierarchyItem hierarchyItem = hierarchyRecord;
                            if (!changeLogItem.IsForRevert)
                            {
                                // Unlike the branches above, this cleanup does not save the
                                // modified card to the live database.
                                CleanupChangeLogItem(changeLogItem, hierarchyRecord, loadedCards, saveModifiedCardToLiveDB: false);
                                hierarchyItem = null;
                            }
                            CollectChangeLogForInsert(changeLogItem, hierarchyItem, insertedHierarchyIds,
                                                      changeLogItemsForInsert);
                        }
                        else if (!changeLogItem.IsUploadNeeded && loadedCards.ServerCardState != ServerCardState.NotLoaded &&
                                 loadedCards.ServerCard == null && !replayCreatedCardIds.Contains(curChangeLogUniCardId))
                        {
                            Trace.LogInfo("ReplayChangeLogs: insert (missing record)");

                            //insert
                            CollectChangeLogForInsert(changeLogItem, hierarchyRecord, insertedHierarchyIds,
                                                      changeLogItemsForInsert);
                        }
                        else
                        {
                            Trace.LogInfo("ReplayChangeLogs: replay");

                            //replay on the server
                            ReplayOrAggregateChangeLog(notActiveLiveDbManager, changeLogItem, hierarchyRecord, loadedCards,
                                                       replayCreatedCardIds, currentChangeLogItems, changeLogItemsForInsert,
                                                       aggregateChangeLogItems, insertedHierarchyIds);
                        }
                    }

                    // Only entries that were not skipped as expired are tracked here and move the
                    // replay time forward at this point.
                    currentChangeLogItems.Add(changeLogItem);
                    SetNewLastReplayTime(ref newLastReplayTime, changeLogItem);
                }

                //save modified changeLogs
                notActiveLiveDbManager.InsertChangeLogs(changeLogItemsForInsert);

                ReplayAggregateChangeLogItems(aggregateChangeLogItems, notActiveLiveDbManager);

                //get the next batch of 100 elements
                i += 100;
            }
        }

        /// <summary>
        /// Works like CopyChangedFlowFilters for the change log of the active database: the first
        /// pass takes every entry, later passes only the entries changed since the last replay
        /// time. An entry already written by an earlier pass only gets its new status; the others
        /// are replayed. The lock is released only when there is work, and true means work was done.
        /// </summary>
        private bool ReplayChangeLogs(IDatabaseManager notActiveLiveDbManager, bool isFirst, List<UnifiedCardId> lastIdAccessCollection, List<ChangeLogItem> changedLogs, ref bool isDbLocked)
        {
            Trace.LogInfo("ReplayChangeLogs: called");
            // The copied entries keep their ids, so new ids after the switch must continue after them.
            notActiveLiveDbManager.SetLastChangeLogIds(SessionManager.Instance.DatabaseManager.GetLastChangeLogIds());
            ulong lastReplayTime = isFirst ? 0 : notActiveLiveDbManager.LoadSettingULong("ChangeLogLastReplayTime");
            IList<KeyValuePair<ChangeLogItem, ChangeLogHierarchyItem>> changedChangeLogItems =
                SessionManager.Instance.DatabaseManager.GetChangeLogItemsWithHierarchy(lastReplayTime, true);
            if (changedChangeLogItems.Count == 0)
                return false;

            if (isDbLocked)
            {
                SessionManager.Instance.DatabaseManager.ReleaseLock(true);
                isDbLocked = false;
                Trace.LogInfo("ReplayChangeLogs: unlocked for replaying");
            }

            ulong? newLastReplayTime = null;
            modifiedChangeLogItems = new List<KeyValuePair<ChangeLogItem, ChangeLogHierarchyItem>>();
            foreach (var changeLogEntry in changedChangeLogItems)
            {
                ChangeLogItem changeLogItem = changeLogEntry.Key;
                SetNewLastReplayTime(ref newLastReplayTime, changeLogItem);
                if (changedLogs.Any(cl => cl.Id == changeLogItem.Id) && notActiveLiveDbManager.GetChangeLogItem(changeLogItem.Id, false) != null)
                    notActiveLiveDbManager.ModifyChangeLogState(changeLogItem.Id, changeLogItem.Status, changeLogItem.ErrorType, changeLogItem.ErrorText, changeLogItem.CardKey);
                else
                    modifiedChangeLogItems.Add(changeLogEntry);
            }

            ReplayChangeLogs(notActiveLiveDbManager);
            changedLogs.AddRange(modifiedChangeLogItems.Select(changeLogEntry => changeLogEntry.Key));
            notActiveLiveDbManager.SaveSetting("ChangeLogLastReplayTime", newLastReplayTime.Value);
            return true;
        }

        /// <summary>
        /// Each card is looked up once. The server card is read from the downloaded data only when
        /// the card has a server key, so a card never uploaded stays NotLoaded; Loaded without a
        /// card means the downloaded data does not hold it. A synchronized deletion (its sync clears
        /// its key) means the server has deleted the card.
        /// </summary>
        private static LoadedCards LoadServerCard(IDatabaseManager notActiveLiveDbManager, Dictionary<UnifiedCardId, LoadedCards> cards, ChangeLogItem changeLogItem, UnifiedCardId uniCardId)
        {
            LoadedCards loadedCards;
            if (!cards.TryGetValue(uniCardId, out loadedCards))
                cards[uniCardId] = loadedCards = new LoadedCards();

            if (changeLogItem.Type == CLType.Deletion && changeLogItem.IsStatusSynchronized)
                loadedCards.ServerCardState = ServerCardState.Deleted;
            else if (loadedCards.ServerCardState == ServerCardState.NotLoaded && !string.IsNullOrEmpty(changeLogItem.CardKey))
            {
                loadedCards.ServerCard = LoadCardByCardId(changeLogItem, true, notActiveLiveDbManager);
                loadedCards.ServerCardState = ServerCardState.Loaded;
            }
            LoadClientCard(changeLogItem, loadedCards);
            return loadedCards;
        }

        private static void SetNewLastReplayTime(ref ulong? newLastReplayTime, ChangeLogItem changeLogItem)
        {
            if (newLastReplayTime == null || changeLogItem.ModifiedTime > newLastReplayTime.Value)
                newLastReplayTime = changeLogItem.ModifiedTime;
        }

        /// <summary>
        /// Empty display lines are built from the server card, else from the live card, as the
        /// synchronization list does; without any card they stay as they are.
        /// </summary>
        private static void FillFirstAndSecondLine(ChangeLogItem changeLogItem, ChangeLogHierarchyItem hierarchyRecord, LoadedCards loadedCards)
        {
            Card.Card card = loadedCards.ServerCard ?? loadedCards.ActiveLiveCard ?? loadedCards.DeletedActiveLiveCard;
            if (card == null || (!string.IsNullOrEmpty(changeLogItem.FirstLine) && !string.IsNullOrEmpty(changeLogItem.SecondLine)))
                return;

            changeLogItem.FirstLine = ChangeLogItemLoader.CreateFirstLine(card, hierarchyRecord, changeLogItem.Type);
            changeLogItem.SecondLine = ChangeLogItemLoader.CreateSecondLine(card.Page, changeLogItem.ModifiedValues, changeLogItem.Type);
        }

        /// <summary>
        /// The entry is kept only as history: its display lines are filled while its hierarchy
        /// and cards are at hand, then it is detached from its hierarchy record.
        /// </summary>
        private static void CleanupChangeLogItem(ChangeLogItem changeLogItem, ChangeLogHierarchyItem hierarchyRecord, LoadedCards loadedCards, bool saveModifiedCardToLiveDB)
        {
            FillFirstAndSecondLine(changeLogItem, hierarchyRecord, loadedCards);
            changeLogItem.HierarchyId = -1;
        }

        /// <summary>
        /// Hierarchy records shared by several entries are inserted once. A chain is always
        /// inserted whole, so an already inserted record ends the walk up the chain.
        /// </summary>
        private static void CollectChangeLogForInsert(ChangeLogItem changeLogItem, ChangeLogHierarchyItem hierarchyItem, Dictionary<int, int> insertedHierarchyIds,
            List<KeyValuePair<ChangeLogItem, IList<ChangeLogHierarchyItem>>> changeLogItemsForInsert)
        {
            var hierarchyItems = new List<ChangeLogHierarchyItem>();
            for (var item = hierarchyItem; item != null && !insertedHierarchyIds.ContainsKey(item.Id); item = item.ParentHierarchy)
            {
                insertedHierarchyIds[item.Id] = item.Id;
                hierarchyItems.Add(item);
            }
            changeLogItemsForInsert.Add(new KeyValuePair<ChangeLogItem, IList<ChangeLogHierarchyItem>>(changeLogItem, hierarchyItems));
        }

        /// <summary>
        /// The entry is kept and its change applied to the card: creations and deletions at once,
        /// the other types merged per card (a later value of a field wins) and applied by
        /// ReplayAggregateChangeLogItems at the end of the batch. A card fetched from the server is
        /// stored first; a card that has a server key but is in neither the download nor the
        /// replay gets no change.
        /// </summary>
        private static void ReplayOrAggregateChangeLog(IDatabaseManager notActiveLiveDbManager, ChangeLogItem changeLogItem, ChangeLogHierarchyItem hierarchyRecord,
            LoadedCards loadedCards, List<UnifiedCardId> replayCreatedCardIds, IList<ChangeLogItem> currentChangeLogItems,
            List<KeyValuePair<ChangeLogItem, IList<ChangeLogHierarchyItem>>> changeLogItemsForInsert,
            Dictionary<int, Dictionary<OfflineCardId, KeyValuePair<ChangeLogItem, ChangeLogHierarchyItem>>> aggregateChangeLogItems,
            Dictionary<int, int> insertedHierarchyIds)
        {
            CollectChangeLogForInsert(changeLogItem, hierarchyRecord, insertedHierarchyIds, changeLogItemsForInsert);

            var uniCardId = new UnifiedCardId(changeLogItem);
            // A downloaded server card has no offline card id yet.
            if (loadedCards.ServerCard != null && loadedCards.ServerCard.OfflineCardId == null)
            {
                notActiveLiveDbManager.CreateCard(loadedCards.ServerCard, new VisibleChangeLogItem(changeLogItem) { ParentHierarchy = hierarchyRecord });
                loadedCards.ServerCard = LoadCardByCardId(changeLogItem, true, notActiveLiveDbManager);
            }
            if (changeLogItem.Type != CLType.Creation && loadedCards.ServerCardState == ServerCardState.Loaded &&
                loadedCards.ServerCard == null && !replayCreatedCardIds.Contains(uniCardId))
                return;

            if (!changeLogItem.IsAggregatable)
            {
                notActiveLiveDbManager.ReplayChangeLog(changeLogItem, hierarchyRecord,
                    changeLogItem.Type == CLType.Creation && loadedCards.ServerCard != null, SessionManager.Instance.DatabaseManager);
                if (changeLogItem.Type == CLType.Creation)
                    replayCreatedCardIds.Add(uniCardId);
                return;
            }

            Page page = SessionManager.Instance.Configuration.GetPageByName(changeLogItem.PageName);
            int pageIndex = SessionManager.Instance.Configuration.Pages.IndexOf(page);
            Dictionary<OfflineCardId, KeyValuePair<ChangeLogItem, ChangeLogHierarchyItem>> pageChangeLogItems;
            if (!aggregateChangeLogItems.TryGetValue(pageIndex, out pageChangeLogItems))
                aggregateChangeLogItems[pageIndex] = pageChangeLogItems = new Dictionary<OfflineCardId, KeyValuePair<ChangeLogItem, ChangeLogHierarchyItem>>();

            KeyValuePair<ChangeLogItem, ChangeLogHierarchyItem> aggregated;
            if (!pageChangeLogItems.TryGetValue(changeLogItem.CardId, out aggregated))
            {
                aggregated = new KeyValuePair<ChangeLogItem, ChangeLogHierarchyItem>(
                    new ChangeLogItem { PageName = changeLogItem.PageName, CardId = changeLogItem.CardId, Type = CLType.Update }, hierarchyRecord);
                pageChangeLogItems[changeLogItem.CardId] = aggregated;
            }
            if (!string.IsNullOrEmpty(changeLogItem.CardKey))
                aggregated.Key.CardKey = changeLogItem.CardKey;
            foreach (ChangeLogModifiedValue modifiedValue in changeLogItem.ModifiedValues)
            {
                ChangeLogModifiedValue earlierValue = aggregated.Key.ModifiedValues.FirstOrDefault(mv => mv.FieldName == modifiedValue.FieldName);
                if (earlierValue != null)
                    aggregated.Key.ModifiedValues.Remove(earlierValue);
                aggregated.Key.ModifiedValues.Add(modifiedValue);
            }
        }

        private static void ReplayAggregateChangeLogItems(Dictionary<int, Dictionary<OfflineCardId, KeyValuePair<ChangeLogItem, ChangeLogHierarchyItem>>> aggregateChangeLogItems,
            IDatabaseManager notActiveLiveDbManager)
        {
            foreach (var pageChangeLogItems in aggregateChangeLogItems.Values)
                foreach (var changeLogEntry in pageChangeLogItems.Values)
                    notActiveLiveDbManager.ReplayChangeLog(changeLogEntry.Key, changeLogEntry.Value, false, SessionManager.Instance.DatabaseManager);
        }

        /// <summary>
        /// Fetches the card from the server by its key fields. No match means the card is gone, so
        /// CardNotFoundException is thrown.
        /// </summary>
        private Card.Card DownloadCard(Card.Card card)
        {
            Card.Card serverCard = DownloadCard(card.Page, card.GetFilters());
            if (serverCard == null)
                throw new CardNotFoundException(card.Page.Name, card.OfflineCardId, null);
            return serverCard;
        }

        /// <summary>
        /// Fetches the card from the server by the change log entry's key.
        /// </summary>
        private Card.Card DownloadCard(ChangeLogItem changeLogItem)
        {
            Page page = SessionManager.Instance.Configuration.GetPageByName(changeLogItem.PageName);
            return _Cancellation.CallSoap(() => new CardDownloader().Download(page, changeLogItem.CardKey));
        }
    }
}
