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
                    // isFirst is never changed here, so this check depends only on IsUploadNeeded.
                    if (!changeLogItem.IsUploadNeeded && isFirst)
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
                            // server, or dismissed. The cards lookup throws if a card for that
                            // entry has not been loaded yet.
                            if (thisGroupNotSynchedChangeLogItems.Count() > 0 &&
                                thisGroupNotSynchedChangeLogItems.All(
                                    changeLog =>
                                    changeLog.IsStatusSynchronized &&
                                    (synchedChangeDownloadedChangedLogIds.ContainsKey(changeLog.Id) ||
                                     cards[new UnifiedCardId(changeLog)].ServerCardState == ServerCardState.Deleted) ||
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
                        if (!changeLogItem.IsUploadNeeded && syncGroupSuccessful != false)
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
    }
}
