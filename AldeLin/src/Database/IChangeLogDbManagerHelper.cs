/*
 * Declares the lower-level row operations behind a change log: hierarchy rows, change-log rows and
 * modified-value rows, each written from flat column values rather than whole objects, plus
 * full-table reads and a raw SQL call. A change-log row refers to its hierarchy row through the
 * int hierarchyId, and modified values refer to their log through changeLogId.
 */
using System;
using System.Collections.Generic;
using AldeLin.Offline;
using AldeLin.Card;

namespace AldeLin.Database
{
    public interface IChangeLogDbManagerHelper
    {
        /// <summary>
        /// This overload takes an existing flag and returns the int hierarchy id; the void overload
        /// below returns nothing.
        /// </summary>
        int InsertHierarchy(ChangeLogHierarchyItem hierarchyItem, bool existing);

        void InsertHierarchy(ChangeLogHierarchyItem hierarchyItem);

        /// <summary>
        /// changeLogId is nullable, and the int result matches the int changeLogId that the
        /// modified-value methods take.
        /// </summary>
        int InsertChangeLog(int? changeLogId, OfflineCardId cardId, string pageName, CLStatus status, CLType type, string errorText, 
            CLErrorType errorType, int hierarchyId, DateTime creationTime, bool uploadNeeded,
            string key, ulong modifiedTime, string firstLine, string secondLine,
            Guid? groupId, string parentKey, OfflineCardId parentCardId, string parentPageName);

        void UpdateChangeLog(int changeLogId, CLStatus status, CLErrorType errorType, string errorText, ulong modifiedTime,
            string key, string firstLine, string secondLine);

        void InsertModifiedValue(int changeLogId,
            string fieldName, string fieldCaption,
            string oriValue, string oriVisibleValue,
            string newValue, string newVisibleValue,
            int order, bool uploadNeeded);

        void UpdateModifiedValue(int changeLogId, ChangeLogModifiedValue modifiedValue);

        ChangeLogHierarchyItem GetHierarchyItem(int hierachyItemId);

        void DeleteHierarchyItem(int hierachyItemId);

        void DeleteChangeLogItem(ChangeLogItem changeLogItem);

        IList<ChangeLogItem> GetChangeLogItems(UploadNeededType uploadNeededType, bool withModifiedValues);
        IList<ChangeLogItem> GetChangeLogItems(ulong modifiedTime, bool newerThanModifiedTime);
        List<ChangeLogItem> GetChangeLogItems();
        List<ChangeLogHierarchyItem> GetHierarchyItems();
        List<ChangeLogModifiedValue> GetModifiedValues();

        /// <summary>
        /// Runs a complete SQL statement built by the caller and returns no result.
        /// </summary>
        void ExecuteNonQuery(string sql);
    }
}
