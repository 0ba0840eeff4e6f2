/*
 * Declares the change-log store, where each recorded change carries a Page or page name, an
 * OfflineCardId, a ChangeLogHierarchyItem, a creation time, an upload-needed flag, a key and an
 * optional group id, plus lists of ChangeLogModifiedValue. Members cover schema upgrades of the
 * log tables, and the recording of create, update, delete, function-call and blob actions. They
 * also cover reading items back by upload state or modified time, and changing status, error text
 * and keys. A string-keyed dictionary holds the last change-log ids.
 */
using System;
using System.Collections.Generic;
using AldeLin.Card;
using AldeLin.Offline;
using AldeLin.Model.Configuration;

namespace AldeLin.Database
{
    public interface IChangeLogDBManager<T> : ITransactionDBManager<T>
        where T : class
    {
        /// <summary>
        /// dbTypePostFix defaults to null here, while GetTableNames requires it to be given.
        /// </summary>
        string[] GetCreateSQLs(string dbTypePostFix = null);
        string[] GetTableNames(string dbTypePostFix);
        void AddCreationTimeColumnToChangeLog();
        void AddFieldCaptionColumnToChangeLogModifiedValue();
        void AddUploadNeededColumnToChangeLog();
        void AddUploadNeededColumnToChangeLogModifiedValue();
        /// <summary>
        /// Each column and index step is its own call; the ones returning bool (key, group id and
        /// the parent fields) report a result that the void ones do not.
        /// </summary>
        bool AddKeyColumnToChangeLog();
        void RemoveAutoIncrementColumns();
        void AddModifiedTimeColumnToChangeLog();
        void AddFirstAndSecondLineToChangeLog();
        bool AddGroupIdToChangeLog();
        bool AddParentKeyToChangeLog();
        bool AddParentCardIdToChangeLog();
        bool AddParentPageNameToChangeLog();
        void AddParentKeyIndexToChangeLog();
        void AddKeyIndexToChangeLog();
        void AddPageNameCardIdIndexToChangeLog();
        void AddParentPageNameCardIdIndexToChangeLog();
        void AddKeyToChangeLogHierarchy();
        /// <summary>
        /// CreateCard, UpdateCard and DeleteCard share the trailing hierarchy item, creationTime,
        /// uploadNeeded, key and nullable groupId; DeleteCard is the only one without a
        /// modifications list.
        /// </summary>
        void CreateCard(Page page, OfflineCardId cardId, IList<ChangeLogModifiedValue> modifications,
            ChangeLogHierarchyItem hierarchyItem, DateTime creationTime, bool uploadNeeded,
            string key, Guid? groupId);
        void UpdateCard(Page page, OfflineCardId cardId, IList<ChangeLogModifiedValue> modifications,
            ChangeLogHierarchyItem hierarchyItem, DateTime creationTime, bool uploadNeeded, string key,
            Guid? groupId);
        void DeleteCard(Page page, OfflineCardId cardId, ChangeLogHierarchyItem hierarchyItem, DateTime creationTime,
            bool uploadNeeded, string key, Guid? groupId);

        /// <summary>
        /// Here each modification is paired with a bool, and the CLType is passed in rather than
        /// implied by the method name.
        /// </summary>
        void CallFunction(Page page, Field field, string caption, OfflineCardId cardId, ChangeLogHierarchyItem hierarchyItem, IList<KeyValuePair<ChangeLogModifiedValue, bool>> modifications,
            DateTime creationTime, bool uploadNeeded, string key,
            Guid? groupId, CLType type);
        /// <summary>
        /// The blob operations return an int, unlike the card operations, and take their
        /// modifications after the key.
        /// </summary>
        int UploadBlob(Page page, Field field, string caption, OfflineCardId cardId, ChangeLogHierarchyItem hierarchyItem,
            DateTime creationTime, bool uploadNeeded, string key,
            IList<ChangeLogModifiedValue> modifications, Guid? groupId);
        int DeleteBlob(Page page, Field field, string caption, OfflineCardId cardId, ChangeLogHierarchyItem hierarchyItem,
            DateTime creationTime, bool uploadNeeded, string key,
            IList<ChangeLogModifiedValue> modifications, Guid? groupId);
        
        void InsertChangeLog(ChangeLogItem changeLogItem, ChangeLogHierarchyItem hierarchyItem);
        void UpdateChangeLog(ChangeLogItem changeLogItem);
        /// <summary>
        /// The batch form pairs each ChangeLogItem with a list of hierarchy items, whereas
        /// InsertChangeLog takes exactly one.
        /// </summary>
        void InsertChangeLogs(IList<KeyValuePair<ChangeLogItem, IList<ChangeLogHierarchyItem>>> changeLogInfos);
        bool AreNotUploadedPendingOfflineChanges();
        bool ArePendingOfflineChanges();
        ChangeLogItem GetErrorOrWarningChangeLog();
        ChangeLogItem GetChangeLogItem(int changeLogId, bool withModifiedValues);
        IList<ChangeLogItem> GetChangeLogItems(string pageName, OfflineCardId cardId, UploadNeededType uploadNeededType, bool withModifiedValues);
        IList<ChangeLogItem> GetChangeLogItems(UploadNeededType uploadNeededType, bool withModifiedValues);
        /// <summary>
        /// modifiedTime is an unsigned 64-bit value, and newerThanModifiedTime chooses which side
        /// of it the result covers.
        /// </summary>
        IList<KeyValuePair<ChangeLogItem, ChangeLogHierarchyItem>> GetChangeLogItemsWithHierarchy(ulong modifiedTime,
            bool newerThanModifiedTime);
        IList<KeyValuePair<ChangeLogItem, ChangeLogHierarchyItem>> GetChangeLogItemsWithHierarchy(
            UploadNeededType uploadNeededType);
        ChangeLogHierarchyItem GetHierarchyItems(int hierachyItemId);
        void ModifyChangeLogState(int changeLogId, CLStatus status);
        /// <summary>
        /// The longer overload sets an error type, error text and card key together with the
        /// status.
        /// </summary>
        void ModifyChangeLogState(int changeLogId, CLStatus status, CLErrorType errorType, string errorText,
            string cardKey);
        void ModifyChangesLogStateToDismissed();
        void SetChangeLogKey(int changeLogId, string key);
        void SetChangeLogKeyAndParentKey(int changeLogId, string key, string parentKey);
        /// <summary>
        /// Both overloads take an array of CLStatus values and an isParentKey flag; the first
        /// identifies items by currentKey, the second by card id and page name.
        /// </summary>
        void SetChangeLogsKey(string currentKey, string newKey, CLStatus[] statuses, bool isParentKey);
        void SetChangeLogsKey(OfflineCardId cardId, string pageName, string newKey, CLStatus[] statuses,
            bool isParentKey);
        void UpdateModifiedValue(int changeLogId, ChangeLogModifiedValue modifiedValue);
        /// <summary>
        /// order is the caller's position for the inserted value; UpdateModifiedValue takes no
        /// order.
        /// </summary>
        void InsertModifiedValue(int changeLogId, ChangeLogModifiedValue modifiedValue, int order);
        void DeleteChangeLogItem(ChangeLogItem changeLogItem);
        /// <summary>
        /// The getter and setter use the same string-to-int dictionary, so a value that is read can
        /// be written back unchanged.
        /// </summary>
        IDictionary<string, int> GetLastChangeLogIds();
        void SetLastChangeLogIds(IDictionary<string, int> lastChangeLogIds);
    }
}
