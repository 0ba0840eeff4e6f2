/*
 * Records offline card actions in a change log and reads them back with their hierarchy chains,
 * and builds SQL filter fragments by upload flag and status. Each action method (create, update,
 * delete, function call, attachment) first stores the action's hierarchy item, then inserts one
 * change log entry, then inserts its modified values with a running ordinal. That entry is always
 * stored as not synchronized with no error. Reading either walks each entry's hierarchy chain one
 * item at a time, or loads all hierarchy items and modified values at once and can merge hierarchy
 * items whose full chains match. All database access goes through the one injected manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AldeLin.Card;
using AldeLin.Model.Configuration;
using AldeLin.Offline;

namespace AldeLin.Database
{
    public class ChangeLogDbManagerHelper
    {
        /// <summary>
        /// Every insert, update, read and delete in this class goes through this manager; the class
        /// keeps no other state.
        /// </summary>
        private IChangeLogDbManagerHelper _ChangeLogDbManager;

        public ChangeLogDbManagerHelper(IChangeLogDbManagerHelper changeLogDbManagerHelper)
        {
            _ChangeLogDbManager = changeLogDbManagerHelper;
        }

        /// <summary>
        /// Stores a creation entry. Unlike the other action methods, it passes the parent's key,
        /// card id and page name from the hierarchy item to the entry. Modified values get no
        /// original value, since the card did not exist before, and take ordinals 0, 1, 2 in list
        /// order.
        /// </summary>
        public void CreateCard(Model.Configuration.Page page, OfflineCardId cardId,
            IList<ChangeLogModifiedValue> modifications, ChangeLogHierarchyItem hierarchyItem, DateTime creationTime,
            bool uploadNeeded, string key, Guid? groupId)
        {
            int hierarchyId;
            string parentKey;
            OfflineCardId parentCardId;
            string parentPageName;
            InsertHierarchy(hierarchyItem, false, out hierarchyId, out parentKey, out parentCardId, out parentPageName);

            // The modified time is UTC ticks taken now, while the creation time is the caller's
            // time converted to UTC.
            var modifiedTime = CreateModifiedTime();
            int changeLogItemId = _ChangeLogDbManager.InsertChangeLog(null, cardId, page.Name, CLStatus.NotSynchronized, CLType.Creation,
                                                         null, CLErrorType.NoError, hierarchyId, ConvertTimetoUtc(creationTime), uploadNeeded, key, modifiedTime, string.Empty, string.Empty,
                                                         groupId, parentKey, parentCardId, parentPageName);
            for (int i = 0; i < modifications.Count(); i++)
            {
                ChangeLogModifiedValue mv = modifications[i];
                _ChangeLogDbManager.InsertModifiedValue(changeLogItemId, mv.FieldName, mv.FieldCaption,
                    null, null, mv.NewValue, mv.NewVisibleValue, i, mv.IsUploadNeeded);
            }
        }

        /// <summary>
        /// Same steps as CreateCard, but the entry type is Update, no parent information is stored,
        /// and each modified value keeps its original and visible original value.
        /// </summary>
        public void UpdateCard(Model.Configuration.Page page, OfflineCardId cardId,
            IList<ChangeLogModifiedValue> modifications, ChangeLogHierarchyItem hierarchyItem, DateTime creationTime,
            bool uploadNeeded, string key, Guid? groupId)
        {
            int hierarchyId;
            string parentKey;
            OfflineCardId parentCardId;
            string parentPageName;
            InsertHierarchy(hierarchyItem, false, out hierarchyId, out parentKey, out parentCardId, out parentPageName);

            var modifiedTime = CreateModifiedTime();
            int changeLogItemId = _ChangeLogDbManager.InsertChangeLog(null, cardId, page.Name, CLStatus.NotSynchronized, CLType.Update,
                                                         null, CLErrorType.NoError, hierarchyId, ConvertTimetoUtc(creationTime), uploadNeeded, key, modifiedTime, string.Empty, string.Empty,
                                                          groupId, null, null, null);
            for (int i = 0; i < modifications.Count(); i++)
            {
                ChangeLogModifiedValue mv = modifications[i];
                _ChangeLogDbManager.InsertModifiedValue(changeLogItemId, mv.FieldName, mv.FieldCaption,
                    mv.OriginalValue, mv.OriginalVisibleValue, mv.NewValue, mv.NewVisibleValue, i, mv.IsUploadNeeded);
            }
        }

        /// <summary>
        /// Stores only the deletion entry; a deletion has no modified values.
        /// </summary>
        public void DeleteCard(Model.Configuration.Page page, OfflineCardId cardId, ChangeLogHierarchyItem hierarchyItem, DateTime creationTime,
                               bool uploadNeeded, string key, Guid? groupId)
        {
            int hierarchyId;
            string parentKey;
            OfflineCardId parentCardId;
            string parentPageName;
            InsertHierarchy(hierarchyItem, false, out hierarchyId, out parentKey, out parentCardId, out parentPageName);

            var modifiedTime = CreateModifiedTime();
            _ChangeLogDbManager.InsertChangeLog(null, cardId, page.Name, CLStatus.NotSynchronized, CLType.Deletion,
                                       null, CLErrorType.NoError, hierarchyId, ConvertTimetoUtc(creationTime), uploadNeeded, key, modifiedTime, string.Empty, string.Empty,
                                        groupId, null, null, null);
        }

        /// <summary>
        /// Stores an entry of the given type. Ordinal 0 is kept for the called field, which gets
        /// its own empty row only when the type is FunctionCall, so the modifications always start
        /// at ordinal 1. Each modification's upload flag comes from the paired bool, not from the
        /// value's own IsUploadNeeded.
        /// </summary>
        public void CallFunction(Model.Configuration.Page page, Field field, string caption, OfflineCardId cardId,
        ChangeLogHierarchyItem hierarchyItem, IList<KeyValuePair<ChangeLogModifiedValue, bool>> modifications,
        DateTime creationTime, bool uploadNeeded, string key, Guid? groupId, CLType type)
        {
            int hierarchyId;
            string parentKey;
            OfflineCardId parentCardId;
            string parentPageName;
            InsertHierarchy(hierarchyItem, false, out hierarchyId, out parentKey, out parentCardId, out parentPageName);

            var modifiedTime = CreateModifiedTime();
            int changeLogItemId = _ChangeLogDbManager.InsertChangeLog(null, cardId, page.Name, CLStatus.NotSynchronized, type,
                                                         null, CLErrorType.NoError, hierarchyId, ConvertTimetoUtc(creationTime), uploadNeeded, key, modifiedTime, string.Empty, string.Empty,
                                                          groupId, null, null, null);
            if (type == CLType.FunctionCall)
            {
                _ChangeLogDbManager.InsertModifiedValue(changeLogItemId, field.Name, caption, string.Empty,
                    string.Empty, string.Empty, string.Empty, 0, uploadNeeded);
            }
            for (int i = 0; i < modifications.Count(); i++)
            {
                KeyValuePair<ChangeLogModifiedValue, bool> mv = modifications[i];
                ChangeLogModifiedValue cv = mv.Key;
                _ChangeLogDbManager.InsertModifiedValue(changeLogItemId, cv.FieldName, cv.FieldCaption,
                    cv.OriginalValue, cv.OriginalVisibleValue, cv.NewValue, cv.NewVisibleValue, i + 1, modifications[i].Value);
            }
        }

        /// <summary>
        /// Records adding or deleting an attachment and returns the new entry id. Index 0 holds the
        /// attachment field, and the modifications start at 1.
        /// </summary>
        public int HandleBlob(Model.Configuration.Page page, Field field, string caption, OfflineCardId cardId,
            ChangeLogHierarchyItem hierarchyItem, bool delete, DateTime creationTime, bool uploadNeeded, string key,
            IList<ChangeLogModifiedValue> modifications, Guid? groupId)
        {
            int hierarchyId;
            string parentKey;
            OfflineCardId parentCardId;
            string parentPageName;
            InsertHierarchy(hierarchyItem, false, out hierarchyId, out parentKey, out parentCardId, out parentPageName);

            var modifiedTime = CreateModifiedTime();
            int changeLogItemId = _ChangeLogDbManager.InsertChangeLog(null, cardId, page.Name, CLStatus.NotSynchronized,
                delete ? CLType.BlobDeletion : CLType.BlobUpload,
                                                         null, CLErrorType.NoError, hierarchyId, ConvertTimetoUtc(creationTime), uploadNeeded, key, modifiedTime, string.Empty, string.Empty,
                                                          groupId, null, null, null);

            // The attachment field row has empty values and takes the upload flag of the whole
            // action.
            _ChangeLogDbManager.InsertModifiedValue(changeLogItemId, field.Name, caption, string.Empty,
                    string.Empty, string.Empty, string.Empty, 0, uploadNeeded);

            for (int i = 0; i < modifications.Count(); i++)
            {
                ChangeLogModifiedValue mv = modifications[i];
                _ChangeLogDbManager.InsertModifiedValue(changeLogItemId, mv.FieldName, mv.FieldCaption,
                    mv.OriginalValue, mv.OriginalVisibleValue, mv.NewValue, mv.NewVisibleValue, i + 1, mv.IsUploadNeeded);
            }

            return changeLogItemId;
        }

        /// <summary>
        /// Passes true for "existing" when storing the hierarchy item. The id and parent outputs
        /// are discarded: the entry is stored with the HierarchyId already on changeLogItem.
        /// </summary>
        public void InsertChangeLog(ChangeLogItem changeLogItem, ChangeLogHierarchyItem hierarchyItem)
        {
            int hierarchyId;
            string parentKey;
            OfflineCardId parentCardId;
            string parentPageName;
            InsertHierarchy(hierarchyItem, true, out hierarchyId, out parentKey, out parentCardId, out parentPageName);
            
            InsertChangeLogAndModifiedValues(changeLogItem);
        } 

        /// <summary>
        /// Stores every hierarchy item in the list (a null list stores none), then the entry. Items
        /// are stored in list order, so a caller that needs parents first must order them that way.
        /// </summary>
        public void InsertChangeLog(ChangeLogItem changeLogItem, IList<ChangeLogHierarchyItem> hierarchyItems)
        {
            if (hierarchyItems != null)
            {
                foreach (ChangeLogHierarchyItem hierarchyItem in hierarchyItems)
                {
                    _ChangeLogDbManager.InsertHierarchy(hierarchyItem);
                }
            }
            InsertChangeLogAndModifiedValues(changeLogItem);
        }

        /// <summary>
        /// Copies the entry with its own id, status, error, times and display lines as they are,
        /// unlike the action methods, which pass a null id and a fresh not-synchronized status.
        /// ModifiedValues must not be null, or the foreach throws. Ordinals follow enumeration
        /// order from 0.
        /// </summary>
        private void InsertChangeLogAndModifiedValues(ChangeLogItem changeLogItem)
        {
            int changeLogId = _ChangeLogDbManager.InsertChangeLog(changeLogItem.Id, changeLogItem.CardId, changeLogItem.PageName,
                                                         changeLogItem.Status, changeLogItem.Type,
                                                         changeLogItem.ErrorText, changeLogItem.ErrorType, changeLogItem.HierarchyId,
                                                         changeLogItem.CreationTime, changeLogItem.IsUploadNeeded, changeLogItem.CardKey, changeLogItem.ModifiedTime,
                                                         changeLogItem.FirstLine, changeLogItem.SecondLine, changeLogItem.GroupId,
                                                         changeLogItem.ParentCardKey, changeLogItem.ParentCardId, changeLogItem.ParentPageName);
            int i = 0;
            foreach (ChangeLogModifiedValue mv in changeLogItem.ModifiedValues)
            {
                _ChangeLogDbManager.InsertModifiedValue(changeLogId, mv.FieldName, mv.FieldCaption,
                    mv.OriginalValue, mv.OriginalVisibleValue, mv.NewValue, mv.NewVisibleValue, i, mv.IsUploadNeeded);

                ++i;
            }
        }
       
        /// <summary>
        /// Each pair is an entry and its hierarchy items, passed on to the list overload one pair
        /// at a time.
        /// </summary>
        public void InsertChangeLogs(IList<KeyValuePair<ChangeLogItem, IList<ChangeLogHierarchyItem>>> changeLogInfos)
        {
            foreach (var changeLogInfo in changeLogInfos)
            {
                InsertChangeLog(changeLogInfo.Key, changeLogInfo.Value); 
            }
        }

        /// <summary>
        /// Only status, error, modified time, key and the two display lines are written; type,
        /// creation time and hierarchy stay as stored. Each modified value is then updated under
        /// the entry's Id.
        /// </summary>
        public void UpdateChangeLog(ChangeLogItem changeLogItem)
        {
            _ChangeLogDbManager.UpdateChangeLog(changeLogItem.Id, changeLogItem.Status,
                                       changeLogItem.ErrorType, changeLogItem.ErrorText, changeLogItem.ModifiedTime,
                                       changeLogItem.CardKey, changeLogItem.FirstLine, changeLogItem.SecondLine);

            foreach (ChangeLogModifiedValue mv in changeLogItem.ModifiedValues)
            {
                _ChangeLogDbManager.UpdateModifiedValue(changeLogItem.Id, mv);
            }
        }
        
        /// <summary>
        /// Rebuilds a chain from the given item up to its root. Each read item becomes the
        /// ParentHierarchy of the one before it, and the first read item is returned. A parent id
        /// of 0 or less ends the loop. Example: item 7 with parent 3, whose parent id is 0, gives 7
        /// -&gt; 3, after two reads.
        /// </summary>
        public ChangeLogHierarchyItem GetHierarchyItems(int hierachyItemId)
        {
            ChangeLogHierarchyItem parentHierarchy = null, firstHierarchy = null;

            // build hierarchy
            do
            {
                ChangeLogHierarchyItem hierarchyItem = _ChangeLogDbManager.GetHierarchyItem(hierachyItemId);

                if (parentHierarchy == null)
                {
                    firstHierarchy = hierarchyItem;
                }
                else
                {
                    parentHierarchy.ParentHierarchy = hierarchyItem;
                }

                parentHierarchy = hierarchyItem;
                hierachyItemId = hierarchyItem.ParentHierarchyId;
            } while (hierachyItemId > 0);

            return firstHierarchy;
        }

        /// <summary>
        /// Deletes the item and every ancestor up to the root. Each item is read before it is
        /// deleted because its parent id can't be read once its row is gone.
        /// </summary>
        public void DeleteHierarchyItems(int hierachyItemId)
        {
            do
            {
                ChangeLogHierarchyItem hierarchyItem = _ChangeLogDbManager.GetHierarchyItem(hierachyItemId);
                _ChangeLogDbManager.DeleteHierarchyItem(hierachyItemId);
                hierachyItemId = hierarchyItem.ParentHierarchyId;
            } while (hierachyItemId > 0);
        }

        /// <summary>
        /// A modified time of 0 means no filter: all entries are loaded with the bulk,
        /// hierarchy-merging overload. Otherwise the filtered entries get their chains through
        /// GetHierarchyItems, one read per chain link, and no merging.
        /// </summary>
        public IList<KeyValuePair<ChangeLogItem, ChangeLogHierarchyItem>> GetChangeLogItemsWithHierarchy(ulong modifiedTime, bool newerThanModifiedTime)
        {
            if (modifiedTime == 0)
            {
                return GetChangeLogItemsWithHierarchy(null, true);
            }
            IList<ChangeLogItem> cis = _ChangeLogDbManager.GetChangeLogItems(modifiedTime, newerThanModifiedTime);
            return AddHierarchiesToChangeLogItems(cis);
        }

        /// <summary>
        /// With null items, all entries are loaded, and every modified value must then match a
        /// loaded entry, or the dictionary lookup throws. With given items, modified values of
        /// other entries are skipped. Values are appended to any list the entries already hold.
        /// </summary>
        public IList<KeyValuePair<ChangeLogItem, ChangeLogHierarchyItem>> GetChangeLogItemsWithHierarchy(IEnumerable<ChangeLogItem> changeLogItems, bool optimizeHierarchyItems = true)
        {
            var changeLogItemsAndHierarchyItems = new List<KeyValuePair<ChangeLogItem, ChangeLogHierarchyItem>>();
            bool onlySendItemsFilteredByModifiedTime = true;
            if (changeLogItems == null)
            {
                changeLogItems = _ChangeLogDbManager.GetChangeLogItems();
                onlySendItemsFilteredByModifiedTime = false;
            }
            List<ChangeLogHierarchyItem> hierarchyItems = _ChangeLogDbManager.GetHierarchyItems();
            List<ChangeLogModifiedValue> modifiedValues = _ChangeLogDbManager.GetModifiedValues();
            var changeLogItemsById = new Dictionary<int, ChangeLogItem>();
            var hierarchyItemsById = new Dictionary<int, ChangeLogHierarchyItem>();
            // Links each item to its parent in a single pass, so the list must give a parent
            // before its children, or the lookup throws KeyNotFoundException.
            foreach (ChangeLogHierarchyItem hierarchyItem in hierarchyItems)
            {
                hierarchyItemsById[hierarchyItem.Id] = hierarchyItem;
                if (hierarchyItem.ParentHierarchyId > 0)
                {
                    hierarchyItem.ParentHierarchy = hierarchyItemsById[hierarchyItem.ParentHierarchyId];
                }
            }

            Dictionary<string, int> fullChainIdsById = null;
            // Merging: the first item seen for each full chain id represents that chain. Each
            // representative's parent is then pointed at the representative of the parent's chain,
            // so equal chains share one object graph.
            if (optimizeHierarchyItems)
            {
                fullChainIdsById = new Dictionary<string, int>();
                foreach (ChangeLogHierarchyItem hierarchyItem in hierarchyItems)
                {
                    string fullChainId = HierarchyItemHelper.CalculateFullChainId(hierarchyItem);
                    if (!fullChainIdsById.ContainsKey(fullChainId))
                    {
                        fullChainIdsById[fullChainId] = hierarchyItem.Id;
                    }
                }
                // The representatives' ParentHierarchy and ParentHierarchyId are changed in
                // memory; the stored rows are not updated here.
                foreach (var hierarchyItemId in fullChainIdsById.Values)
                {
                    ChangeLogHierarchyItem hierarchyItem = hierarchyItemsById[hierarchyItemId];
                    if (hierarchyItem.ParentHierarchy != null)
                    {
                        string key = HierarchyItemHelper.CalculateFullChainId(hierarchyItem.ParentHierarchy);
                        hierarchyItem.ParentHierarchy = hierarchyItemsById[fullChainIdsById[key]];
                        hierarchyItem.ParentHierarchyId = hierarchyItem.ParentHierarchy.Id;
                    }
                }
            }
            foreach (ChangeLogItem cli in changeLogItems)
            {
                changeLogItemsById[cli.Id] = cli;
                if (cli.HierarchyId > 0)
                {
                    ChangeLogHierarchyItem hierarchyItem = hierarchyItemsById[cli.HierarchyId];
                    if (optimizeHierarchyItems)
                    {
                        // An entry whose item is a duplicate is switched to the representative,
                        // and its HierarchyId is changed on the entry object itself. Example:
                        // items 4 and 9 have the same chain and 4 was seen first, so an entry with
                        // HierarchyId 9 ends up with 4.
                        string fullChainId = HierarchyItemHelper.CalculateFullChainId(hierarchyItem);
                        int newHierarchyId = fullChainIdsById[fullChainId];
                        if (newHierarchyId != hierarchyItem.Id)
                        {
                            hierarchyItem = hierarchyItemsById[newHierarchyId];
                            cli.HierarchyId = newHierarchyId;
                        }
                    }
                    changeLogItemsAndHierarchyItems.Add(new KeyValuePair<ChangeLogItem, ChangeLogHierarchyItem>(cli, hierarchyItem));
                }
                else 
                {
                    changeLogItemsAndHierarchyItems.Add(new KeyValuePair<ChangeLogItem, ChangeLogHierarchyItem>(cli, null));
                }
            }

            foreach (ChangeLogModifiedValue mv in modifiedValues)
            {
                ChangeLogItem cli;
                if (onlySendItemsFilteredByModifiedTime)
                {
                    changeLogItemsById.TryGetValue(mv.ChangeLogItemId, out cli);
                    if (cli == null)
                    {
                        continue;
                    }
                }
                else
                {
                    cli = changeLogItemsById[mv.ChangeLogItemId];
                } 
                if (cli.ModifiedValues == null)
                {
                    cli.ModifiedValues = new List<ChangeLogModifiedValue>();
                }
                cli.ModifiedValues.Add(mv);
            }

            return changeLogItemsAndHierarchyItems;
        }

        /// <summary>
        /// Each entry gets its own chain read from the database, so entries sharing a hierarchy get
        /// separate, equal objects.
        /// </summary>
        private IList<KeyValuePair<ChangeLogItem, ChangeLogHierarchyItem>> AddHierarchiesToChangeLogItems(IList<ChangeLogItem> changeLogItems)
        {
            var changeLogItemsAndHierarchyItems = new List<KeyValuePair<ChangeLogItem, ChangeLogHierarchyItem>>();

            foreach (ChangeLogItem cli in changeLogItems)
            {
                ChangeLogHierarchyItem firstHierarchy = null;
                if (cli.HierarchyId > 0)
                {
                    firstHierarchy = GetHierarchyItems(cli.HierarchyId);
                }
                changeLogItemsAndHierarchyItems.Add(new KeyValuePair<ChangeLogItem, ChangeLogHierarchyItem>(cli, firstHierarchy));
            }
            return changeLogItemsAndHierarchyItems;
        }

        /// <summary>
        /// Builds the fragment for the upload filter alone, with no extra condition and no limit.
        /// </summary>
        public static string GetSelectSql(string sql, UploadNeededType uploadNeededType)
        {
            return GetSelectSql(sql, null, uploadNeededType, false);
        }

        /// <summary>
        /// Builds a WHERE fragment and puts it into the {0} slot of sql, so any other braces in sql
        /// must be doubled. Order: upload flag, status filter, extra condition, then LIMIT 1.
        /// Example: UploadedNeededPendingOnly gives " AND UploadNeeded =1 AND (... OR ...)"; All
        /// with firstOnly gives just " LIMIT 1".
        /// </summary>
        public static string GetSelectSql(string sql, string extraCondition, UploadNeededType uploadNeededType, bool firstOnly)
        {
            var strBuilder = new StringBuilder();
            if (uploadNeededType != UploadNeededType.All)
            {
                strBuilder.AppendFormat(" AND {0} =", "UploadNeeded");
                if (uploadNeededType == UploadNeededType.UploadedNeeded || uploadNeededType == UploadNeededType.UploadedNeededPendingOnly ||
                    uploadNeededType == UploadNeededType.UploadedNeededErrorOrWarning)
                {
                    strBuilder.Append("1");
                }
                else if (uploadNeededType == UploadNeededType.NotUploadNeeded)
                {
                    strBuilder.Append("0");
                }
            }

            if (uploadNeededType == UploadNeededType.UploadedNeededPendingOnly)
            {
                strBuilder.Append(GetPendingOfflineChangesWhere());
            }
            else if (uploadNeededType == UploadNeededType.UploadedNeededErrorOrWarning)
            {
                strBuilder.Append(GetErrorOrWarningOfflineChangesWhere());
            }

            if (extraCondition != null)
            {
                strBuilder.Append(extraCondition);
            }

            if (firstOnly)
            {
                strBuilder.Append(" LIMIT 1");
            }

            return String.Format(sql, strBuilder);
        }

        /// <summary>
        /// Matches entries pending on either side: the local set of statuses or the server set.
        /// Each set is grouped and both are joined by OR inside one parenthesis.
        /// </summary>
        public static string GetPendingOfflineChangesWhere()
        {
            return string.Format(" AND ({0} OR {1})", GetNotUploadedPendingOfflineChangesCondition(), GetUploadedPendingOfflineChangesCondition());
        }
        public static string GetNotUploadedPendingOfflineChangesWhere()
        {
            var statusWhere = new StringBuilder();
            statusWhere.Append(" AND (");
            statusWhere.AppendFormat(GetNotUploadedPendingOfflineChangesCondition());
            statusWhere.Append(")");

            return statusWhere.ToString();
        }

        public static string GetNotUploadedPendingOfflineChangesCondition()
        {
            return GetStatusCondition(new[] {CLStatus.NotSynchronized, CLStatus.SynchError, CLStatus.SynchWarning});
        }

        public static string GetUploadedPendingOfflineChangesCondition()
        {
            return GetStatusCondition(new[] { CLStatus.NotSynchronizedServer, CLStatus.SynchErrorServer, CLStatus.SynchWarningServer });
        }

        public static string GetErrorOrWarningOfflineChangesWhere()
        {
            return string.Format(" AND ({0})", GetErrorOrWarningOfflineChangesCondition());
        }

        public static string GetErrorOrWarningOfflineChangesCondition()
        {
            return GetStatusCondition(new[] { CLStatus.SynchError, CLStatus.SynchErrorServer, CLStatus.SynchWarning, CLStatus.SynchWarningServer });
        }
        
        /// <summary>
        /// Joins "STATUS = n" terms with " OR " and no parentheses, so callers must wrap the result
        /// before putting it next to AND. Example: two statuses a, b give "STATUS = a OR STATUS =
        /// b". An empty array gives an empty string.
        /// </summary>
        public static string GetStatusCondition(CLStatus[] statuses)
        {
            var statusWhere = new StringBuilder();
            for (int i = 0, len = statuses.Length; i < len; i++)
            {
                CLStatus status = statuses[i];
                statusWhere.AppendFormat("STATUS = {0}", (int)status);
                if (i != statuses.Length - 1)
                {
                    statusWhere.Append(" OR ");
                }
            }
            return statusWhere.ToString();
        }

        /// <summary>
        /// sqlBase takes {0} as the new status and {1} as the status condition. Two statements run:
        /// local pending statuses become SynchDismissed, then server pending statuses become
        /// SynchDismissedServer.
        /// </summary>
        public void ModifyChangesLogStateToDismissed(string sqlBase)
        {
            string sql = string.Format(sqlBase, (int)CLStatus.SynchDismissed, GetNotUploadedPendingOfflineChangesCondition());
            _ChangeLogDbManager.ExecuteNonQuery(sql);
            sql = string.Format(sqlBase, (int)CLStatus.SynchDismissedServer, GetUploadedPendingOfflineChangesCondition());
            _ChangeLogDbManager.ExecuteNonQuery(sql);
        }

        /// <summary>
        /// DateTime.ToUniversalTime treats Unspecified kinds as local time, and leaves Utc values
        /// as they are.
        /// </summary>
        private static DateTime ConvertTimetoUtc(DateTime creationTime)
        {
            return creationTime.ToUniversalTime();
        }

        /// <summary>
        /// Returns UTC ticks (100-nanosecond units since 0001-01-01) as an unsigned value for the
        /// ModifiedTime column.
        /// </summary>
        public static UInt64 CreateModifiedTime()
        {
            DateTime datetime = DateTime.Now;
            return (UInt64)datetime.ToUniversalTime().Ticks;
        }

        /// <summary>
        /// Sets missing counters to 0 and leaves existing ones as they are, so it can run more than
        /// once.
        /// </summary>
        public static void InitLastChangeLogIds(IDictionary<string, int> lastChangeLogIds)
        {
            if (!lastChangeLogIds.ContainsKey("ChangeLog"))
            {
                lastChangeLogIds["ChangeLog"] = 0;
            }
            if (!lastChangeLogIds.ContainsKey("ChangeLogParentHierarchy"))
            {
                lastChangeLogIds["ChangeLogParentHierarchy"] = 0;
            }
        }

        /// <summary>
        /// Without a hierarchy item, the id is -1 and the parent outputs are null. The parent key
        /// and card id are set only when the parent has a UnifiedCardId. The page name is set
        /// whenever a parent exists.
        /// </summary>
        private void InsertHierarchy(ChangeLogHierarchyItem hierarchyItem, bool existing, out int hierarchyId, out string parentKey, out OfflineCardId parentCardId, out string parentPageName)
        {
            hierarchyId = -1;
            parentKey = null;
            parentCardId = null;
            parentPageName = null;

            if (hierarchyItem != null)
            {
                hierarchyId = _ChangeLogDbManager.InsertHierarchy(hierarchyItem, existing);

                if (hierarchyItem.ParentHierarchy != null)
                {
                    if (hierarchyItem.ParentHierarchy.UnifiedCardId != null)
                    {
                        parentKey = hierarchyItem.ParentHierarchy.UnifiedCardId.Key;
                        parentCardId = hierarchyItem.ParentHierarchy.UnifiedCardId.CardId;
                    }
                    parentPageName = hierarchyItem.ParentHierarchy.PageName;
                }
            }
        }
    }
}
