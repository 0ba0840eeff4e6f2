/*
 * Declares the contract for keeping cards per Page in their own tables, where each card is
 * identified by OfflineCardId and the store is tied to ITransactionDBManager<T>. Members cover
 * table naming and schema changes, a last-card-id table next to GetNextCardId, row writes from
 * DataItem or from ChangeLogModifiedValue lists, key updates, marking cards for delete with a
 * DeleteMarked counterpart, and filtered reads that return AldeLin.Model.Data. Many operations
 * come as overloads that pick a card either by OfflineCardId or by key data.
 */
using System.Collections.Generic;
using AldeLin.Card;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Offline;

namespace AldeLin.Database
{
    /// <summary>
    /// T is limited to reference types and only flows into ITransactionDBManager&lt;T&gt;; none of
    /// the members below use it directly.
    /// </summary>
    public interface ICardDBManager<T> : ITransactionDBManager<T>
        where T : class
    {
        IList<string> GetTableNames();
        /// <summary>
        /// Unlike CreateTable, which takes only the Page, the name getters take dbTypePostFix
        /// explicitly, so the caller supplies the suffix on each call.
        /// </summary>
        string GetPageTableName(Page page, string dbTypePostFix);
        string GetLastCardIdTableName(string dbTypePostFix);
        string CreateTable(Page page);
        void RemoveAutoIncrementColumn(Page page);
        void AddIndexToTable(Page page);
        void SetNullValuesToEmpty(Page page, Field field);
        string CreateLastCardIdTable();
        void FillLastCardId(Page page);
        /// <summary>
        /// The caller decides per call, through fillIfDoesNotExist, how a page without a stored
        /// last id is treated, and gets back an OfflineCardId rather than a plain number.
        /// </summary>
        OfflineCardId GetNextCardId(Page page, bool fillIfDoesNotExist);
        void InsertData(Page page, AldeLin.Model.Data data);
        void InsertDataItem(Page page, DataItem dataItem, OfflineCardId cardId);
        /// <summary>
        /// Both UpdateDataItem overloads return bool, unlike InsertDataItem; this one has no id and
        /// takes notDeletedOnly, while the next one takes the target OfflineCardId.
        /// </summary>
        bool UpdateDataItem(Page page, DataItem dataItem, bool notDeletedOnly);
        bool UpdateDataItem(Page page, DataItem dataItem, OfflineCardId cardId);
        void DeleteAll(Page page);
        void DeleteMarked(Page page);
        AldeLin.Model.Data GetCard(Page page, OfflineCardId cardId, bool notDeletedOnly);
        OfflineCardId GetCardIdByKeys(Page page, DataItem dataItem, bool notDeletedOnly);
        IDictionary<string, OfflineCardId> GetLastCardIds();
        OfflineCardId GetLastCardId(Page page);
        void ResetLastCardIds(IDictionary<string, OfflineCardId> lastCardIds);
        void SetLastCardId(Page page, OfflineCardId cardId);
        void ReplaceCardIdWithNew(Page page, OfflineCardId currentCardId, OfflineCardId newCardId);
        /// <summary>
        /// Each create or update that takes modifications has a twin ending in WithoutReturn with
        /// the same inputs that returns nothing instead of AldeLin.Model.Data, and the update twin
        /// also has an overload that adds a key.
        /// </summary>
        AldeLin.Model.Data CreateCard(Page page, OfflineCardId cardId, string key,
            IEnumerable<ChangeLogModifiedValue> modifications, ParentInfo parentInfo);
        void CreateCardWithoutReturn(Page page, OfflineCardId cardId, string key,
            IEnumerable<ChangeLogModifiedValue> modifications, ParentInfo parentInfo);
        AldeLin.Model.Data UpdateCard(Page page, OfflineCardId cardId,
            IEnumerable<ChangeLogModifiedValue> modification);
        void UpdateCardWithoutReturn(Page page, OfflineCardId cardId,
            IEnumerable<ChangeLogModifiedValue> modifications);
        void UpdateCardWithoutReturn(Page page, OfflineCardId cardId, string key,
            IEnumerable<ChangeLogModifiedValue> modifications);
        void UpdateKeysToCard(Page page, OfflineCardId cardId, string key, IList<FilterCriteria> keyCriterias,
            bool checkCardExisting);
        void UpdateKeyToCard(Page page, OfflineCardId cardId, string key);
        /// <summary>
        /// This overload finds the card by oldKeyWithoutVersion rather than by OfflineCardId and
        /// reports back through its bool return.
        /// </summary>
        bool UpdateKeyToCard(Page page, string key, string oldKeyWithoutVersion);
        string GetKey(Page page, OfflineCardId cardId);
        void DeleteCard(Page page, IList<FilterCriteria> keyFilters);
        bool IsEmpty(Page page);
        /// <summary>
        /// The marking members pair with DeleteMarked, while DeleteCard picks its targets by key
        /// FilterCriteria instead of by id.
        /// </summary>
        void MarkCardForDelete(Page page, OfflineCardId cardId);
        void MarkAllForDelete(Page page);
        void UnmarkCardForDelete(Page page, DataItem dataItem);
        void UnmarkCardForDelete(Page page, OfflineCardId cardId);

        /// <summary>
        /// The three GetData overloads differ in scope: forListItem here, ParentInfo in the next,
        /// and a minCardId start with a limit in the last, which takes no filters or ordering.
        /// orderByClause is a plain string handed in by the caller.
        /// </summary>
        AldeLin.Model.Data GetData(Page page, IList<FilterCriteria> predefinedFilters, IList<FilterCriteria> configuredFilters, bool forListItem, int limit, string orderByClause, bool onlineOnly);

        AldeLin.Model.Data GetData(Page page, IList<FilterCriteria> predefinedFilters, IList<FilterCriteria> configuredFilters, ParentInfo parentInfo, int limit, string orderByClause, bool onlineOnly);

        AldeLin.Model.Data GetData(Page page, OfflineCardId minCardId, int limit);

        /// <summary>
        /// Takes the same page, id and modification list as UpdateCard, so it can be called with
        /// the inputs of a card write.
        /// </summary>
        void CheckCardExisting(Page page, OfflineCardId cardId,
            IEnumerable<ChangeLogModifiedValue> modifications);
    }
}
