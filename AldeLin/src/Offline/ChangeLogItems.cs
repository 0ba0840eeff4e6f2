/*
 * Builds and converts lists of change-log entries for offline card edits. Entries come from three
 * sources: a card's modified items (optionally as a function call, whose parameter fields are
 * recorded separately), a flat list of JS change-log records replayed against a CardCache, or
 * entries that are already built. Replay resolves each record's card through the cache, loading or
 * creating it when missing, and registers it there with its modification type. GetJSChangeLogItems
 * flattens the entries back into per-field Update records plus Insert and Delete records, putting
 * a creation's field updates before its Insert, the same order the replay method reads.
 */
using System.Collections.Generic;
using System.Linq;
using AldeLin.Card;

using AldeLin.Card.FieldValues;
using AldeLin.Database;
using AldeLin.Model;
using AldeLin.Utils;

namespace AldeLin.Offline
{
    /// <summary>
    /// Holds the accumulated entries; every Add overload appends to Items and none removes.
    /// </summary>
    public class ChangeLogItems
    {
        public List<ChangeLogItemScript> Items { get; private set; }

        public ChangeLogItems()
        {
            Items = new List<ChangeLogItemScript>();
        }

        /// <summary>
        /// Records every modified item of the card under the given type, with no function field.
        /// </summary>
        public ChangeLogItems(Card.Card card, CLType type, bool initChange, ChangeLogHierarchyItem hierachyItem, Dictionary<string, string> fieldControlCaptions, bool fromFieldControl) : this()
        {
            Add(card, null, null, type, hierachyItem, initChange, fieldControlCaptions, fromFieldControl);
        }

        /// <summary>
        /// Records a function call, where the listed parameter fields are captured even if
        /// unmodified.
        /// </summary>
        public ChangeLogItems(Card.Card card, Model.Configuration.Field functionField, IList<Model.Configuration.Field> functionParamFields, bool initChange, ChangeLogHierarchyItem hierachyItem, Dictionary<string, string> fieldControlCaptions, bool fromFieldControl) : this()
        {
            Add(card, functionField, functionParamFields, CLType.FunctionCall, hierachyItem, initChange, fieldControlCaptions, fromFieldControl);
        }

        public void Add(Card.Card card, CLType type, bool initChange, bool fromFieldControl)
        {
            Add(card, null, null, type, null, initChange, null, fromFieldControl);
        }

        /// <summary>
        /// Creates one entry for the card and copies its modified items, and its function
        /// parameters, into it as before/after value pairs.
        /// </summary>
        private void Add(Card.Card card, Model.Configuration.Field functionField, IList<Model.Configuration.Field> functionParamFields,
                         CLType type, ChangeLogHierarchyItem hierachyItem, bool initChange, Dictionary<string, string> fieldControlCaptions, bool fromFieldControl)
        {
            var item = new ChangeLogItemScript
            {
                PageName = card.Page.Name,
                CardId = card.OfflineCardId,
                Type = type,
                FunctionField = functionField,
                HierarchyItem = hierachyItem,
                IsUploadNeeded = fromFieldControl && functionField != null ? functionField.UploadOperationResult : true,
                ValidationNeeded = true,
                CardKey = card.Key,
                IsInitial = initChange
            };

            string fieldControlCaption;
            // Captions are looked up only for initial changes; a missing key leaves
            // FunctionFieldCaption null.
            if (initChange && functionField != null && fieldControlCaptions != null)
            {
                fieldControlCaptions.TryGetValue(functionField.Name, out fieldControlCaption);
                item.FunctionFieldCaption = fieldControlCaption;
            }

            foreach (var cardItem in card.Items)
            {
                // A parameter field is kept even when unmodified, so the call carries its full
                // argument values.
                var isFunctionParam = type == CLType.FunctionCall && functionParamFields.Any(f => f.Name == cardItem.Field.Name);
                var modified = cardItem.IsModified;
                if (!modified && !isFunctionParam)
                {
                    continue;
                }

                var modifiedValue = new ChangeLogModifiedValueScript
                {
                    FieldName = cardItem.Field.Name,
                    IsUploadNeeded = initChange ? (cardItem.ModificationType != CardItemModificationType.ByOperation && !cardItem.ValueModified.IsNull) : false,
                    OriginalValue = cardItem.ValueOriginal.GetRealNullable(),
                    OriginalVisibleValue = cardItem.GetOriginalVisibleValue(false),
                    NewValue = cardItem.ValueModified.GetRealNullable(),
                    NewVisibleValue = cardItem.GetVisibleValue(false),
                    ValidationNeeded = true
                };

                string fieldCaption;
                if (initChange && fieldControlCaptions != null)
                {

                    fieldControlCaptions.TryGetValue(cardItem.Field.Name, out fieldCaption);
                    modifiedValue.FieldCaption = fieldCaption;
                }

                // One value object can go into both lists when a modified field is also a function
                // parameter.
                if (modified)
                {
                    item.ModifiedValues.Add(modifiedValue);
                }
                if (isFunctionParam)
                {
                    item.FunctionValues.Add(modifiedValue);
                }
            }

            Items.Add(item);
        }

        /// <summary>
        /// Replays JS change-log records in list order, turning Insert, Update and Delete records
        /// into entries and registering each touched card in cardCache. Other record types are
        /// skipped.
        /// </summary>
        public void Add(CardCache cardCache, UnifiedCardId rootId, ChangeLogHierarchyItem parentierarchyItem, IList<JSChangeLogItem> jsChangeLogItems, Dictionary<string, string> fieldControlCaptions)
        {
            for (int clIndex = 0; clIndex < jsChangeLogItems.Count; clIndex++ )
            {
                var jsChangeLogItem = jsChangeLogItems[clIndex];
                if (jsChangeLogItem.Type != JSChangeLogItemTypeEnum.Insert && jsChangeLogItem.Type != JSChangeLogItemTypeEnum.Update &&
                    jsChangeLogItem.Type != JSChangeLogItemTypeEnum.Delete)
                {
                    continue;
                }

                if (jsChangeLogItem.Type == JSChangeLogItemTypeEnum.Update)
                {
                    // An Update followed later by an Insert for the same card is skipped here,
                    // because that Insert collects it. Example: [Update A.X, Update A.Y, Insert A]
                    // yields one creation entry with two modified values.
                    if (jsChangeLogItems.Skip(clIndex + 1).Any(cl => cl.OfflineCardId == jsChangeLogItem.OfflineCardId && cl.Type == JSChangeLogItemTypeEnum.Insert))
                    {
                        continue;
                    }
                }

                var jsClId = new UnifiedCardId(jsChangeLogItem);
                
                var page = SessionManager.Instance.Configuration.GetPageByName(jsChangeLogItem.PageName);
                

                List<ChangeLogModifiedValueScript> modifiedValues = new List<ChangeLogModifiedValueScript>();

                bool uploadNeeded = false;
                string cardKey = null;

                if (jsChangeLogItem.Type == JSChangeLogItemTypeEnum.Insert)
                {

                    // Only Updates that come before this Insert in the list belong to the new
                    // card.
                    var changeItems = jsChangeLogItems.Take(clIndex).Where(cl => cl.OfflineCardId == jsChangeLogItem.OfflineCardId
                                                           && cl.Type == JSChangeLogItemTypeEnum.Update);


                    var filters = new List<FilterCriteria>();
                    foreach (var changeItem in changeItems)
                    {
                        var field = page.GetFieldByName(changeItem.FieldName);
                        filters.Add(new FilterCriteria(field, FieldValueFactory.CreateWithRealValue(field, changeItem.NewValue)));
                    }
                    var cardCacheEntry = cardCache.Get(jsClId);
                    Card.Card card;
                    if (cardCacheEntry != null)
                    {
                        card = cardCacheEntry.Card;
                    }
                    else
                    {
                        // The new card is built with the earlier field values as filter criteria,
                        // under the record's card id, and cached as a creation so later records
                        // find it.
                        card = CardCreator.CreateOfflineCard(page, filters, jsClId.CardId);
                        cardCache.Add(card, null, CardModificationType.Creation);
                    }

                    uploadNeeded = jsChangeLogItem.IsInitial || card.Page.UploadInsertionOperation;

                    // The deferred query is enumerated again here; each collected Update becomes a
                    // modified value read back from the card.
                    foreach (var changeItem in changeItems)
                    {
                        var cardItem = card.GetCardItemByField(changeItem.FieldName);
                        modifiedValues.Add(CreateNewModifiedValue(cardItem, changeItem.Validate, changeItem.ProcessedIndex, changeItem.IsInitial, fieldControlCaptions));
                    }
                }
                else if (jsChangeLogItem.Type == JSChangeLogItemTypeEnum.Delete)
                {
                    Card.Card card;
                    var cardCacheEntry = cardCache.Get(jsClId);
                    if (cardCacheEntry != null)
                    {
                        card = cardCacheEntry.Card;
                    }
                    else
                    {
                        var cardDownloader = new CardDownloader();
                        // A card not already cached is loaded from the offline store, excluding
                        // deleted cards and skipping related visible values.
                        var loadResult = cardDownloader.Load(new CardLoadParam(page, new OfflineCardId(jsChangeLogItem.OfflineCardId))
                            {
                                FillRelatedVisibleValues = false,
                                NotDeletedOnly = true,
                            });
                        card = loadResult.Current.Card;
                    }
                    // The key is read before caching and is stored on the entry so the deletion
                    // can be matched later.
                    cardKey = card.Key;
                    cardCache.Add(card, null, CardModificationType.Deletion);

                    uploadNeeded = jsChangeLogItem.IsInitial || card.Page.UploadDeletionOperation;
                }
                else if (jsChangeLogItem.Type == JSChangeLogItemTypeEnum.Update)
                {
                    Card.Card card;
                    var cardCacheEntry = cardCache.Get(jsClId);
                    if (cardCacheEntry != null)
                    {
                        card = cardCacheEntry.Card;
                    }
                    else
                    {
                        var cardDownloader = new CardDownloader();
                        var loadResult = cardDownloader.Load(new CardLoadParam(page, new OfflineCardId(jsChangeLogItem.OfflineCardId))
                            {
                                FillRelatedVisibleValues = false,
                                NotDeletedOnly = true,
                            });
                        card = loadResult.Current.Card;
                    }

                    cardKey = card.Key;
                    cardCache.Add(card, null, CardModificationType.Update);

                    var cardItem = card.GetCardItemByField(jsChangeLogItem.FieldName);

                    //NOTE: If original value is empty -> it must be changed to '0'
                    var origValue = cardItem.ValueOriginal.GetRealNullable();
                    if(origValue == string.Empty)
                    {
                        if(cardItem.Field.IsInteger || cardItem.Field.IsDecimal)
                        {
                            origValue = "0";
                        }
                    }
                    // Restores the card item's original and new values from the record, so its
                    // visible values and relations reflect the replayed edit.
                    cardItem.SetRestoredValues(origValue, jsChangeLogItem.NewValue, false);

                    modifiedValues.Add(CreateNewModifiedValue(cardItem, jsChangeLogItem.Validate, jsChangeLogItem.ProcessedIndex, jsChangeLogItem.IsInitial, fieldControlCaptions));
                    // Relations are recalculated after the restored value is applied.
                    card.UpdateRelations();

                    // Field updates always need upload, unlike inserts and deletes, which depend
                    // on the page's settings or the initial flag.
                    uploadNeeded = true;
                }

                var item = new ChangeLogItemScript
                {
                    PageName = jsChangeLogItem.PageName,
                    CardId = jsChangeLogItem.OfflineCardId == 0 ? null : new OfflineCardId(jsChangeLogItem.OfflineCardId),
                    CardKey = cardKey,
                    Type = ConvertType(jsChangeLogItem.Type),
                    ModifiedValues = modifiedValues,
                    IsUploadNeeded = uploadNeeded,
                    HierarchyItem = HierarchyItemHelper.CalculateHierarchyItem(cardCache, rootId, jsClId, jsChangeLogItem, parentierarchyItem),
                    ValidationNeeded = jsChangeLogItem.Validate,
                    ProcessedIndex = jsChangeLogItem.ProcessedIndex,
                    IsInitial = jsChangeLogItem.IsInitial
                };
                
                // Each branch above either found the card in cardCache or added it, so this lookup
                // is expected to return an entry, which then receives the computed hierarchy item.
                cardCache.Get(jsClId).HierarchyItem = item.HierarchyItem;

                Items.Add(item);
            }
        }

        public void Add(IEnumerable<ChangeLogItemScript> items)
        {
            Items.AddRange(items);
        }

        /// <summary>
        /// Flattens entries into JS records: a creation becomes its field Updates followed by an
        /// Insert, an update becomes its field Updates only, and a deletion becomes one Delete.
        /// Entries of any other type, such as function calls, produce nothing.
        /// </summary>
        public List<JSChangeLogItem> GetJSChangeLogItems()
        {
            var jsChangeLogItems = new List<JSChangeLogItem>();

            foreach (var item in Items)
            {
                var cardId = item.CardId == null ? 0 : item.CardId.Value;
                if (item.Type == CLType.Creation)
                {
                    jsChangeLogItems.AddRange(GetUpdateChangeLogItems(item, cardId));
                    jsChangeLogItems.Add(new JSChangeLogItem
                    {
                        Type = JSChangeLogItemTypeEnum.Insert,
                        OfflineCardId = cardId,
                        PageName = item.PageName,
                        Validate = item.ValidationNeeded,
                        ProcessedIndex = item.ProcessedIndex
                    });
                }
                else if (item.Type == CLType.Update)
                {
                    jsChangeLogItems.AddRange(GetUpdateChangeLogItems(item, cardId));
                }
                else if (item.Type == CLType.Deletion)
                {
                    jsChangeLogItems.Add(new JSChangeLogItem
                    {
                        Type = JSChangeLogItemTypeEnum.Delete,
                        OfflineCardId = cardId,
                        PageName = item.PageName,
                        Validate = item.ValidationNeeded,
                        ProcessedIndex = item.ProcessedIndex
                    });
                }
            }

            return jsChangeLogItems;
        }

        /// <summary>
        /// Produces one Update record per modified value, taking Validate and ProcessedIndex from
        /// the value rather than from the entry.
        /// </summary>
        private static List<JSChangeLogItem> GetUpdateChangeLogItems(ChangeLogItemScript item, int cardId)
        {
            var jsChangeLogItems = new List<JSChangeLogItem>();

            foreach (var modifiedValue in item.ModifiedValues)
            {
                jsChangeLogItems.Add(new JSChangeLogItem
                {
                    Type = JSChangeLogItemTypeEnum.Update,
                    OfflineCardId = cardId,
                    PageName = item.PageName,
                    FieldName = modifiedValue.FieldName,
                    OriginalValue = modifiedValue.OriginalValue,
                    NewValue = modifiedValue.NewValue,
                    Validate = modifiedValue.ValidationNeeded,
                    ProcessedIndex = modifiedValue.ProcessedIndex
                });
            }

            return jsChangeLogItems;
        }

        /// <summary>
        /// Types other than the three mapped ones fall back to Update; the replay loop filters them
        /// out before this is called.
        /// </summary>
        private static CLType ConvertType(JSChangeLogItemTypeEnum type)
        {
            switch (type)
            {
                case JSChangeLogItemTypeEnum.Update:
                    return CLType.Update;
                case JSChangeLogItemTypeEnum.Delete:
                    return CLType.Deletion;
                case JSChangeLogItemTypeEnum.Insert:
                    return CLType.Creation;
                default:
                    return CLType.Update;
            }
        }

        /// <summary>
        /// Builds a modified value from a card item's current state. It is uploaded only when the
        /// change is initial or the field uploads operation results, the field is not a field
        /// control, and the new value is not null.
        /// </summary>
        private static ChangeLogModifiedValueScript CreateNewModifiedValue(CardItem cardItem, bool validationNeeded, int processedIndex, bool initial,
                                                                            Dictionary<string, string> fieldControlCaptions)
        {
            var value =  new ChangeLogModifiedValueScript
            {
                FieldName = cardItem.Field.Name,
                IsUploadNeeded = (initial || cardItem.Field.UploadOperationResult) && cardItem.Field.MobileType != Model.Configuration.MobileType.FieldControl &&
				                 !cardItem.ValueModified.IsNull,
                OriginalValue = cardItem.ValueOriginal.GetRealNullable(),
                OriginalVisibleValue = cardItem.GetOriginalVisibleValue(),
                NewValue = cardItem.ValueModified.GetRealNullable(),
                NewVisibleValue = cardItem.GetVisibleValue(),
                ValidationNeeded = validationNeeded,
                ProcessedIndex = processedIndex
            };

            string fieldCaption;
            // As in the other builders, captions apply only to initial changes.
            if (initial && fieldControlCaptions != null)
            {

                fieldControlCaptions.TryGetValue(cardItem.Field.Name, out fieldCaption);
                value.FieldCaption = fieldCaption;
            }

            return value;
        }
    }
}
