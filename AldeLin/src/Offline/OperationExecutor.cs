/*
 * Propagates field changes on offline cards through the operations configured on pages and
 * relations, and collects every card it touches so they can be saved together. CreateCard,
 * UpdateCard and DeleteCard each reset the shared card cache and register the target card. For
 * every modified item, UpdateCardItem then runs a fixed series of stages: lookups, positive and
 * negative adjustments of related cards, clearing dependent relations, aggregates, multiplications
 * and line amount. Each stage returns the next item it changed along with the operation or field
 * where it stopped, so UpdateCardItem can recurse into that item and resume the stage from that
 * point. Related cards are loaded through CardDownloader, but the instance already held in the
 * cache is used in their place, so repeated adjustments build up on one in-memory card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Card;
using AldeLin.Card.FieldValues;
using AldeLin.Database;
using AldeLin.List.Filter;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Utils;
using AldeLin.WebService.Exceptions;

namespace AldeLin.Offline
{
    /// <summary>
    /// The quantity history in _PosNegAdjustedCards and the timestamp in _CurrentTime last as long
    /// as the instance. The adjusted-card cache, by contrast, is reset by each create, update or
    /// delete call.
    /// </summary>
    public class OperationExecutor
    {
        /// <summary>
        /// Remembers the last quantity from which a positive or negative adjustment was computed
        /// for one card field. Entries are keyed in _PosNegAdjustedCards by
        /// CreateCardItemIdentifier.
        /// </summary>
        private class PosNegAdjustation
        {
            /// <summary>
            /// The last new quantity recorded. Null is a valid recorded value and means the
            /// quantity was empty.
            /// </summary>
            public double? New;

            public Field Field { get; set; }
        }

        /// <summary>
        /// Holds the cards touched by the current create, update or delete: the target card plus
        /// every related card adjusted along the way. GetRelatedCard and GetRelatedCards return
        /// instances from here in preference to freshly loaded ones.
        /// </summary>
        private CardCache _AdjustedCards;
        /// <summary>
        /// The entry methods never clear this, so recorded quantities carry across every call made
        /// on this instance.
        /// </summary>
        private Dictionary<string, PosNegAdjustation> _PosNegAdjustedCards;

        /// <summary>
        /// Captured once, so every time-stamped constant written by this instance gets the same
        /// value.
        /// </summary>
        private DateTime _CurrentTime;

        public OperationExecutor()
        {
            _AdjustedCards = new CardCache();
            _PosNegAdjustedCards = new Dictionary<string, PosNegAdjustation>();

            _CurrentTime = DateTime.Now;
        }

        /// <summary>
        /// Returns the executor's own cache, not a copy, so its contents are replaced by the next
        /// CreateCard, UpdateCard or DeleteCard call and should be read before then.
        /// </summary>
        public CardCache CreateCard(Card.Card card, ChangeLogHierarchyItem hierachyItem)
        {
            _AdjustedCards.Clear();
            _AdjustedCards.Add(card, hierachyItem, CardModificationType.Creation);

            // Defaults from the parent card are written before the modified items are collected,
            // so propagation runs from the card as it stands after the defaults.
            SetCreationDefaults(card, hierachyItem);

            var modifiedItems = card.GetModifiedItems();

            UpdateCardItems(card, modifiedItems);

            return _AdjustedCards;
        }

        /// <summary>
        /// Takes the same path as CreateCard, minus the creation defaults, and registers the card
        /// as an update.
        /// </summary>
        public CardCache UpdateCard(Card.Card card, ChangeLogHierarchyItem hierachyItem)
        {
            _AdjustedCards.Clear();
            _AdjustedCards.Add(card, hierachyItem, CardModificationType.Update);

            var modifiedItems = card.GetModifiedItems();

            UpdateCardItems(card, modifiedItems);

            return _AdjustedCards;
        }

        /// <summary>
        /// A deletion only reverses the card's positive and negative adjustments on related offline
        /// cards. No lookup, aggregate or multiplication propagation runs.
        /// </summary>
        public CardCache DeleteCard(Card.Card card, ChangeLogHierarchyItem hierachyItem)
        {
            _AdjustedCards.Clear();
            _AdjustedCards.Add(card, hierachyItem, CardModificationType.Deletion);

            MakePosNegAdjustmentByDeletion(card);

            return _AdjustedCards;
        }

        /// <summary>
        /// Updates all selected record form one card to specified value
        /// </summary>
        /// <param name="card">Card containing the changed field</param>
        /// <param name="modifiedItems">All modified items</param>
        private void UpdateCardItems(Card.Card card, IList<CardItem> modifiedItems)
        {
            Trace.LogInfo("UpdateCardItems: called");

            // The snapshot is taken before any propagation. Propagating one item can rewrite later
            // items in the list. Restoring each item from the snapshot before processing it means
            // the value and modification type it had on entry are what gets propagated, not a
            // value an earlier operation wrote.
            var toStore = modifiedItems.Select(ci => ci.Clone()).ToList();

            for (int i = 0; i < modifiedItems.Count; i++)
            {
                CardItem modifiedItem = modifiedItems[i];

                CardItem itemToStore = toStore[i];

                // The result of SetTextReal is ignored here, so the item is propagated even when
                // the restored value equals what it already held.
                modifiedItem.SetTextReal(itemToStore.ValueModified.GetRealNullable());
                modifiedItem.ModificationType = itemToStore.ModificationType;

                UpdateCardItem(card, modifiedItem);
            }
        }

        /// <summary>
        /// Run operations required by field change and make updates recursively
        /// </summary>
        /// <param name="card">Card containing the changed field</param>
        /// <param name="modifiedItem">The card item with changed value</param>
        private void UpdateCardItem(Card.Card card, CardItem modifiedItem)
        {
            Trace.LogInfo("UpdateCardItem: called {0} = {1}", modifiedItem.Field.Name, modifiedItem.ValueModified.GetRealNullable() ?? "null");

            // Every stage below follows the same resumable pattern. A helper scans its operations,
            // stops at the first one that actually changes an item, and reports that operation
            // through its out parameter. The loop recurses into the changed item, then calls the
            // helper again with that operation so the scan resumes just after it. A helper that
            // changes nothing returns null and ends the loop.
            Operation lastOperation = null;

            // The field's own lookup operations run first, with this card passed as its own
            // related card, so their values are copied between fields of the same card.
            var operations = modifiedItem.Field.GetFieldOperations(OperationType.TransferFieldsLookup);

            CardItem nextItem;
            while ((nextItem = SetLookupValues(card, modifiedItem, card, card.Page, operations, lastOperation, out lastOperation)) != null)
                UpdateCardItem(card, nextItem);

            IList<KeyValuePair<Card.Card, CardItem>> posNegItems;
            // Applies only when the modified field is a lookup into an offline page. Each call can
            // return the cards behind both the old and the new value, and each returned card is
            // propagated in turn.
            while ((posNegItems = MakePosNegAdjustmentByRelatedPageChange(card, modifiedItem, lastOperation, out lastOperation)).Count > 0)
            {
                foreach (var kvp in posNegItems)
                    UpdateCardItem(kvp.Key, kvp.Value);
            }

            // Next, fields whose relation conditions read the modified field are cleared, and each
            // cleared field is propagated as a change of its own.
            Field lastField = null;
            while ((nextItem = ClearRelationByConditionSource(card, modifiedItem, lastField, out lastField)) != null)
                UpdateCardItem(card, nextItem);

            // The out value from one stage refers to that stage's own operation list, so it is
            // reset and the next stage scans its list from the start.
            lastOperation = null;
            // Lookups through the relation selected by the modified field's new value, copying
            // values from the related card into this card.
            while ((nextItem = SetLookupValuesRelated(card, modifiedItem, lastOperation, out lastOperation)) != null)
                UpdateCardItem(card, nextItem);

            lastOperation = null;
            // Page-level lookups that take the modified field as their destination and read other
            // fields of this card.
            while ((nextItem = SetLookupValuesLocal(card, modifiedItem, lastOperation, out lastOperation)) != null)
                UpdateCardItem(card, nextItem);

            lastOperation = null;
            // Aggregates over related cards, applied only when the relation field was itself set
            // by an operation.
            while ((nextItem = ApplyGroupOperationsByRelationChange(card, modifiedItem, lastOperation, out lastOperation)) != null)
                UpdateCardItem(card, nextItem);

            lastOperation = null;
            lastField = null;
            // Aggregates whose relation filters depend on the modified field. This stage resumes
            // at the same field as well as after the same operation.
            while ((nextItem = ApplyGroupOperationsByFilterFieldChange(card, modifiedItem, lastField, out lastField, lastOperation, out lastOperation)) != null)
                UpdateCardItem(card, nextItem);

            lastOperation = null;
            // Page-level aggregates that combine several fields of this card.
            while ((nextItem = ApplyGroupOperationsLocal(card, modifiedItem, lastOperation, out lastOperation)) != null)
                UpdateCardItem(card, nextItem);

            lastOperation = null;
            // Multiplication factors taken from the related card of the modified relation field.
            while ((nextItem = ApplyMultiplicationByRelationChange(card, modifiedItem, lastOperation, out lastOperation)) != null)
                UpdateCardItem(card, nextItem);

            // Runs once rather than in a loop, because it writes only the modified item itself.
            if ((nextItem = ApplyMultiplicationByFieldChange(card, modifiedItem)) != null)
                UpdateCardItem(card, nextItem);

            lastOperation = null;
            lastField = null;
            // Positive and negative adjustments of related offline cards, driven by the modified
            // field acting as a quantity. Each call returns at most one card.
            while ((posNegItems = MakePosNegAdjustmentByFieldChange(card, modifiedItem, lastField, out lastField,
                                                         lastOperation, out lastOperation)).Count > 0)
            {
                foreach (var kvp in posNegItems)
                    UpdateCardItem(kvp.Key, kvp.Value);
            }

            // The line amount is recomputed last, after every other stage has had a chance to
            // change unit price, quantity or discount.
            CardItem fixedLineAmountItem = FixLineAmount(card, modifiedItem);
            if (fixedLineAmountItem != null)
                UpdateCardItem(card, fixedLineAmountItem);
        }

        /// <summary>
        /// Recomputes the card's line amount as unit price times quantity, reduced by the discount
        /// percentage, and returns the line amount item when its value changes. Example: unit price
        /// 20, quantity 3 and discount 10 give 20 × 3 × (100 − 10) / 100 = 54. If the page has no
        /// unit price, quantity or line amount field, nothing happens.
        /// </summary>
        private CardItem FixLineAmount(Card.Card card, CardItem modifiedItem)
        {
            Trace.LogInfo("FixLineAmount: called");

            // Changes to the line amount itself are skipped, so a value just written here or
            // entered directly is not recalculated by the recursion.
            if (modifiedItem.Field.IsLineAmount)
                return null;

            CardItem unitPrice = null;
            CardItem quantity = null;
            CardItem discountPercent = null;
            CardItem lineAmount = null;

            // If several fields on the page carry the same flag, the last one in item order wins.
            foreach (var item in card.Items)
            {
                if (item.Field.IsUnitPrice)
                    unitPrice = item;
                else if (item.Field.IsQuantity)
                    quantity = item;
                else if (item.Field.IsDiscountPercent)
                    discountPercent = item;
                else if (item.Field.IsLineAmount)
                    lineAmount = item;
            }

            if (unitPrice == null || quantity == null || lineAmount == null)
                return null;

            // A null unit price or quantity clears the line amount.
            if (unitPrice.ValueModified.IsNull || quantity.ValueModified.IsNull)
            {
                if (StoreModifiedNumber(lineAmount, null))
                    return lineAmount;

                return null;
            }

            // When either value is not null but holds no value, the line amount becomes 0 instead.
            if (!unitPrice.ValueModified.HasValue || !quantity.ValueModified.HasValue)
            {
                if (StoreModifiedNumber(lineAmount, 0))
                    return lineAmount;

                return null;
            }

            // There is nothing to recalculate unless at least one input changed. A discount counts
            // only when a discount field exists and is modified.
            if (!unitPrice.IsModified && !quantity.IsModified)
            {
                if (discountPercent == null || !discountPercent.IsModified )
                    return null;
            }

            double? up = unitPrice.GetDouble();
            double? qt = quantity.GetDouble();

            double? la = MultipleNullableDoubles(up, qt);

            // A null discount clears the result. A discount that holds no value leaves the
            // undiscounted product unchanged.
            if (discountPercent != null)
            {
                if (discountPercent.ValueModified.IsNull)
                    la = null;
                else if (discountPercent.ValueModified.HasValue)
                {
                    double? dp = discountPercent.GetDouble();

                    // (100 − dp) / 100 turns a percentage into a multiplier; for example, 25
                    // becomes 0.75.
                    double? multi = DivideNullableDoubles(SubtractNullableDoubles(100, dp), 100);
                    la = MultipleNullableDoubles(la, multi);
                }
            }

            if (StoreModifiedNumber(lineAmount, la))
                return lineAmount;

            return null;
        }

        /// <summary>
        /// Sets "Creating" operations values on new card. Propagation of calculations are handled when values are stored.
        /// </summary>
        /// <param name="card">Card containing the changed field</param>
        private void SetCreationDefaults(Card.Card card, ChangeLogHierarchyItem hierarchyItem)
        {
            Trace.LogInfo("SetCreationDefaults: called");

            // Defaults apply only to cards created under an offline parent. The parent relation,
            // identified by page, field and relation number, supplies the TransferFieldsCreating
            // operations.
            if (hierarchyItem == null || !hierarchyItem.ParentHierarchy.UnifiedCardId.IsOffline)
                return;

            Page pageParent = SessionManager.Instance.Configuration.GetPageByName(hierarchyItem.ParentHierarchy.PageName);

            Field fieldParent = pageParent.GetFieldByName(hierarchyItem.ParentHierarchy.FieldName);
            Relation relationParent = fieldParent.Relations[hierarchyItem.ParentHierarchy.RelationNo];

            Card.Card related = null;

            // In these operations DestField names the field on the new card and SourceField the
            // field read from the parent card. Lookups use the two the other way round.
            foreach (Operation op in relationParent.GetOperationsByType(OperationType.TransferFieldsCreating))
            {
                Field destField = card.Page.GetFieldByName(op.DestField.Name);
                CardItem destItem = card.Items[destField.Index];

                string relatedValue = null;

                if (op.FilterType == FilterType.Field)
                {
                    // The parent card is loaded at most once, on the first operation that needs a
                    // field value, and only non-deleted cards are considered.
                    if (related == null)
                    {
                        related = new CardDownloader().Load(new CardLoadParam(pageParent, hierarchyItem.ParentHierarchy.UnifiedCardId.CardId)
                        {
                            FillRelatedVisibleValues = true,
                            NotDeletedOnly = true
                        }).Current.Card;
                    }

                    CardItem sourceItem = related.Items[op.SourceField.Index];
                    relatedValue = sourceItem.ValueModified.GetRealNullable();
                }
                else
                    relatedValue = GetConstOperationValue(op, op.SourceField);

                // Unit prices are divided by the card's exchange rate. For any other field, or
                // when no usable rate exists, the raw value is stored.
                double? adjustedValue = FixUnitPriceByCurrency(relatedValue, card, destItem);
                if (adjustedValue != null)
                    StoreModifiedNumber(destItem, adjustedValue.Value);
                else
                    StoreModifiedValue(destItem, relatedValue);
            }
        }

        /// <summary>
        /// Copies values from the card that the modified relation field now points to. For an
        /// online related page no card is loaded, so SetLookupValues receives null and blanks or
        /// nulls the targets.
        /// </summary>
        private CardItem SetLookupValuesRelated(Card.Card card, CardItem modifiedItem, Operation lastOperation, out Operation currentOperation)
        {
            Trace.LogInfo("SetLookupValuesRelated: called {0} = {1}", modifiedItem.Field.Name, modifiedItem.ValueModified.GetRealNullable() ?? "null");

            currentOperation = null;

            Relation relation = card.GetRelationForField(modifiedItem.Field, CardItemValueType.Modified, true);
            if (relation == null || !relation.IsLookup)
                return null;

            IList<Operation> operations = relation.Operations.Where(op => op.Type == OperationType.TransferFieldsLookup).ToList();
            if (operations.Count == 0)
                return null;

            Card.Card relCard = null;
            if (relation.RelatedPage.IsOffline)
            {
                // The related card is resolved from the field's current modified value, not its
                // original value.
                relCard = GetRelatedCard(card, relation, card.Items[modifiedItem.Field.Index].ValueModified);
            }

            return SetLookupValues(card, modifiedItem, relCard, relation.RelatedPage, operations, lastOperation, out currentOperation);
        }

        /// <summary>
        /// Page-level lookups whose destination is the modified field read it from this same card,
        /// so the card serves as both target and source.
        /// </summary>
        private CardItem SetLookupValuesLocal(Card.Card card, CardItem modifiedItem, Operation lastOperation, out Operation currentOperation)
        {
            Trace.LogInfo("SetLookupValuesLocal: called {0} = {1}", modifiedItem.Field.Name, modifiedItem.ValueModified.GetRealNullable() ?? "null");

            currentOperation = null;
            IList<Operation> operations = card.Page.GetPageOperationsForDestinationField(modifiedItem.Field, new List<OperationType> { OperationType.TransferFieldsLookup });
            if (operations.Count == 0)
                return null;

            return SetLookupValues(card, modifiedItem, card, card.Page, operations, lastOperation, out currentOperation);
        }

        /// <summary>
        /// For each lookup operation, writes a value onto this card's SourceField item, taken
        /// either from DestField of relatedCard or from the operation's constant. Operations up to
        /// and including lastOperation are skipped. The method stops at the first operation that
        /// changes an item, reports it through currentOperation and returns that item, or returns
        /// null when no operation changes anything.
        /// </summary>
        private CardItem SetLookupValues(Card.Card card, CardItem modifiedItem, Card.Card relatedCard, Page relatedPage, IList<Operation> operations, Operation lastOperation, out Operation currentOperation)
        {
            Trace.LogInfo("SetLookupValues: called {0} = {1}", modifiedItem.Field.Name, modifiedItem.ValueModified.GetRealNullable() ?? "null");

            currentOperation = null;

            bool reachLast = false;
            foreach (Operation operation in operations)
            {
                // Once lastOperation is found, the flag lets every later operation through. If
                // lastOperation is not in the list, every operation is skipped.
                if (lastOperation != null && !reachLast)
                {
                    if (operation == lastOperation)
                        reachLast = true;

                    continue;
                }

                Field sourceField = card.Page.GetFieldByName(operation.SourceField.Name);
                CardItem sourceItem = card.Items[sourceField.Index];

                LogOperation(operation);

                string newValue;
                // Without a related card, the target is cleared to an empty string when the
                // related page is offline or the lookup value is the minimum value. Otherwise it
                // is set to null.
                if (relatedCard == null)
                {
                    if (relatedPage.IsOffline || modifiedItem.ValueModified.IsMinValue)
                    {
                        Trace.LogInfo("Lookup clean");
                        newValue = "";
                    }
                    else
                        newValue = null;
                }

                else if (operation.FilterType == FilterType.Field)
                {
                    Field destField = relatedPage.GetFieldByName(operation.DestField.Name);
                    CardItem destItem = relatedCard.Items[destField.Index];

                    newValue = destItem.ValueModified.GetRealNullable();
                }
                else
                    newValue = GetConstOperationValue(operation, sourceField);

                // Only the target item decides currency conversion, so a unit price copied from
                // another card is divided by this card's exchange rate.
                double? adjustedValue = FixUnitPriceByCurrency(newValue, card, sourceItem);
                bool modified;
                if (adjustedValue != null)
                    modified = StoreModifiedNumber(sourceItem, adjustedValue.Value);
                else
                    modified = StoreModifiedValue(sourceItem, newValue);

                if (modified)
                {
                    currentOperation = operation;

                    return sourceItem;
                }
            }

            return null;
        }

        /// <summary>
        /// Looks at every field of this card that relates to an offline page, finds its PosAdjmt
        /// and NegAdjmt operations whose source is the modified field, and moves the related card's
        /// destination value by the change in quantity. Returns a one-entry list holding the first
        /// related card it changes, or an empty list when none changes. currentField and
        /// currentOperation record where to resume.
        /// </summary>
        private List<KeyValuePair<Card.Card, CardItem>> MakePosNegAdjustmentByFieldChange(Card.Card card, CardItem modifiedItem, Field lastField, out Field currentField, Operation lastOperation, out Operation currentOperation)
        {
            Trace.LogInfo("MakePosNegAdjustmentByFieldChange: called {0} = {1}", modifiedItem.Field.Name, modifiedItem.ValueModified.GetRealNullable() ?? "null");

            currentField = null;
            currentOperation = null;

            List<KeyValuePair<Card.Card, CardItem>> newCards = new List<KeyValuePair<Card.Card, CardItem>>();

            foreach (Field field in card.Page.Fields)
            {
                // The scan resumes at lastField itself, not after it, because that field may still
                // have operations after lastOperation. The operation skip below handles those.
                if (lastField != null && field != lastField)
                    continue;

                // Once the resume point is reached, lastField is cleared so every following field
                // is let through.
                lastField = null;
                currentField = field;

                Relation relation = card.GetRelationForField(field, CardItemValueType.Modified, true);
                if (relation == null)
                {
                    currentOperation = null;
                    continue;
                }

                if (!relation.RelatedPage.IsOffline)
                {
                    currentOperation = null;
                    continue;
                }

                bool reachLast = false;
                foreach (Operation operation in relation.Operations)
                {
                    if (lastOperation != null && !reachLast)
                    {
                        if (operation == lastOperation)
                            reachLast = true;

                        continue;
                    }

                    if (operation.Type != OperationType.PosAdjmt && operation.Type != OperationType.NegAdjmt)
                        continue;

                    if (modifiedItem.Field.Name != operation.SourceField.Name)
                        continue;

                    LogOperation(operation);

                    CardItem curItem = card.Items[field.Index];
                    IFieldValue curValue = curItem.ValueModified;

                    var relatedCard = GetRelatedCard(card, relation, curValue);

                    if (relatedCard != null)
                    {
                        Page relatedPage = relation.RelatedPage;

                        Field relatedField = relatedPage.GetFieldByName(operation.DestField.Name);
                        CardItem relatedItem = relatedCard.Items[relatedField.Index];

                        // ValueOriginal is read as a DecimalFieldValue, so the source field must
                        // be numeric. The original quantity is the value before this edit.
                        double? orignalQuantity = ((DecimalFieldValue) modifiedItem.ValueOriginal).RealObject;
                        double? newQuantity = modifiedItem.GetDouble();

                        // The first adjustment of a field on this card returns the whole new
                        // quantity; later ones return the original quantity plus the difference
                        // from the last recorded quantity, so repeated recursive passes do not add
                        // the same amount to the related card twice.
                        double? adjusment = HandlePosNegRepetition(card, modifiedItem, newQuantity);
                        if (adjusment != null)
                        {
                            // resAdjusment equals the original quantity minus the effective new
                            // quantity, which is the change with its sign reversed. Example:
                            // original 10 edited to 15 gives 15 and −5, so PosAdjmt adds 5 to the
                            // related value. A later edit to 12 gives 7 and 3, so PosAdjmt takes 3
                            // back, for a net +2. NegAdjmt does the reverse.
                            double? resAdjusment = SubtractNullableDoubles(orignalQuantity, adjusment);

                            double? curRelatedValue = relatedItem.GetDouble();

                            if (operation.Type == OperationType.PosAdjmt)
                                curRelatedValue = SubtractNullableDoubles(curRelatedValue, resAdjusment);
                            else
                                curRelatedValue = AddNullableDoubles(curRelatedValue, resAdjusment);

                            // StoreAdjustedCard enrolls the related card in the cache, so it is
                            // saved with the others and reused by later lookups.
                            if (StoreModifiedNumber(relatedItem, curRelatedValue))
                            {
                                StoreAdjustedCard(relatedCard, null);
                                currentOperation = operation;
                                currentField = field;

                                newCards.Add(new KeyValuePair<Card.Card, CardItem>(relatedCard, relatedItem));
                                return newCards;
                            }
                        }
                    }
                }

                // Moving to the next field starts its operation list from the beginning.
                lastOperation = null;
                currentOperation = null;
            }

            return newCards;
        }

        /// <summary>
        /// Handles a change to the relation value itself: the quantity in SourceField is taken off
        /// the card the old value pointed to and put on the card the new value points to. Example:
        /// with PosAdjmt and quantity 5, changing from card A to card B lowers A's destination by 5
        /// and raises B's by 5. NegAdjmt does the reverse. Zero and empty quantities are skipped.
        /// </summary>
        private IList<KeyValuePair<Card.Card, CardItem>> MakePosNegAdjustmentByRelatedPageChange(Card.Card card, CardItem modifiedItem, Operation lastOperation, out Operation currentOperation)
        {
            Trace.LogInfo("MakePosNegAdjustmentByRelatedPageChange: called {0} = {1}", modifiedItem.Field.Name, modifiedItem.ValueModified.GetRealNullable() ?? "null");

            currentOperation = null;

            List<KeyValuePair<Card.Card, CardItem>> newCards = new List<KeyValuePair<Card.Card, CardItem>>();

            Relation relation = card.GetRelationForField(modifiedItem.Field, CardItemValueType.Modified, true);
            if (relation == null || !relation.IsLookup)
                return newCards;

            if (!relation.RelatedPage.IsOffline)
                return newCards;

            bool reachLast = false;
            foreach (Operation operation in relation.Operations)
            {
                // The type filter comes before the resume check, so lastOperation is matched only
                // among adjustment operations.
                if (operation.Type != OperationType.PosAdjmt && operation.Type != OperationType.NegAdjmt)
                    continue;

                if (lastOperation != null && !reachLast)
                {
                    if (operation == lastOperation)
                        reachLast = true;

                    continue;
                }

                IFieldValue newValue = modifiedItem.ValueModified;
                IFieldValue oldValue = modifiedItem.ValueOriginal;

                Card.Card oldAdjustableCard = null;
                // Both cards are resolved through the same relation, the one selected by the
                // modified value. An empty old or new value skips that side.
                if (oldValue.HasValue)
                {
                    oldAdjustableCard = GetRelatedCard(card, relation, oldValue);
                }

                Card.Card newAdjustableCard = null;
                if (newValue.HasValue)
                {
                    newAdjustableCard = GetRelatedCard(card, relation, newValue);
                }

                Field destField = operation.DestField;

                CardItem sourceItem = card.Items[operation.SourceField.Index];
                double? sourceValue = sourceItem.GetDouble();

                if (!sourceValue.HasValue)
                    continue;

                if (sourceValue == 0)
                    continue;

                if (oldAdjustableCard != null)
                {
                    CardItem destItem = oldAdjustableCard.Items[destField.Index];

                    double? destValue = destItem.GetDouble();

                    if (operation.Type == OperationType.PosAdjmt)
                        destValue = SubtractNullableDoubles(destValue, sourceValue);
                    else
                        destValue = AddNullableDoubles(destValue, sourceValue);

                    if (StoreModifiedNumber(destItem, destValue))
                    {
                        StoreAdjustedCard(oldAdjustableCard, null);

                        // This check keeps a card from being listed twice.
                        if (newCards.Any(kvp => kvp.Key == oldAdjustableCard) == false)
                        {
                            newCards.Add(new KeyValuePair<Card.Card, CardItem>(oldAdjustableCard, destItem));
                            currentOperation = operation;
                        }
                    }
                }

                if (newAdjustableCard != null)
                {
                    CardItem destItem = newAdjustableCard.Items[destField.Index];

                    double? destValue = destItem.GetDouble();

                    if (operation.Type == OperationType.PosAdjmt)
                        destValue = AddNullableDoubles(destValue, sourceValue);
                    else
                        destValue = SubtractNullableDoubles(destValue, sourceValue);

                    if (StoreModifiedNumber(destItem, destValue))
                    {
                        StoreAdjustedCard(newAdjustableCard, null);

                        if (newCards.Any(kvp => kvp.Key == newAdjustableCard) == false)
                            newCards.Add(new KeyValuePair<Card.Card, CardItem>(newAdjustableCard, destItem));

                        currentOperation = operation;
                    }
                }

                // The method returns after the first operation that changed anything, so the
                // caller can propagate before the scan resumes.
                if (currentOperation != null)
                    return newCards;
            }

            return newCards;
        }

        /// <summary>
        /// For a deleted card, reverses every positive or negative adjustment it contributes to
        /// related offline cards. PosAdjmt adds the negated source value and NegAdjmt adds it as
        /// is; for example, a PosAdjmt quantity of 4 lowers the related destination by 4. Changed
        /// cards are only enrolled in the cache and are not propagated further.
        /// </summary>
        private void MakePosNegAdjustmentByDeletion(Card.Card card)
        {
            Trace.LogInfo("MakePosNegAdjustmentByDeletion: called");

            foreach (var page in card.Page.Fields)
            {
                Relation relation = card.GetRelationForField(page, CardItemValueType.Modified, true);

                if (relation == null)
                    continue;

                if (!relation.RelatedPage.IsOffline)
                    continue;

                foreach (Operation operation in relation.Operations)
                {
                    if (operation.Type != OperationType.PosAdjmt && operation.Type != OperationType.NegAdjmt)
                        continue;

                    Card.Card newAdjustableCard = GetRelatedCard(card, relation, card.Items[page.Index].ValueModified);
                    if (newAdjustableCard == null)
                        continue;

                    // The destination field is looked up by name on the configured page, not taken
                    // from the operation.
                    Page relatedPage = SessionManager.Instance.Configuration.GetPageByName(relation.RelatedPage.Name);

                    Field destField = relatedPage.GetFieldByName(operation.DestField.Name);
                    CardItem destItem = newAdjustableCard.Items[destField.Index];

                    Field sourceField = card.Page.GetFieldByName(operation.SourceField.Name);
                    CardItem sourceItem = card.Items[sourceField.Index];

                    double? sourceValue = sourceItem.GetDouble();
                    // Empty source values contribute nothing.
                    if (!sourceValue.HasValue)
                        continue;

                    double? sourceValueToAdd;
                    if (operation.Type == OperationType.PosAdjmt)
                        sourceValueToAdd = MultipleNullableDoubles(sourceValue, -1);
                    else
                        sourceValueToAdd = sourceValue;

                    double? destValue = destItem.GetDouble();
                    destValue = AddNullableDoubles(destValue, sourceValueToAdd);

                    if (StoreModifiedNumber(destItem, destValue))
                        StoreAdjustedCard(newAdjustableCard, null);
                }
            }
        }

        /// <summary>
        /// Returns the quantity to treat as new for an adjustment, so repeated passes over the same
        /// card field apply only changes not yet applied. The first call for a key records and
        /// returns quantityNew. Later calls return null when the quantity equals the recorded one;
        /// otherwise they record the new quantity and return the original plus the difference from
        /// the recorded value. Example: original 10, recorded 15, new 12 → 10 + (12 − 15) = 7.
        /// </summary>
        private double? HandlePosNegRepetition(Card.Card card, CardItem cardItem, double? quantityNew)
        {
            string identifier = CreateCardItemIdentifier(card, cardItem.Field);

            PosNegAdjustation posNegAdjustation;
            if (!_PosNegAdjustedCards.ContainsKey(identifier))
            {
                posNegAdjustation = new PosNegAdjustation() { New = quantityNew };

                posNegAdjustation.New = quantityNew;

                _PosNegAdjustedCards[identifier] = posNegAdjustation;

                return quantityNew;
            }
            else
            {
                posNegAdjustation = _PosNegAdjustedCards[identifier];

                // A null on only one side also ends in null, through the null-propagating
                // arithmetic below, but the new quantity is still recorded.
                if (!quantityNew.HasValue && !posNegAdjustation.New.HasValue)
                    return null;

                if (quantityNew == posNegAdjustation.New)
                    return null;

                double? difference = SubtractNullableDoubles(quantityNew, posNegAdjustation.New);
                posNegAdjustation.New = quantityNew;

                return AddNullableDoubles(((DecimalFieldValue) cardItem.ValueOriginal).RealObject, difference);
            }
        }

        /// <summary>
        /// Clears relation value if lookup condition value has changed otherwise changes are discarded
        /// </summary>
        /// <param name="card">Card containing the changed field</param>
        /// <param name="modifiedItem">The card item with changed value</param>
        /// <param name="lastField">last field relation was cleared</param>
        private CardItem ClearRelationByConditionSource(Card.Card card, CardItem modifiedItem, Field lastField, out Field currentField)
        {
            Trace.LogInfo("ClearRelationByConditionSource: called {0} = {1}", modifiedItem.Field.Name, modifiedItem.ValueModified.GetRealNullable() ?? "null");

            currentField = null;

            // The scan resumes after lastField, matched by name. Fields before it, and lastField
            // itself, are skipped.
            bool reachLast = false;
            foreach (Field field in card.Page.Fields)
            {
                if (lastField != null && !reachLast)
                {
                    if (field.Name == lastField.Name)
                        reachLast = true;

                    continue;
                }

                foreach (Relation r in field.Relations.Values)
                {
                    foreach (Condition condition in r.Conditions)
                    {
                        // Any relation on a field whose condition depends on the changed field
                        // clears that field. When clearing changes nothing, the search moves on.
                        if (condition.SourceField.Name == modifiedItem.Field.Name)
                        {
                            CardItem destItem = card.GetCardItemByField(field.Name);
                            if (StoreModifiedValue(destItem, String.Empty))
                            {
                                currentField = field;
                                return destItem;
                            }

                            // break leaves only this relation's conditions, so later relations of
                            // the same field can still match.
                            break;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Finds the numeric value that a field-type lookup supplies for sourceField, which the
        /// multiplication methods use as their base. It searches lookup operations of relations
        /// selected by the card's current field values first, then page-level lookups. It reads the
        /// operation's DestField from the related card, or from this card for a page-level lookup.
        /// Returns null when there is no such lookup, when the destination is not numeric, when the
        /// related page is online, or when no related card is found.
        /// </summary>
        private double? GetOriginalValue(Card.Card card, Field sourceField)
        {
            Operation operationFound = null;

            Relation relationLookup = null;
            Field pageFieldLookup = null;

            foreach (Field field in card.Page.Fields)
            {
                Relation relation = card.GetRelationForField(field, CardItemValueType.Modified, true);
                if (relation == null)
                    continue;

                foreach (Operation op in relation.GetOperationsByType(OperationType.TransferFieldsLookup))
                {
                    if (op.FilterType != FilterType.Field)
                        continue;

                    if (op.SourceField.Name != sourceField.Name)
                        continue;

                    relationLookup = relation;
                    operationFound = op;
                    pageFieldLookup = field;

                    break;
                }

                if (relationLookup != null) break;
            }

            if (relationLookup == null)
            {
                foreach (Operation op in card.Page.GetPageOperations(new List<OperationType> { OperationType.TransferFieldsLookup }))
                {
                    if (op.FilterType != FilterType.Field)
                        continue;

                    if (op.SourceField.Name != sourceField.Name)
                        continue;

                    operationFound = op;
                    break;
                }
            }

            if (operationFound == null || !operationFound.DestField.IsNumber)
                return null;

            if (relationLookup != null && !relationLookup.RelatedPage.IsOffline)
                return null;

            Card.Card relatedCard;
            if (relationLookup == null)
                relatedCard = card;
            else
            {
                Field destFieldPage = card.Page.GetFieldByName(pageFieldLookup.Name);
                relatedCard = GetRelatedCard(card, relationLookup, card.Items[destFieldPage.Index].ValueModified);
            }

            if (relatedCard == null)
                return null;

            IFieldValue destValue = relatedCard.Items[operationFound.DestField.Index].ValueModified;

            // IsNumber was checked above, and the value is read as a DecimalFieldValue.
            return ((DecimalFieldValue) destValue).RealObject;
        }
        /// <summary>
        /// When the modified field is a lookup relation with Multiplication operations, recomputes
        /// each operation's SourceField on this card as base × factor × other factors. The base
        /// comes from GetOriginalValue (0 when there is none), the factor from the related card,
        /// and the other factors from CollectMultiplicationResult with this operation excluded.
        /// Example: base 10, this factor 2 and another relation's factor 1.5 give 30.
        /// </summary>
        private CardItem ApplyMultiplicationByRelationChange(Card.Card card, CardItem modifiedItem, Operation lastOperation, out Operation currentOperation)
        {
            Trace.LogInfo("ApplyMultiplicationByRelationChange: called {0} = {1}", modifiedItem.Field.Name, modifiedItem.ValueModified.GetRealNullable() ?? "null");

            currentOperation = null;

            Relation relation = card.GetRelationForField(modifiedItem.Field, CardItemValueType.Modified, true);
            if (relation == null || !relation.IsLookup)
                return null;

            IList<Operation> operations = relation.GetOperationsByType(OperationType.Multiplication);
            if (operations.Count == 0)
                return null;

            Card.Card relatedCard = null;
            if (relation.RelatedPage.IsOffline)
            {
                relatedCard = GetRelatedCard(card, relation, card.Items[modifiedItem.Field.Index].ValueModified);
                // For an offline related page, a missing card ends the stage. For an online page,
                // no card is loaded and newValue stays null.
                if (relatedCard == null)
                    return null;
            }

            bool reachLast = false;
            foreach (Operation operation in operations)
            {
                if (lastOperation != null && !reachLast)
                {
                    if (operation == lastOperation)
                        reachLast = true;
                    continue;
                }

                LogOperation(operation);

                string newValue = null;
                if (relatedCard != null)
                    newValue = GetRelatedStringValue(operation, relatedCard);

                Field sourceField = operation.SourceField;

                CardItem sourceItem = card.Items[sourceField.Index];

                double? multiplication = GetOriginalValue(card, sourceField);
                if (multiplication == null)
                    multiplication = 0;

                double? relatedValue = DecimalFieldValue.RealValueToDouble(newValue);

                double? newSourceValue = MultipleNullableDoubles(multiplication, relatedValue);

                // A null collected result means there are no other factors, or one of them comes
                // from an online page. In either case the product stays as computed.
                double? collectedMultiplificationResult = CollectMultiplicationResult(card, sourceItem, operation);
                if (collectedMultiplificationResult != null)
                    newSourceValue = MultipleNullableDoubles(newSourceValue, collectedMultiplificationResult);

                if (StoreModifiedNumber(sourceItem, newSourceValue))
                {
                    currentOperation = operation;
                    return sourceItem;
                }
            }

            return null;
        }

        /// <summary>
        /// Recomputes a field as its base times every multiplication factor aimed at it, so a
        /// freshly written base value gets its factors reapplied. It applies only when the item's
        /// modification type is ByOperation; other types are left alone. Returns null when no
        /// factors apply.
        /// </summary>
        private CardItem ApplyMultiplicationByFieldChange(Card.Card card, CardItem modifiedItem)
        {
            Trace.LogInfo("ApplyMultiplicationByFieldChange: called {0} = {1}", modifiedItem.Field.Name, modifiedItem.ValueModified.GetRealNullable() ?? "null");

            if (modifiedItem.ModificationType != CardItemModificationType.ByOperation)
                return null;

            double? multiplication = GetOriginalValue(card, modifiedItem.Field);

            if (multiplication == null)
                multiplication = 0;

            double? collectedMultiplificationResult = CollectMultiplicationResult(card, modifiedItem, null);

            if (collectedMultiplificationResult == null)
                return null;

            double? newSourceValue = MultipleNullableDoubles(multiplication, collectedMultiplificationResult);

            if (StoreModifiedNumber(modifiedItem, newSourceValue))
                return modifiedItem;

            return null;
        }

        /// <summary>
        /// Multiplies together the factors of every Multiplication operation, on any field's
        /// relation, whose source is the item's field, leaving out currentOperation. Returns null
        /// when no factor applies, or as soon as a relation to an online page is met. An empty
        /// factor counts as 1; for example, factors "2" and "" give 2.
        /// </summary>
        private double? CollectMultiplicationResult(Card.Card card, CardItem modifiedItem, Operation currentOperation)
        {
            double? collectedMultiplificationResult = null;

            foreach (Field field in card.Page.Fields)
            {
                Relation relation = card.GetRelationForField(field, CardItemValueType.Modified, true);
                if (relation == null)
                    continue;

                foreach (Operation operation in relation.GetOperationsByType(OperationType.Multiplication))
                {
                    if (operation.SourceField.Name != modifiedItem.Field.Name)
                        continue;

                    if (currentOperation != null && operation == currentOperation)
                        continue;

                    LogOperation(operation);

                    string relatedValue = null;
                    if (relation.RelatedPage.IsOffline)
                    {
                        // If no related card is found, CardNotFoundException is swallowed and
                        // relatedValue stays null.
                        try
                        {
                            Card.Card relatedCard = GetRelatedCard(card, relation, card.Items[field.Index].ValueModified);
                            relatedValue = GetRelatedStringValue(operation, relatedCard);
                        }
                        catch (CardNotFoundException)
                        {

                        }
                    }
                    else
                        return null;

                    // The factor defaults to 1 only for an empty string. A null value is passed to
                    // RealValueToDouble instead.
                    double? relatedValueD = 1;
                    if (relatedValue != string.Empty)
                        relatedValueD = DecimalFieldValue.RealValueToDouble(relatedValue);

                    // The result starts at 1 only on the first factor, so it stays null when there
                    // are no factors.
                    if (!collectedMultiplificationResult.HasValue)
                        collectedMultiplificationResult = 1;

                    collectedMultiplificationResult = MultipleNullableDoubles(collectedMultiplificationResult, relatedValueD);
                }
            }

            return collectedMultiplificationResult;
        }

        /// <summary>
        /// Refreshes the aggregate values (average, sum, minimum, maximum, count) fed by the
        /// modified relation field, but only when that field was written by an operation. For an
        /// online related page the target is set to null. Otherwise it gets the aggregate over
        /// related cards, or an empty string when there is nothing to aggregate.
        /// </summary>
        private CardItem ApplyGroupOperationsByRelationChange(Card.Card card, CardItem modifiedItem, Operation lastOperation, out Operation currentOperation)
        {
            Trace.LogInfo("ApplyGroupOperationsByRelationChange: called {0} = {1}", modifiedItem.Field.Name, modifiedItem.ValueModified.GetRealNullable() ?? "null");

            currentOperation = null;

            if (modifiedItem.ModificationType != CardItemModificationType.ByOperation)
                return null;

            Relation relation = card.GetRelationForField(modifiedItem.Field, CardItemValueType.Modified, true);
            if (relation == null)
                return null;

            IList<Operation> operations = relation.GetOperationsByTypes(new List<OperationType>
            {
                OperationType.TransferFieldsAvg, 
                OperationType.TransferFieldsSum, 
                OperationType.TransferFieldsMin, 
                OperationType.TransferFieldsMax, 
                OperationType.TransferFieldsCount,
            });

            if (operations.Count == 0)
                return null;

            bool reachLast = false;
            foreach (Operation operation in operations)
            {
                if (lastOperation != null && !reachLast)
                {
                    if (operation == lastOperation)
                        reachLast = true;
                    continue;
                }

                bool modified = false;

                Field field = operation.SourceField;
                CardItem item = card.Items[field.Index];

                if (!relation.RelatedPage.IsOffline)
                    modified = StoreModifiedValue(item, null);
                else
                {
                    double? val = CalculateGroupValue(card, relation, operation);
                    if (val == null)
                        modified = StoreModifiedValue(item, string.Empty);
                    else
                        modified = StoreModifiedNumber(item, val);
                }

                if (modified)
                {
                    currentOperation = operation;
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Recomputes the aggregate operations on every relation of this card that has a filter
        /// sourced from the modified field, because the filter decides which related cards are
        /// aggregated. Resuming works as in MakePosNegAdjustmentByFieldChange: back at lastField,
        /// then after lastOperation.
        /// </summary>
        private CardItem ApplyGroupOperationsByFilterFieldChange(Card.Card card, CardItem modifiedItem, Field lastField, out Field currentField, Operation lastOperation, out Operation currentOperation)
        {
            Trace.LogInfo("ApplyGroupOperationsByFilterFieldChange: called {0} = {1}", modifiedItem.Field.Name, modifiedItem.ValueModified.GetRealNullable() ?? "null");

            currentOperation = null;
            currentField = null;

            foreach (Field field in card.Page.Fields)
            {
                if (lastField != null && field != lastField)
                    continue;

                lastField = null;
                currentField = field;

                Relation relation = card.GetRelationForField(field, CardItemValueType.Modified, true);
                if (relation == null)
                {
                    currentOperation = null;
                    continue;
                }

                bool found = false;
                foreach (Filter filter in relation.Filters)
                {
                    // Filters without a source field do not depend on any card field.
                    if (filter.SourceField == null)
                        continue;

                    if (filter.SourceField.Name == modifiedItem.Field.Name)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    currentOperation = null;
                    continue;
                }

                bool reachLast = false;
                foreach (Operation operation in relation.GetOperationsByTypes(new List<OperationType>  
                    { 
                        OperationType.TransferFieldsAvg, 
                        OperationType.TransferFieldsSum, 
                        OperationType.TransferFieldsMin, 
                        OperationType.TransferFieldsMax, 
                        OperationType.TransferFieldsCount
                    }))
                {
                    if (lastOperation != null && !reachLast)
                    {
                        if (operation == lastOperation)
                            reachLast = true;
                        continue;
                    }

                    // Once past the resume point, the remembered operation is dropped.
                    lastOperation = null;
                    currentOperation = null;

                    LogOperation(operation);

                    bool modified = false;

                    CardItem item = card.Items[operation.SourceField.Index];

                    if (!relation.RelatedPage.IsOffline)
                        modified = StoreModifiedValue(item, null);
                    else
                    {
                        double? val = CalculateGroupValue(card, relation, operation);
                        if (val == null)
                            modified = StoreModifiedValue(item, string.Empty);
                        else
                            modified = StoreModifiedNumber(item, val);
                    }

                    if (modified)
                    {
                        currentOperation = operation;
                        return item;
                    }
                }

                lastOperation = null;
                currentOperation = null;
            }

            return null;
        }

        /// <summary>
        /// Handles page-level aggregates whose destination is the modified field. It gathers every
        /// page operation of the same type that writes the same SourceField, reads each one's value
        /// from this card, and aggregates the values into SourceField. Empty or non-numeric values
        /// are skipped, and an operation with nothing left to aggregate is passed over. Example:
        /// Sum over fields holding 2, empty and 5 gives 7.
        /// </summary>
        private CardItem ApplyGroupOperationsLocal(Card.Card card, CardItem modifiedItem, Operation lastOperation, out Operation currentOperation)
        {
            Trace.LogInfo("ApplyGroupOperationsLocal: called {0} = {1}", modifiedItem.Field.Name, modifiedItem.ValueModified.GetRealNullable() ?? "null");

            currentOperation = null;

            IList<Operation> operations = card.Page.GetPageOperationsForDestinationField(modifiedItem.Field, new List<OperationType> 
                { 
                    OperationType.TransferFieldsAvg, 
                    OperationType.TransferFieldsSum, 
                    OperationType.TransferFieldsMin, 
                    OperationType.TransferFieldsMax, 
                    OperationType.TransferFieldsCount 
                });

            if (operations.Count == 0)
                return null;

            bool reachLast = false;
            foreach (Operation operation in operations)
            {
                if (lastOperation != null && !reachLast)
                {
                    if (operation == lastOperation)
                        reachLast = true;
                    continue;
                }

                List<double?> values = new List<double?>();

                // Every operation sharing the source field and type contributes, not only the one
                // that matched the modified field.
                IList<Operation> sameSourceFieldOperations = card.Page.GetPageOperationsForSourceField(operation.SourceField, operation.Type);

                foreach (Operation op in sameSourceFieldOperations)
                {
                    LogOperation(op);

                    string val = GetRelatedStringValue(op, card);
                    if (val == string.Empty)
                        continue;

                    double? vald = DecimalFieldValue.RealValueToDouble(val);
                    if (vald == null)
                        continue;
                    
                    values.Add(DecimalFieldValue.RealValueToDouble(val));
                }

                if (values.Count < 1)
                    continue;

                double? d = CalculateGroupValue(values, operation.Type);

                Field field = card.Page.GetFieldByName(operation.SourceField.Name);
                CardItem item = card.Items[field.Index];

                if (StoreModifiedNumber(item, d))
                {
                    currentOperation = operation;
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Aggregates the operation's value over every related card matching the relation's
        /// predefined filters. Cached adjusted cards replace their stored versions, so pending
        /// changes count. Empty and non-numeric values are dropped before aggregating.
        /// </summary>
        private double? CalculateGroupValue(Card.Card card, Relation relation, Operation operation)
        {
            IList<Card.Card> cards = GetRelatedCards(card, relation);

            List<double?> values = new List<double?>();

            foreach (Card.Card c in cards)
            {
                string val = GetRelatedStringValue(operation, c);
                if (val == string.Empty)
                    continue;

                double? vald = DecimalFieldValue.RealValueToDouble(val);
                if (vald == null)
                    continue;

                values.Add(DecimalFieldValue.RealValueToDouble(val));
            }

            return CalculateGroupValue(values, operation.Type);
        }

        /// <summary>
        /// Performs group calculation according to type of operation
        /// </summary>
        private static double? CalculateGroupValue(List<double?> values, OperationType operationType)
        {
            Trace.LogInfo("CalculateGroupValue: Operation Type = {0}", operationType.ToString());

            // val stays null until the first value arrives, so an empty list returns null for
            // every type. Count starts at 1 and adds 1 per further value; Avg sums and then
            // divides by the number of values. Example: [4, 2, 7] gives Min 2, Max 7, Sum 13, Avg
            // 13/3 and Count 3.
            double? val = null;
            foreach (double? v in values)
            {
                // A null value makes every type except Count return null. Callers in this class
                // skip values that parse to null before building the list.
                if (v == null && operationType != OperationType.TransferFieldsCount)
                    return null;

                if (val == null)
                {
                    if (operationType == OperationType.TransferFieldsCount)
                        val = 1;
                    else
                        val = v;

                    continue;
                }

                if (operationType == OperationType.TransferFieldsSum || operationType == OperationType.TransferFieldsAvg)
                    val = AddNullableDoubles(val, v);
                else if (operationType == OperationType.TransferFieldsCount)
                    val = AddNullableDoubles(val, 1);
                else if (operationType == OperationType.TransferFieldsMin)
                {
                    if (v < val)
                        val = v;
                }
                else if (operationType == OperationType.TransferFieldsMax)
                {
                    if (v > val)
                        val = v;
                }
            }

            // values.Count includes every entry, which matches the sum, because any null would
            // already have caused a return.
            if (operationType == OperationType.TransferFieldsAvg && values.Count > 0)
            {
                val = DivideNullableDoubles(val, values.Count);
            }

            return val;
        }

        /// <summary>
        /// Loads, or downloads if needed, the related-page card whose code field equals
        /// relatedValue, narrowed by the relation's predefined filters. If the cache holds an
        /// adjusted instance of that card, that instance is returned instead, so successive
        /// adjustments within one call build up on the same object. An empty value returns null
        /// without any lookup.
        /// </summary>
        private Card.Card GetRelatedCard(Card.Card card, Relation relation, IFieldValue relatedValue)
        {
            if (!relatedValue.HasValue)
                return null;

            Page relatedPage = SessionManager.Instance.Configuration.GetPageByName(relation.RelatedPage.Name);
            Field relatedField = relatedPage.GetFieldByName(relation.RelatedPgCodeField.Name);

            List<FilterCriteria> filters = new List<FilterCriteria>();
            filters.Add(new FilterCriteria(relatedField, relatedValue));
            filters.AddRange(FilterHelper.GetCardPredefinedFilters(card, relation));

            Card.Card relatedCard = new CardDownloader().LoadOrDownload(new CardDownloadParam(relatedPage)
            {
                ListPage = relatedPage,
                Filters = filters
            }).Current.Card;

            Card.Card adjustedCard = GetAdjustedCard(new UnifiedCardId(relatedCard));
            if (adjustedCard != null)
                return adjustedCard;

            return relatedCard;
        }

        /// <summary>
        /// Loads every related-page card matching the relation's predefined filters and swaps in
        /// cached adjusted instances.
        /// </summary>
        private IList<Card.Card> GetRelatedCards(Card.Card card, Relation relation)
        {
            IList<Card.Card> cards = new CardDownloader().LoadCards(relation.RelatedPage, FilterHelper.GetCardPredefinedFilters(card, relation));

            List<Card.Card> adjustedCards = new List<Card.Card>();

            foreach (Card.Card c in cards)
            {
                Card.Card adjustedCard = GetAdjustedCard(new UnifiedCardId(c));
                if (adjustedCard != null)
                    adjustedCards.Add(adjustedCard);
                else
                    adjustedCards.Add(c);
            }

            return adjustedCards;
        }

        /// <summary>
        /// Null clears the item. Other numbers are formatted with
        /// DecimalFieldValue.DoubleToRealValue before being stored.
        /// </summary>
        private static bool StoreModifiedNumber(CardItem cardItem, double? value)
        {
            if (value == null)
                return StoreModifiedValue(cardItem, null);

            return StoreModifiedValue(cardItem, DecimalFieldValue.DoubleToRealValue(value));
        }

        /// <summary>
        /// Writes the value and, only when SetTextReal reports a change, marks the item as changed
        /// by an operation; fields with UploadOperationResult get ByOperationButUploadResult
        /// instead. The return value drives every propagation loop: true means recurse, false means
        /// move on.
        /// </summary>
        private static bool StoreModifiedValue(CardItem cardItem, string value)
        {
            if (!cardItem.SetTextReal(value))
                return false;

            cardItem.ModificationType = cardItem.Field.UploadOperationResult ? CardItemModificationType.ByOperationButUploadResult : CardItemModificationType.ByOperation;

            Trace.LogInfo("Item modified: {0} = {1}", cardItem.Field.Name, cardItem.ValueModified.GetRealNullable() ?? "null");

            return true;
        }

        private static void LogOperation(Operation operation)
        {
            // DestField may be null here, in which case an empty name is logged.
            Trace.LogInfo("operation");
            Trace.LogInfo("  DestFieldName = {0}", operation.DestField == null ? string.Empty : operation.DestField.Name);
            Trace.LogInfo("  SourceFieldName = {0}", operation.SourceField.Name);
            Trace.LogInfo("  FilterType = {0}", operation.Type.ToString());
        }

        /// <summary>
        /// Divides a unit price by the exchange rate of the card's currency code. Only the first
        /// currency code field on the page is consulted. An empty code, a missing rate, or a rate
        /// of 0 or less returns null, and callers then store the unconverted value. Example: price
        /// 100 with rate 4 gives 25.
        /// </summary>
        private static double? FixUnitPriceByCurrency(string value, Card.Card card, CardItem cardItem)
        {
            if (!cardItem.Field.IsUnitPrice)
                return null;

            if (String.IsNullOrEmpty(value))
                return null;

            foreach (Field field in card.Page.Fields)
            {

                if (field.IsCurrencyCode)
                {
                    CardItem currencyCodeItem = card.Items[field.Index];
                    string currencyCode = currencyCodeItem.ValueModified.GetRealNullable();

                    if (!String.IsNullOrEmpty(currencyCode))
                    {
                        double? exRate = null;
                        exRate = SessionManager.Instance.DatabaseManager.GetExchangeRate(currencyCode);

                        if (exRate != null && exRate > 0)
                        {
                            double? origValue = DecimalFieldValue.RealValueToDouble(value);

                            double? retVal = DivideNullableDoubles(origValue, exRate.Value);

                            return retVal;
                        }
                        return null;
                    }

                    return null;

                }
            }

            return null;
        }

        /// <summary>
        /// Field-type operations read DestField from the related card, returning null when there is
        /// no card. Other operations return their constant, formatted for DestField.
        /// </summary>
        private string GetRelatedStringValue(Operation operation, Card.Card relatedCard)
        {
            if (operation.FilterType == FilterType.Field)
            {
                if (relatedCard == null)
                    return null;

                CardItem destItem = relatedCard.Items[operation.DestField.Index];
                return destItem.ValueModified.GetRealNullable();
            }

            return GetConstOperationValue(operation, operation.DestField);
        }

        /// <summary>
        /// The key has the form page:offlineId:field. Cards without an offline id use int.MinValue,
        /// so on one page such cards share a key for each field.
        /// </summary>
        private static string CreateCardItemIdentifier(Card.Card card, Field field)
        {
            return string.Format("{0}:{1}:{2}", card.Page.Name,
                                 card.OfflineCardId == null ? int.MinValue : card.OfflineCardId.Value, field.Name);
        }

        /// <summary>
        /// A card counts as adjusted when the cache holds its UnifiedCardId.
        /// </summary>
        private Card.Card GetAdjustedCard(UnifiedCardId fullCardId)
        {
            if (!_AdjustedCards.Contains(fullCardId))
                return null;

            return _AdjustedCards.Get(fullCardId).Card;
        }

        /// <summary>
        /// The first instance stored for a card id is kept. This method never adds a second entry
        /// for the same id.
        /// </summary>
        private void StoreAdjustedCard(Card.Card card, ChangeLogHierarchyItem parentHierarchy)
        {
            UnifiedCardId cardId = new UnifiedCardId(card);

            if (GetAdjustedCard(cardId) != null)
                return;

            _AdjustedCards.Add(card, parentHierarchy, CardModificationType.Update);
        }

        #region Nullable arithmetics

        /// <summary>
        /// Each helper in this region returns null when either operand is null, so one empty value
        /// empties the whole calculation it feeds.
        /// </summary>
        private static double? AddNullableDoubles(double? d1, double? d2)
        {
            if (d1 == null || d2 == null)
                return null;

            return d1.Value + d2.Value;
        }

        private static double? SubtractNullableDoubles(double? d1, double? d2)
        {
            if (d1 == null || d2 == null)
                return null;

            return d1.Value - d2.Value;
        }

        private static double? MultipleNullableDoubles(double? d1, double? d2)
        {
            if (d1 == null || d2 == null)
                return null;

            return d1.Value * d2.Value;
        }

        /// <summary>
        /// Division follows double rules: a zero divisor yields infinity or NaN rather than an
        /// exception.
        /// </summary>
        private static double? DivideNullableDoubles(double? d1, double? d2)
        {
            if (d1 == null || d2 == null)
                return null;

            return d1.Value / d2.Value;
        }

        #endregion

        /// <summary>
        /// Runs a function field on one card. It applies the field's Modification operations first,
        /// then its lookup operations until none changes anything, and returns the SourceField of
        /// each of those operations. Unlike UpdateCard, changed items are not propagated further
        /// and the adjusted-card cache is not reset.
        /// </summary>
        public IList<Field> RunFieldOperations(Card.Card card, Field functionField)
        {
            SetModifications(card, functionField.GetFieldOperations(OperationType.Modification));

            Operation lastOperation = null;
            CardItem item = card.GetCardItemByField(functionField.Name);
            IList<Operation> operations = functionField.GetFieldOperations(OperationType.TransferFieldsLookup);

            // Each call resumes after the operation that last changed an item. The loop ends when
            // a pass changes nothing.
            while (SetLookupValues(card, item, card, card.Page, operations, lastOperation, out lastOperation) != null)
            { }

            return CollectFunctionParamFields(card.Page, functionField);
        }

        /// <summary>
        /// Collects all source fields used in function definition
        /// </summary>
        /// <param name="page">Page card belongs to</param>
        /// <param name="functionField">Field used to invoke a function</param>
        public static IList<Field> CollectFunctionParamFields(Page page, Field functionField)
        {
            // A field appears once per operation, so a field written by two operations is listed
            // twice.
            IList<Field> fields = new List<Field>();

            foreach (Operation operation in functionField.GetFieldOperations(new List<OperationType> {OperationType.TransferFieldsLookup, OperationType.Modification}))
                fields.Add(page.GetFieldByName(operation.SourceField.Name));

            return fields;
        }

        /// <summary>
        /// Writes each Modification operation's SourceField on this card. Field-type operations
        /// copy another field of the same card; other operations write their constant. The item is
        /// marked ByFunction even when its value did not change.
        /// </summary>
        private void SetModifications(Card.Card card, IList<Operation> operations)
        {
            foreach (Operation operation in operations)
            {
                CardItem sourceItem = card.GetCardItemByField(operation.SourceField.Name);
                if (operation.FilterType == FilterType.Field)
                {
                    CardItem destItem = card.GetCardItemByField(operation.DestField.Name);

                    sourceItem.SetTextReal(destItem.ValueModified.GetRealNullable());
                }
                else
                {
                    sourceItem.SetTextReal(GetConstOperationValue(operation, sourceItem.Field));
                }

                sourceItem.ModificationType = CardItemModificationType.ByFunction;
            }
        }

        /// <summary>
        /// Operations that need the current time get _CurrentTime formatted for the given field.
        /// All others get their constant, with null turned into an empty string.
        /// </summary>
        private string GetConstOperationValue(Operation op, Field field)
        {
            if (op.IsCurrentTimeSetNeeded())
                return (FieldValueFactory.CreateWithDate(field, _CurrentTime).GetRealNullable());

            return op.Value ?? string.Empty;
        }
    }
}
