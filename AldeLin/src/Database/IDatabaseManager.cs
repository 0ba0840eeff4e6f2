/*
 * Declares the top-level database facade, covering connection setup, named settings, page card
 * tables, change logs, exchange rates, user info, key selections, GPS positions, number series and
 * flow filters. Many of its members share names with members of the typed per-area managers. It is
 * IDisposable and exposes a backup handler, a lock pair, and RunInTransaction for grouping work.
 * Settings are stored by name with typed overloads, and the card and change-log members take the
 * same Page, OfflineCardId and ChangeLogHierarchyItem types as the lower managers.
 */
using System;
using System.Collections.Generic;
using AldeLin.Database;
using AldeLin.List;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Offline;
using AldeLin.Card;
using AldeLin.Synchronization;
using AldeLin.GPSTracking;

namespace AldeLin.Database
{
    public interface IDatabaseManager : IDisposable
    {
        IDatabaseBackupHandler DatabaseBackupHandler { get; }
        /// <summary>
        /// AcquireLock and ReleaseLock take the same configDownload flag, so a caller can pass
        /// matching values to both calls of the pair.
        /// </summary>
        void AcquireLock(bool configDownload);
        void ReleaseLock(bool configDownload);
        string DbTypePostFix { get; }
        void CopyTo(IDatabaseManager dstDatabaseManager);
        /// <summary>
        /// Initialize has a variant with openConnection, and OpenConnection and InitDbManagers are
        /// also public, so the setup steps can be called separately.
        /// </summary>
        void Initialize();
        void Initialize(bool openConnection);
        void OpenConnection();
        void InitDbManagers();
        /// <summary>
        /// The transaction is typed as object here, because this facade has no transaction type
        /// parameter, unlike the typed managers.
        /// </summary>
        void CreateGeneralTables(object transaction);
        void ChangeDbType(IDatabaseManager newDbManager);
        string LoadSetting(string name);
        void SaveSetting(string name, string value);
        /// <summary>
        /// Page last-modified times have their own setting pair that is keyed by Page rather than
        /// by name.
        /// </summary>
        DateTime LoadSettingPageLastModified(Page page);
        void SaveSettingPageLastModified(Page page, DateTime value);
        void SaveSetting(string name, DateTime value);
        void SaveSetting(string name, int value);
        void SaveSetting(string name, ulong value);
        void SaveSetting(string name, bool value);
        /// <summary>
        /// LoadSettingInt has a defaultValue overload; the other typed loaders here do not.
        /// </summary>
        int LoadSettingInt(string name);
        int LoadSettingInt(string name, int defaultValue);
        ulong LoadSettingULong(string name);
        bool LoadSettingBool(string name);
        DateTime LoadSettingDateTime(string name);

        // Page-table related operations.
        void CreateTableForCards(IEnumerable<Page> pages);
        /// <summary>
        /// useTransaction is a per-call flag on this insert, whereas RunInTransaction groups any
        /// work given as an Action.
        /// </summary>
        void InsertData(AldeLin.Model.Data data, Page page, bool useTransaction);
        /// <summary>
        /// Unlike ICardDBManager.InsertDataItem, this form adds checkCardExisting.
        /// </summary>
        void InsertDataItem(DataItem dataItem, OfflineCardId cardId, Page page, bool checkCardExisting);
        bool UpdateDataItem(DataItem dataItem, Page page, bool notDeletedOnly);
        bool UpdateDataItem(DataItem dataItem, OfflineCardId cardId, Page page);
        void DeleteMarkedCards(Page page);

        Model.Data GetCard(Page page, OfflineCardId cardId, bool notDeletedOnly);

        IDictionary<string, OfflineCardId> GetLastCardIds();
        OfflineCardId GetLastCardId(Page page);
        void ResetLastCardIds(IDictionary<string, OfflineCardId> lastCardIds);
        OfflineCardId GetNextCardId(Page page);
        OfflineCardId GetCardIdByKeys(Page page, DataItem dataItem, bool notDeletedOnly);

        /// <summary>
        /// Takes a whole ChangeLogItems set with one creationTime and returns
        /// ModificationResultData.
        /// </summary>
        ModificationResultData ModifyCard(ChangeLogItems changeLogItems, DateTime creationTime);
        /// <summary>
        /// Compared with ICardDBManager, these key updates also take oldKey and the full page list,
        /// and this first one also takes a nested string-to-bool map keyed by page.
        /// </summary>
        void UpdateKeysToCard(Page page, OfflineCardId cardId, string key, string oldKey, IList<FilterCriteria> keyCriterias,
            IList<Page> pages, Dictionary<string, Dictionary<string, bool>> shortKeysByPage);
        void UpdateKeyToCard(Page page, OfflineCardId cardId, string key, string oldKey, IList<Page> pages);
        Model.Data UpdateCard(Page page, OfflineCardId cardId, IEnumerable<ChangeLogModifiedValue> modifications);
        /// <summary>
        /// Server-side Card.Card values are applied either through a VisibleChangeLogItem or
        /// directly to an OfflineCardId.
        /// </summary>
        void UpdateCard(Card.Card serverCard, VisibleChangeLogItem changeLogItem);
        void UpdateCard(Card.Card serverCard, OfflineCardId cardId);
        void CreateCard(Card.Card serverCard, VisibleChangeLogItem changeLogItem);
        void DeleteCards(Page page, IList<DeletedCard> deletedCards);
        /// <summary>
        /// The download takes bookmarkKey, a sync-type flag, common filters and two sets of
        /// change-log items, one for creations and one for deletions.
        /// </summary>
        Model.Data DownloadData(Page page, string bookmarkKey, bool isTableLastModifiedSyncType, IList<FilterCriteriaCommon> filters, IEnumerable<ChangeLogItem> notDownloadedCreation, IEnumerable<ChangeLogItem> notDownloadedDeletion);
        void InsertOrUpdateData(Model.Data data, Page page);
        string DownloadDeletedCards(Page page, IList<FilterCriteriaCommon> filters, string bookmarkKey);
        void DeleteDeletedCards(IList<DeletedCard> cards, int startIndex, int count);

        bool AnyCardExists(Page page);
        void MarkAllCardForDelete(Page page);
        void MarkCardForDelete(Page page, OfflineCardId cardId);
        void UnmarkCardForDelete(Page page, DataItem dataItem);
        void UnmarkCardForDelete(Page page, OfflineCardId cardId);

        /// <summary>
        /// The item and its hierarchy item come with isAlreadyCreated and a second
        /// IDatabaseManager, the active live one.
        /// </summary>
        void ReplayChangeLog(ChangeLogItem changeLogItem, ChangeLogHierarchyItem hierarchyItem, bool isAlreadyCreated, IDatabaseManager activeLiveDbManager);

        /// <summary>
        /// These take IList&lt;ListItem&gt; keys where ICardDBManager.GetData takes an
        /// orderByClause string; the third overload keeps the same minCardId and limit form.
        /// </summary>
        Model.Data GetData(Page page, IList<FilterCriteria> predefinedFilters, IList<FilterCriteria> configuredFilters, bool forListItem, int limit, IList<ListItem> keys, bool onlineOnly);

        Model.Data GetData(Page page, IList<FilterCriteria> predefinedFilters, IList<FilterCriteria> configuredFilters, ParentInfo parentInfo, int limit, IList<ListItem> keys, bool onlineOnly);
        Model.Data GetData(Page page, OfflineCardId minCardId, int limit);

        // Exchange rate related operations.
        void InsertExchangeRates(Dictionary<string, double> exchangeRates);
        /// <summary>
        /// The result is a nullable double, so a missing code can be told apart from a rate of
        /// zero.
        /// </summary>
        double? GetExchangeRate(string code);

        // User info related operations.
        Dictionary<string, string> GetUserInfo();

        // Change log related operations.
        IList<ChangeLogItem> GetChangeLogItems(string pageName, OfflineCardId cardId, UploadNeededType uploadNeededType, bool withModifiedValues);
        IList<ChangeLogItem> GetChangeLogItems(UploadNeededType uploadNeededType, bool withModifiedValues);
        IList<KeyValuePair<ChangeLogItem, ChangeLogHierarchyItem>> GetChangeLogItemsWithHierarchy(ulong modifiedTime, bool newerThanModifiedTime);
        IList<KeyValuePair<ChangeLogItem, ChangeLogHierarchyItem>> GetChangeLogItemsWithHierarchy(UploadNeededType uploadNeededType);
        ChangeLogItem GetChangeLogItem(int changeLogId, bool withModifiedValues);
        ChangeLogHierarchyItem GetHierarchyItems(int hierachyItemId);
        void ModifyChangeLogState(int changeLogId, CLStatus status);
        void ModifyChangeLogState(int changeLogId, CLStatus status, CLErrorType errorType, string errorText, string cardKey);
        void ModifyChangesLogStateToDismissed();
        /// <summary>
        /// InsertChangeLogModifiedValues takes one startOrder for the whole list, while
        /// IChangeLogDBManager.InsertModifiedValue takes an order for each value.
        /// </summary>
        void UpdateChangeLogModifiedValues(int changeLogId, IList<ChangeLogModifiedValue> modifiedValues);
        void InsertChangeLogModifiedValues(int changeLogId, IList<ChangeLogModifiedValue> modifiedValues, int startOrder);
        void SetChangeLogKeyAndParentKey(int changeLogId, string key, string parentKey);
        void SetChangeLogsKey(string currentKey, string newKey, CLStatus[] statuses, bool isParentKey);
        void SetChangeLogsKey(OfflineCardId cardId, string pageName, string newKey, CLStatus[] statuses, bool isParentKey);

        /// <summary>
        /// Compared with IChangeLogDBManager.UploadBlob, this form adds blobSize and leaves out
        /// creationTime, uploadNeeded, modifications and groupId; DeleteBlob leaves out the same
        /// four.
        /// </summary>
        int UploadBlob(Page page, Field field, string caption, OfflineCardId cardId, ChangeLogHierarchyItem hierarchyItem, ulong blobSize, string key);

        int DeleteBlob(Page page, Field field, string caption, OfflineCardId cardId, ChangeLogHierarchyItem hierarchyItem, string key);

        // Change log and change log item related operations.
        void DeleteChangeLogItem(ChangeLogItem changeLogItem);
        void InsertChangeLog(ChangeLogItem changeLogItem, ChangeLogHierarchyItem hierarchyItem);
        void InsertChangeLogs(IList<KeyValuePair<ChangeLogItem, IList<ChangeLogHierarchyItem>>> changeLogInfos);
        void UpdateChangeLog(ChangeLogItem changeLogItem);

        // Last change log id and last card id.
        IDictionary<string, int> GetLastChangeLogIds();
        void SetLastChangeLogIds(IDictionary<string, int> lastChangeLogIds);        

        // Offline Changes related specific operations.
        bool ArePendingOfflineChanges();
        ChangeLogItem GetErrorOrWarningChangeLog();

        // Insert, update related specific operations.
        void InsertUserKeySelections(IList<UserKeySelection> userKeySelections);
        IList<UserKeySelection> GetUserKeySelections(bool filterWithNo);
        UserKeySelection GetUserKeySelection(Page page);
        IList<UserKeySelection> GetModifiedUserKeySelections();
        void UpdateUserKeySelection(UserKeySelection userKeySelection);
        void CreateUserKeySelection(UserKeySelection userKeySelection);

        // GPS Tracking related operations.
        IList<GPSTrackingPosition> GetGPSTrackingPositions(DateTime to);

        // No series related operations
        void InsertNoSeries(IDictionary<string, NoSeries> noSeries);
        IDictionary<string, NoSeries> GetNoSeries();
        NoSeries GetNoSeries(string pageName);
        void UpdateNoSeries(NoSeries noSeries);


        // Flow filters related operations.
        void InsertFlowFilters(IList<FlowFilterItem> flowFilters);
        void UpdateFlowFilters(IList<FlowFilterItem> flowFilters);
        void DeleteFlowFilters();
        IList<FlowFilterItem> GetFlowFilters();
        IList<FlowFilterItem> GetFlowFilters(string pageName);

        /// <summary>
        /// Takes an Action, so the grouped work has no return value and the caller must capture any
        /// result itself.
        /// </summary>
        void RunInTransaction(Action work);

        /// <summary>
        /// CloseDb exists alongside the Dispose that IDisposable requires.
        /// </summary>
        void CloseDb();

        /// <summary>
        /// Compares against a major and minor version pair.
        /// </summary>
        bool IsServerSchemaVersionMin(int major, int minor);
    }
}
