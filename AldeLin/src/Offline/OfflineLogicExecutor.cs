namespace AldeLin.Offline
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using AldeLin.Card;
    using AldeLin.Card.FieldValues;
    using AldeLin.Database;
    using AldeLin.Model.Configuration;
    using AldeLin.Utils;
    using AldeLin.WebService.Parser;

#if NET_4_0
    using Task = System.Threading.Tasks.TaskEx;
#endif

#if !MONODROID && !APPSTUDIO && !MONOTOUCH
    #if !NET_4_0
        #pragma warning disable 1998
    #endif
#endif

    public class OfflineLogicExecutor
    {
        public enum ExecutionType
        {
            Creation,
            Update,
            Deletion,
            FunctionCall,
            ButtonPressed,
            OnOpen,
            OnClose
        }

        #region Fields

        private IProgressView _ProgressView;
        private DateTime _JSRunChangeTime = DateTime.Now;

        #endregion

        #region Constructors

        public OfflineLogicExecutor(IProgressView progressView)
        {
            _ProgressView = progressView;
        }

        #endregion

        #region Public Methods

        public ModificationResult Create(Card card, IList<Card> parentCards, ChangeLogHierarchyItem parentHierarchyItem, out bool cancelled)
        {
            ModificationResult res = null;
            cancelled = false;

            try
            {
                SessionManager.Instance.DatabaseManager.RunInTransaction(() =>
                {
                    res = Execute(
                        card, parentCards, parentHierarchyItem, ExecutionType.Creation, false, null, false);

                    // If not all required fields are filled, show creation interrupted
                    if (!res.Current.Card.AreAllRequiredItemsFilled(true))
                    {
                        for (int i = 0; i < res.Current.Card.Items.Count; i++)
                        {
                            CardItem origItem = card.Items[i];
                            CardItem resItem = res.Current.Card.Items[i];
                            if (origItem.Field.Name != resItem.Field.Name)
                            {
                                throw new Exception("Mismatched fields in cards."); // Should not happen
                            }

                            // Only restore visible fields, because invisible ones are ignored
                            // by NAV when not filled out on Page
                            if (origItem.Field.IsVisibleRequiredForInsert)
                            {
                                origItem.SetTextReal(resItem.ValueModified.GetReal());
                                origItem.ModificationType = resItem.ModificationType;
                            }
                        }

                        res.Current.Card = card;
                        res.Others.Clear(); // There can be no modifications
                        res.Current.Card.UpdateRelations();
                        throw new CreationCancelledException();
                    }

                    // Check all required fields are filled out on 'other' modifications
                    // because of the possible modification by JavaScript
                    CheckAreAllRequiredFieldsFilledOnOtherModifications(res);
                });

            }
            catch (CreationCancelledException)
            {
                cancelled = true;
            }
            return res;
        }

        public ModificationResult Update(Card card, IList<Card> parentCards, ChangeLogHierarchyItem parentHierarchyItem, bool delayedCreation)
        {
            ModificationResult res = null;
            SessionManager.Instance.DatabaseManager.RunInTransaction(() => 
            {
                res = Execute(
                    card, 
                    parentCards, 
                    parentHierarchyItem, 
                    delayedCreation ? ExecutionType.Creation : ExecutionType.Update, 
                    delayedCreation, 
                    null,
                    false);

                // Check all required fields are filled out on 'other' modifications
                // because of the possible modification by JavaScript
                CheckAreAllRequiredFieldsFilledOnOtherModifications(res);
            });
            return res;
        }

        public ModificationResult Delete(Card card, IList<Card> parentCards, ChangeLogHierarchyItem parentHierarchyItem)
        {
            ModificationResult res = null;
            SessionManager.Instance.DatabaseManager.RunInTransaction(() =>
            {
                res = Execute(
                    card, parentCards, parentHierarchyItem, ExecutionType.Deletion, false, null, false);

                // Check all required fields are filled out on 'other' modifications
                // because of the possible modification by JavaScript
                CheckAreAllRequiredFieldsFilledOnOtherModifications(res);
            });
            return res;
        }

        public ModificationResult CallFunction(Card card, IList<Card> parentCards, ChangeLogHierarchyItem parentHierarchyItem, Field functionField, bool fromFieldControl)
        {
            ModificationResult res = null;
            SessionManager.Instance.DatabaseManager.RunInTransaction(() =>
            {
                res = Execute(
                    card, parentCards, parentHierarchyItem, ExecutionType.FunctionCall, false, functionField, fromFieldControl);

                // Check all required fields are filled out on 'other' modifications
                // because of the possible modification by JavaScript
                CheckAreAllRequiredFieldsFilledOnOtherModifications(res);
            });
            return res;
        }

        public void CallOnOpenFunction(Card card, IList<Card> parentCards, ChangeLogHierarchyItem parentHierarchyItem)
        {
            if (card.Page.OnOpenFunctionName != null)
            {
                DateTime creationTime = DatabaseManagerCommon.CreateChangeLogCreationTime();
                Guid groupId = Guid.NewGuid();

                ChangeLogItems changeLogItems = new ChangeLogItems(
                        card, CLType.OnOpen, true, parentHierarchyItem, null, false);

                ModifyCard(changeLogItems, creationTime, ref groupId);
            }
        }

        public void CallOnCloseFunction(Card card, IList<Card> parentCards, ChangeLogHierarchyItem parentHierarchyItem)
        {
            DateTime creationTime = DatabaseManagerCommon.CreateChangeLogCreationTime();
            Guid groupId = Guid.NewGuid();

            ChangeLogItems changeLogItems = new ChangeLogItems(
                    card, CLType.OnClose, true, parentHierarchyItem, null, false);

            ModifyCard(changeLogItems, creationTime, ref groupId);
        }

        public ModificationResult HandleButtonPressed(Card card, IList<Card> parentCards, ChangeLogHierarchyItem parentHierarchyItem, Field functionField, bool fromFieldControl)
        {
            if (!functionField.JSOnPressedDefined)
            {
                Trace.LogInfo("No JS action defined");
                return null;
            }
            ModificationResult res = null;
            SessionManager.Instance.DatabaseManager.RunInTransaction(() =>
            {
                res = Execute(
                    card, parentCards, parentHierarchyItem, ExecutionType.ButtonPressed, false, functionField, fromFieldControl);

                // Check all required fields are filled out on 'other' modifications
                // because of the possible modification by JavaScript
                CheckAreAllRequiredFieldsFilledOnOtherModifications(res);
            });
            return res;
        }

        public ModificationResult HandleButtonPressedAndOnOpen(Card card, IList<Card> parentCards, ChangeLogHierarchyItem parentHierarchyItem, Field functionField, Page openPage, OfflineCardId openCardId)
        {
            if (!openPage.JSOnOpenDefined && !functionField.JSOnPressedDefined)
            {
                Trace.LogInfo("No JS action defined");
                return null;
            }
            ModificationResult res = null;
            SessionManager.Instance.DatabaseManager.RunInTransaction(() =>
            {
                res = Execute(
                    card, parentCards, parentHierarchyItem, ExecutionType.ButtonPressed, false, functionField, openPage, openCardId, false);

                // Check all required fields are filled out on 'other' modifications
                // because of the possible modification by JavaScript
                CheckAreAllRequiredFieldsFilledOnOtherModifications(res);
            });
            return res;
        }

        public ModificationResult HandleOnOpen(Card card, IList<Card> parentCards, ChangeLogHierarchyItem parentHierarchyItem)
        {
            return HandleOnOpenClose(card, parentCards, parentHierarchyItem, true);
        }

        public ModificationResult HandleOnClose(Card card, IList<Card> parentCards, ChangeLogHierarchyItem parentHierarchyItem)
        {
            return HandleOnOpenClose(card, parentCards, parentHierarchyItem, false);
        }
        #endregion

        #region Private Methods

        private ModificationResult HandleOnOpenClose(Card card, IList<Card> parentCards, ChangeLogHierarchyItem parentHierarchyItem, bool open)
        {
            if (!MNPlatform.Inst.PlatformBehavior.IsJSSupported)
            {
                return null;
            }
            // Check at least one of the OnClose/OnOpen JavaScripts are defined
            if (!card.Page.JSOnCloseDefined && !open || !card.Page.JSOnOpenDefined && open != false)
            {
                return null;
            }
            ModificationResult res = null;
            SessionManager.Instance.DatabaseManager.RunInTransaction(() =>
            {
                res = Execute(
                    card, parentCards, parentHierarchyItem, open ? ExecutionType.OnOpen : ExecutionType.OnClose, false, null, false);

                // Check all required fields are filled out on 'other' modifications
                // because of the possible modification by JavaScript
                CheckAreAllRequiredFieldsFilledOnOtherModifications(res);
            });
            return res;
        }

        private ModificationResult Execute(
            Card card,
            IList<Card> parentCards,
            ChangeLogHierarchyItem parentHierarchyItem,
            ExecutionType type,
            bool delayedCreation,
            Field functionField, 
            bool fromFieldControl)
        {
            return Execute(card, parentCards, parentHierarchyItem, type, delayedCreation, functionField, null, null, fromFieldControl);
        }

        private ModificationResult Execute(
            Card card, 
            IList<Card> parentCards, 
            ChangeLogHierarchyItem parentHierarchyItem,
            ExecutionType type,
            bool delayedCreation,
            Field functionField,
            Page openPage,
            OfflineCardId openCardId,
            bool fromFieldControl)
        {

            bool javaScriptNeeded = false;
            if (MNPlatform.Inst.PlatformBehavior.IsJSSupported)
            {
                javaScriptNeeded = card.Page.HasTemplate;
            }

            Dictionary<string, string> fieldControlCaptions = null;
            if (type == ExecutionType.ButtonPressed || type == ExecutionType.FunctionCall || type == ExecutionType.Update)
            {
                fieldControlCaptions = CollectFieldControlCaptions(card);
            }

            DateTime creationTime = DatabaseManagerCommon.CreateChangeLogCreationTime();

            Guid groupId = Guid.NewGuid();

            ModificationResult results;
            if (!javaScriptNeeded)
            {
                results = ExecuteOfflineOperations(
                    card, parentCards == null || parentCards.Count == 0 ? null : parentCards[0], parentHierarchyItem, type, delayedCreation,
                    functionField, fieldControlCaptions, fromFieldControl, creationTime, ref groupId);
            }
            else
            {
                results = ExecuteJavaScript(
                    card, parentCards, parentHierarchyItem, type, functionField, openPage, openCardId,
                    fieldControlCaptions, fromFieldControl, creationTime, ref groupId);

                if (type == ExecutionType.FunctionCall)
                {
                    // Run function params change logs without changing the field value
                    // to modify the page model to be in sync with NAV's one
                    IList<Field> funcParamFields = OperationExecutor.CollectFunctionParamFields(card.Page, functionField);
                    ChangeLogItems changeLogItems = new ChangeLogItems(
                            results != null && results.Current.Card != null ? results.Current.Card : card, functionField, funcParamFields, true, parentHierarchyItem, fieldControlCaptions, fromFieldControl);

                    ModifyCard(changeLogItems, creationTime, ref groupId);
                }
            }

            if (results == null)
            {
                return results;
            }

            if (results.Current.Card != null && !results.Current.IsDeleted)
            {
                results.Current.Card.UpdateRelations();
            }
            foreach (ModificationResultEntry entry in results.Others)
            {
                if (!entry.IsDeleted)
                {
                    entry.Card.UpdateRelations();
                }
            }

            return results;
        }

        private ModificationResult ExecuteOfflineOperations(
            Card card, 
            Card parentCard, 
            ChangeLogHierarchyItem parentHierarchyItem, 
            ExecutionType type,
            bool delayedCreation, 
            Field functionField,
            Dictionary<string, string> fieldControlCaptions,
            bool fromFieldControl,
            DateTime creationTime,
            ref Guid groupId)
        {
            if (type == ExecutionType.ButtonPressed)
            {
                throw new Exception("No offline operation execution on button pressed");
            }

            card = card.Clone();
            parentCard = parentCard == null ? null : parentCard.Clone();

            CLType changeLogType = ConvertTypeToChangeLogType(type);

            ChangeLogItems changeLogItems;

            IList<Field> funcParamFields = null;
            CardCache cardCache = null;

            if (type == ExecutionType.Creation)
            {
                if (delayedCreation)
                {
                    cardCache = new OperationExecutor().UpdateCard(card, parentHierarchyItem);
                }
                else
                {
                    cardCache = new OperationExecutor().CreateCard(card, parentHierarchyItem);
                }
            }
            else if (type == ExecutionType.Update)
            {
                cardCache = new OperationExecutor().UpdateCard(card, parentHierarchyItem);
            }
            else if (type == ExecutionType.Deletion)
            {
                cardCache = new OperationExecutor().DeleteCard(card, parentHierarchyItem);
            }
            else if (type == ExecutionType.FunctionCall)
            {
                OperationExecutor opExecutor = new OperationExecutor();
                funcParamFields = opExecutor.RunFieldOperations(card, functionField);
                cardCache = opExecutor.UpdateCard(card, parentHierarchyItem);
            }

            if (type == ExecutionType.FunctionCall)
            {
                changeLogItems = new ChangeLogItems(
                        card, functionField, funcParamFields, true, parentHierarchyItem, fieldControlCaptions, fromFieldControl);
            }
            else
            {
                changeLogItems = new ChangeLogItems(
                        card, changeLogType, true, parentHierarchyItem, fieldControlCaptions, fromFieldControl);
            }

            // Create changelog items from other modifications
            foreach (CardCacheEntry line in cardCache.GetAll())
            {
                if (line.Card != card)
                {
                    changeLogItems.Add(line.Card, CLType.Update, false, fromFieldControl);
                }
            }

            ReplaceTemporaryOfflineKeysAndCardIdsInChangeLogItems(changeLogItems, new JSChangeLogItem[0]);

            AldeLin.Database.ModificationResultData modificationResult = ModifyCard(changeLogItems, creationTime, ref groupId);

            ModificationResult result = ConvertModificationResult(modificationResult);
            if (result.Current.Card == null)
            {
                return result;
            }

			// If all required fields are not filled field operation was skipped on the original card
            // for those fields. If the same fields in the reredeived card are visible or required they should be filled
            // with the same values as the original card
            // Fields that would be marked for update (because they changed) are marked as modified by operation
            if (!result.Current.Card.AreAllRequiredItemsFilled(true))
            {
                for (int i = 0; i < result.Current.Card.Items.Count; i++)
                {
                    CardItem origItem = card.Items[i];
                    CardItem resItem = result.Current.Card.Items[i];
                    if (origItem.Field.IsRequiredForInsert)
                    {
                        resItem.ModificationType = CardItemModificationType.Manually;
                    }
                    else if (result.Current.Card.Page.TemporaryOfflineKeyFieldName == resItem.Field.Name)
                    {
                        resItem.ModificationType = CardItemModificationType.ByOperation;
                    }
                    else
                    {
                        resItem.ModificationType = origItem.ModificationType;
                    }
                }
            }

            return result;
        }

        private ModificationResult ExecuteJavaScript(
            Card card, 
            IList<Card> parentCards, 
            ChangeLogHierarchyItem parentHierarchyItem,
            ExecutionType type,
            Field fieldOfButton,
            Page openPage,
            OfflineCardId openCardId,
            Dictionary<string, string> fieldControlCaptions,
            bool fromFieldControl,
            DateTime creationTime,
            ref Guid groupId)
        {
            Trace.LogInfo("JavaScript: started\n");
            if (!SessionManager.Instance.JavaScriptExecutor.IsEngineInitialized)
            {
                SessionManager.Instance.JavaScriptExecutor.InitEngine(SessionManager.Instance.Configuration.Pages, ConnectionStateManager.Inst.CurrentConnectionMode, false);
            }

            card = card.Clone();
            List<Card> parentCards2 = new List<Card>();
            if (parentCards != null)
            {
                foreach (Card parentCard in parentCards)
                {
                    parentCards2.Add(parentCard.Clone());
                }
            }
            parentCards = parentCards2;

            int executionRound = -1;

            // Run JavaScript & post processing if JS changed something
            {
                ChangeLogItems changeLogItems;
                List<JSChangeLogItem> jsChangeLogItems;

                CardModificationType[] modificationTypes = new CardModificationType[0];

                if (type == ExecutionType.ButtonPressed || type == ExecutionType.FunctionCall)
                {
                    changeLogItems = new ChangeLogItems();
                    jsChangeLogItems = new List<JSChangeLogItem>
                                       {
                                           new JSChangeLogItem
                                           {
                                               Type = JSChangeLogItemTypeEnum.ButtonPressed,
                                               OfflineCardId = card.OfflineCardId == null ? 0 : card.OfflineCardId.Value,
                                               PageName = card.Page.Name,
                                               FieldName = fieldOfButton.Name,
                                               Validate = true
                                           }
                                       };
                }
                else if (type == ExecutionType.OnOpen || type == ExecutionType.OnClose)
                {
                    changeLogItems = new ChangeLogItems();
                    jsChangeLogItems = new List<JSChangeLogItem>
                                       {
                                           new JSChangeLogItem
                                           {
                                               Type = type == ExecutionType.OnOpen ? JSChangeLogItemTypeEnum.OnOpen : JSChangeLogItemTypeEnum.OnClose,
                                               OfflineCardId = card.OfflineCardId == null ? 0 : card.OfflineCardId.Value,
                                               PageName = card.Page.Name,
                                               Validate = true
                                           }
                                       };
                }
                else
                {
                    modificationTypes = new[] { ConvertTypeToModificationType(type) };

                    CLType changeLogType = ConvertTypeToChangeLogType(type);

                    changeLogItems = new ChangeLogItems(card, changeLogType, true, parentHierarchyItem, fieldControlCaptions, fromFieldControl);

                    jsChangeLogItems = changeLogItems.GetJSChangeLogItems();
                }

                if (type == ExecutionType.Update || type == ExecutionType.Creation)
                {
                    FilterExecutableChangeLogItems(jsChangeLogItems, card.Page);
                }

                // Add the original root card to catch modifications on it by JavaScript
                CardCache cardCache = new CardCache();
                cardCache.Add(card, parentHierarchyItem, modificationTypes, true);

                // Add parent cards to cache to catch modifications on them by JavaScript
                foreach (Card parentCard in parentCards)
                {
                    cardCache.Add(parentCard, null);
                }

                ModificationResultData data;
                bool jsWasRun = false;
                if (type == ExecutionType.Creation && (jsChangeLogItems.Count() == 0) ||
                    type == ExecutionType.Deletion && !card.Page.JSOnDeleteDefined ||
                    type == ExecutionType.OnOpen && !card.Page.JSOnOpenDefined ||
                    type == ExecutionType.OnClose && !card.Page.JSOnCloseDefined ||
                    (type == ExecutionType.ButtonPressed || type == ExecutionType.FunctionCall) && !fieldOfButton.JSOnPressedDefined && (openCardId == null || !openPage.JSOnOpenDefined) ||
                    type == ExecutionType.Update && jsChangeLogItems.Count() == 0)
                {
                    jsChangeLogItems = new List<JSChangeLogItem>();
                }
                else if (!MNPlatform.Inst.PlatformBehavior.IsJSSupported)
                {
                    jsChangeLogItems = new List<JSChangeLogItem>();
                }
                else
                {
                    foreach (JSChangeLogItem item in jsChangeLogItems)
                    {
                        // With setting initial value is like initial validate
                        // This is useful when found altered value and need to validate after all OnValidates
                        if (item.Type == JSChangeLogItemTypeEnum.Insert)
                        {
                            var fieldCardItem = card.GetCardItemByField(item.FieldName);
                            item.IsInitial = fieldCardItem.ModificationType != CardItemModificationType.ByOperation;
                        }
                        else
                        {
                            item.IsInitial = true;
                        }
                    }
                    jsChangeLogItems = CallJavaScriptExecutor(
                        card, parentCards, parentHierarchyItem, new UnifiedCardId(card), parentHierarchyItem, jsChangeLogItems, ref executionRound, cardCache);
                    jsWasRun = true;
                }
                if (openCardId != null && openPage.JSOnOpenDefined)
                {
                    jsChangeLogItems.Add(new JSChangeLogItem
                        {
                            Type = JSChangeLogItemTypeEnum.OnOpen,
                            OfflineCardId = ((OfflineCardId)openCardId).Value,
                            PageName = openPage.Name,
                            Validate = true
                        });
                }

                if (jsWasRun && jsChangeLogItems.Count > 0)
                {
                    // Calls post processing of JS changelog items (OnInsert/OnModify/OnDelete)
                    bool initial = true;

                    // Calls post processing of JS changelog items if not empty (OnInsert/OnModify/OnDelete)
                    ProcessJSChangeLogItems(cardCache, new UnifiedCardId(card), parentHierarchyItem, jsChangeLogItems, initial, ref executionRound, fieldControlCaptions, creationTime, ref groupId, new JSChangeLogItem[0]);
                }
                else
                {
                    // No OnInsert/OnModify processing or JS didn't change anything
                    ReplaceTemporaryOfflineKeysAndCardIdsInChangeLogItems(changeLogItems, new JSChangeLogItem[0]);
                    ModificationResultData modificationResult = ModifyCard(changeLogItems, creationTime, ref groupId);
                    if (modificationResult.Current.Data != null)
                    {
                        Card newCard = modificationResult.Current.Data.CreateCard(card.Page, card.ListPage, null, false, false);
                        // Update cache with actual values (e.g counter updated and new temporary offline key generated)
                        // But the cardid is the same
                        CardCacheEntry entry = cardCache.Remove(new UnifiedCardId(card));
                        card = newCard;
                        cardCache.Add(card, entry.HierarchyItem, entry.ModificationTypes, entry.IsRoot);
                    }
                    else
                    {
                        cardCache.Add(card, parentHierarchyItem, true);
                    }

                    // Update the cardItems to show the modification by JavaScript
                    UnifiedCardId cacheId = new UnifiedCardId(card);
                    ProcessJSChangeLogItems(cardCache, cacheId, parentHierarchyItem, jsChangeLogItems, true, ref executionRound, fieldControlCaptions, creationTime, ref groupId, new JSChangeLogItem[0]);
                }

                Trace.LogInfo("JavaScript: ready\n");
                return CreateModificationResultFormCache(cardCache);
            }
        }

        private List<JSChangeLogItem> CallJavaScriptExecutor(
            Card card,
            IList<Card> parentCards,
            ChangeLogHierarchyItem parentHierarchyItem,
            UnifiedCardId rootId,
            ChangeLogHierarchyItem rootParentHierarchyItem,
            List<JSChangeLogItem> jsChangeLogItems, 
            ref int executionRound, 
            CardCache cardCache)
        {
            List<JSChangeLogItem> allJSChangeLogItems;
            List<JSChangeLogItem> prevAllJSChangeLogItems = null;
            List<JSChangeLogItem> initialJsChangeLogItems = new List<JSChangeLogItem>(jsChangeLogItems);

            List<JSChangeLogItem> explicitelyCreatedChangeLogItems = new List<JSChangeLogItem>();
            List<KeyValuePair<string, string>> changeLogIdsWithPrevId = new List<KeyValuePair<string, string>>();

            int? execFailedIndex = null;
            while(true)
            {
                executionRound++;
                SetIdOfChangeLogItems(jsChangeLogItems.Union(explicitelyCreatedChangeLogItems));
                JSExecutionResult res = SessionManager.Instance.JavaScriptExecutor.Execute(card, parentCards, parentHierarchyItem, jsChangeLogItems, executionRound, cardCache, execFailedIndex, _ProgressView);
                allJSChangeLogItems = res.ChangeLogItems.ToList();

                // Button pressed, OnOpen and OnClose items are kept in front of the generated ones
                JSChangeLogItem firstJsChangeLogItem = jsChangeLogItems[0];
                if (firstJsChangeLogItem.Type == JSChangeLogItemTypeEnum.ButtonPressed ||
                    firstJsChangeLogItem.Type == JSChangeLogItemTypeEnum.OnClose ||
                    firstJsChangeLogItem.Type == JSChangeLogItemTypeEnum.OnOpen)
                {
                    firstJsChangeLogItem.ProcessedIndex = -1;
                    allJSChangeLogItems.Insert(0, firstJsChangeLogItem);
                }

                // Take over the initial and validate flags of the executed changelog items
                int lastProcessedIndex = -2;
                for (int j = 0; j < allJSChangeLogItems.Count; j++)
                {
                    JSChangeLogItem jsItem = allJSChangeLogItems[j];
                    if (jsItem.ProcessedIndex != lastProcessedIndex)
                    {
                        lastProcessedIndex = jsItem.ProcessedIndex;
                        jsItem.IsInitial = jsChangeLogItems[lastProcessedIndex + 1].IsInitial;
                        jsItem.Validate = jsChangeLogItems[lastProcessedIndex + 1].Validate;
                    }
                }

                // Check if all logchangeentries are processed
                if (res.ProcessedIndex == res.MaxProcessedIndex)
                {
                    _JSRunChangeTime = DateTime.Now;
                    // At this moment all is processed
                    if (CompareChangeLogItems(allJSChangeLogItems, initialJsChangeLogItems))
                    {
                        // The result is the same
                        return new List<JSChangeLogItem>();
                    }

                    // New JSLogs are generated
                    allJSChangeLogItems.AddRange(explicitelyCreatedChangeLogItems);
                    RestoreChangeLogItemsPlace(allJSChangeLogItems, changeLogIdsWithPrevId);
                    return allJSChangeLogItems;
                }

                if (prevAllJSChangeLogItems != null && CompareChangeLogItems(allJSChangeLogItems, prevAllJSChangeLogItems))
                {
                    throw new Exception("Endless loop in JS rerun");
                }
                prevAllJSChangeLogItems = allJSChangeLogItems;

                // Collect generated JSLogs
                SetIdOfChangeLogItems(allJSChangeLogItems.Union(explicitelyCreatedChangeLogItems));
                for (int i = allJSChangeLogItems.Count - 1; i >= 0; i--)
                {
                    if (new UnifiedCardId(allJSChangeLogItems[i]) != card.UnifiedCardId)
                    {
                        // This logitem belongs to an other card than the card root of run jsactions
                        SaveChangeLogItemPlace(allJSChangeLogItems[i], i, allJSChangeLogItems, changeLogIdsWithPrevId);
                        explicitelyCreatedChangeLogItems.Add(allJSChangeLogItems[i]);
                        allJSChangeLogItems.RemoveAt(i);
                    }
                }

                ChangeLogItems changeLogItems = new ChangeLogItems();
                changeLogItems.Add(cardCache, rootId, rootParentHierarchyItem, allJSChangeLogItems, null);

                // Set the js execution place to the error
                var lastProcessedJsChangeLogItem = jsChangeLogItems.FirstOrDefault(i => i.ProcessedIndex == res.ProcessedIndex + 1);
                jsChangeLogItems.RemoveRange(0, lastProcessedJsChangeLogItem == null ? jsChangeLogItems.Count : jsChangeLogItems.IndexOf(lastProcessedJsChangeLogItem));
                var orderedChangeLogItems = allJSChangeLogItems;
                var failedChangeLog = orderedChangeLogItems.First(i => i.ProcessedIndex == res.ProcessedIndex);
                var failedChangeLogIndex = orderedChangeLogItems.IndexOf(failedChangeLog);
                SaveChangeLogItemPlace(failedChangeLog, failedChangeLogIndex, orderedChangeLogItems, changeLogIdsWithPrevId);

                var nextItemIndex = failedChangeLogIndex + 1;
                JSChangeLogItem nextItemToFail = null;
                if (nextItemIndex < orderedChangeLogItems.Count)
                {
                    nextItemToFail = orderedChangeLogItems[nextItemIndex];
                }

                jsChangeLogItems.InsertRange(0, orderedChangeLogItems.Where(i => i != failedChangeLog).Union(new[] { failedChangeLog }));
                if (nextItemToFail == null)
                {
                    execFailedIndex = jsChangeLogItems.IndexOf(failedChangeLog) - 1;
                }
                else
                {
                    execFailedIndex = jsChangeLogItems.IndexOf(nextItemToFail) - 1;
                }
            }
        }

        private static void SaveChangeLogItemPlace(
            JSChangeLogItem changeLog, int index, List<JSChangeLogItem> jsChangeLogItems, List<KeyValuePair<string, string>> changeLogIdsWithPrevId)
        {
            if (!SessionManager.Instance.JavaScriptExecutor.ChangeLogIdCapable)
            {
                return;
            }
            if (!changeLogIdsWithPrevId.Any(i => i.Key == changeLog.Id))
            {
                if (index == 0)
                {
                    changeLogIdsWithPrevId.Add(new KeyValuePair<string, string>(changeLog.Id, null));
                    return;
                }
                changeLogIdsWithPrevId.Add(new KeyValuePair<string, string>(changeLog.Id, jsChangeLogItems[index - 1].Id));
            }
        }

        private static void RestoreChangeLogItemsPlace(List<JSChangeLogItem> newJSChangeLogItems, List<KeyValuePair<string, string>> changeLogIdsWithPrevId)
        {
            if (!SessionManager.Instance.JavaScriptExecutor.ChangeLogIdCapable)
            {
                return;
            }
            if (newJSChangeLogItems.All(i => string.IsNullOrEmpty(i.Id)))
            {
                return;
            }

            for (int i = changeLogIdsWithPrevId.Count -1; i >=0; i--)
            {
                string idToMove = changeLogIdsWithPrevId[i].Key;
                string idPrev = changeLogIdsWithPrevId[i].Value;

                var itemToMove = newJSChangeLogItems.First(it => it.Id == idToMove);
                newJSChangeLogItems.Remove(itemToMove);
                if (idPrev == null)
                {
                    newJSChangeLogItems.Insert(0, itemToMove);
                }
                else
                {
                    newJSChangeLogItems.Insert(newJSChangeLogItems.IndexOf(newJSChangeLogItems.First(it => it.Id == idPrev)) + 1, itemToMove);
                }
            }
        }

        private static void SetIdOfChangeLogItems(IEnumerable<JSChangeLogItem> jsChangeLogItems)
        {
            if (!SessionManager.Instance.JavaScriptExecutor.ChangeLogIdCapable)
            {
                return;
            }
            var changeLogItemsHavingId = jsChangeLogItems.Where(i => !string.IsNullOrEmpty(i.Id));
            int counter;
            if (changeLogItemsHavingId.Count() > 0)
            { 
                counter = changeLogItemsHavingId.Max(i => int.Parse(i.Id)) + 1;
            }
            else
            {
                counter = 1;
            }
            foreach(var item in jsChangeLogItems.Where(i => string.IsNullOrEmpty(i.Id)))
            {
                item.Id = counter.ToString();
                counter++;
            }
        }

        private static bool CompareChangeLogItems(
            IList<JSChangeLogItem> changeLogItems1, IList<JSChangeLogItem> changeLogItems2)
        {
            if (changeLogItems2.Count != changeLogItems1.Count)
            {
                return false;
            }
            for (int i = 0; i < changeLogItems2.Count; i++)
            {
                JSChangeLogItem jsItem1 = changeLogItems1[i];
                JSChangeLogItem jsItem2 = changeLogItems2[i];
                if (jsItem1.PageName != jsItem2.PageName ||
                    jsItem1.OfflineCardId != jsItem2.OfflineCardId ||
                    jsItem1.FieldName != jsItem2.FieldName ||
                    jsItem1.Type != jsItem2.Type)
                {
                    return false;
                }
                if (jsItem1.NewValue != jsItem2.NewValue)
                {
                    Field field = SessionManager.Instance.Configuration.GetPageByName(jsItem1.PageName).GetFieldByName(jsItem1.FieldName);
                    IFieldValue v1 = FieldValueFactory.CreateWithRealValue(field, jsItem1.NewValue);
                    IFieldValue v2 = FieldValueFactory.CreateWithRealValue(field, jsItem2.NewValue);
                    if (!v1.Equals(v2))
                    {
                        return false;
                    }
                }
            }

            return true;
        }


        private void ProcessJSChangeLogItems(
            CardCache cardCache,
            UnifiedCardId rootId,
            ChangeLogHierarchyItem rootParentHierarchyItem,
            List<JSChangeLogItem> jsChangeLogItems,
            bool initial,
            ref int executionRound,
            Dictionary<string, string> fieldControlCaptions,
            DateTime creationTime,
            ref Guid groupId,
            IEnumerable<JSChangeLogItem> otherJSChangeLogItems)
        {
            if (jsChangeLogItems.Count == 0)
            {
                return;
            }

            DateTime prevJSRunChangeTime = _JSRunChangeTime;

            Trace.LogInfo("JavaScript: changelog processing started\n");

            List<JSChangeLogItem> jsChangeLogItemsOfCard = new List<JSChangeLogItem>();

            int firedIndex = -1;
            // Change logs are processed one by one
            do
            {
                firedIndex++;
                JSChangeLogItem jsChangeLogItem = jsChangeLogItems[firedIndex];

                bool firstEntryOfFired = false;

                if (jsChangeLogItemsOfCard.Count == 0)
                {
                    jsChangeLogItemsOfCard.Add(jsChangeLogItem);
                    firstEntryOfFired = true;
                    if (firedIndex < jsChangeLogItems.Count - 1)
                    {
                        continue;
                    }
                }

                JSChangeLogItem jsChangeLogItemLast = jsChangeLogItemsOfCard.Last();
                if (!firstEntryOfFired && jsChangeLogItemLast.PageName == jsChangeLogItem.PageName && 
                    jsChangeLogItemLast.OfflineCardId == jsChangeLogItem.OfflineCardId)
                {
                    jsChangeLogItemsOfCard.Add(jsChangeLogItem);
                    if (firedIndex < jsChangeLogItems.Count - 1)
                    {
                        continue;
                    }
                }

                if (jsChangeLogItemsOfCard.Last().Type == JSChangeLogItemTypeEnum.Insert)
                {
                    IEnumerable<JSChangeLogItem> yetUnfiredJsItems = jsChangeLogItems.Skip(firedIndex + 1);
                    // As insert change can only processed once, 
                    // if more than one insert log item are on the fired log item should continue
                    if (yetUnfiredJsItems.Any(
                        cl => 
                            cl.PageName == jsChangeLogItemLast.PageName && 
                            cl.OfflineCardId == jsChangeLogItemLast.OfflineCardId &&
                            cl.Type == JSChangeLogItemTypeEnum.Insert))
                    {
                        continue;
                    }
                }

                Page page = SessionManager.Instance.Configuration.GetPageByName(jsChangeLogItemLast.PageName);

                UnifiedCardId mainId = new UnifiedCardId(jsChangeLogItemLast);

                // Replace offline cardId with generated one
                if (mainId.CardId.Value < 0)
                {
                    ReplaceCardIdInJSChangeLog(jsChangeLogItemsOfCard.Union(jsChangeLogItems.Skip(jsChangeLogItems.IndexOf(jsChangeLogItemsOfCard.Last()) + 1)).Union(otherJSChangeLogItems), mainId, 0, page, null);
                    mainId = new UnifiedCardId(mainId.PageName, 0, null, true);
                }

                Card parentCard = null;
                UnifiedCardId parentId = null;
                if (!String.IsNullOrEmpty(jsChangeLogItemLast.ParentPageName))
                {
                    parentId = new UnifiedCardId(jsChangeLogItemLast, true, SessionManager.Instance.Configuration.GetPageByName(jsChangeLogItemLast.ParentPageName).IsOffline);
                    Page parentPage = SessionManager.Instance.Configuration.GetPageByName(parentId.PageName);
                    if (!cardCache.Contains(parentId))
                    {
                        parentCard = new CardDownloader().Load(new CardLoadParam(parentPage, parentId.CardId){
                            FillRelatedVisibleValues = false, NotDeletedOnly = true}).Current.Card;
                    }
                    else 
                    {
                        parentCard = cardCache.Get(parentId).Card;
                    }
                }

                ChangeLogHierarchyItem hierarchyItem = HierarchyItemHelper.CalculateHierarchyItem(cardCache, rootId, mainId, jsChangeLogItemLast, rootParentHierarchyItem);

                if (parentCard != null && !cardCache.Contains(parentId))
                {
                    cardCache.Add(parentCard, hierarchyItem);
                }

                ChangeLogItems changeLogItems = new ChangeLogItems();
                changeLogItems.Add(cardCache, rootId, rootParentHierarchyItem, jsChangeLogItemsOfCard, fieldControlCaptions);

                List<JSChangeLogItem> jsChangeLogItemsOfCardSecondary = new List<JSChangeLogItem>();

                if (page.HasTemplate)
                {
                	List<JSChangeLogItem> jsChangeLogItemsOfCardAll = changeLogItems.GetJSChangeLogItems();
                    
                    int processedIndex = -2;
                    foreach (var itemOfCardAll in jsChangeLogItemsOfCardAll)
                    {
                        if (itemOfCardAll.ProcessedIndex != processedIndex)
                        {
                            processedIndex = itemOfCardAll.ProcessedIndex;
                            itemOfCardAll.IsInitial = jsChangeLogItemsOfCard.First(cli => cli.ProcessedIndex == processedIndex).IsInitial;
                        }
                    }
                    var onOpenChange = jsChangeLogItemsOfCard.LastOrDefault(cli => cli.Type == JSChangeLogItemTypeEnum.OnOpen);
                    if (onOpenChange != null)
                    {
                        jsChangeLogItemsOfCardAll.Add(onOpenChange);
                    }

                    FilterExecutableChangeLogItems(jsChangeLogItemsOfCardAll, page);
                    
                    // Check if any JSChangeLogItem is defined
                    JSChangeLogItem firstItemOfCard = jsChangeLogItemsOfCardAll.FirstOrDefault();
                    if (firstItemOfCard != null && (
                        new UnifiedCardId(firstItemOfCard) != rootId || _JSRunChangeTime != prevJSRunChangeTime))
                    {
                        // Load card if not in cache
                        if (!cardCache.Contains(mainId))
                        {
                            Card card = new CardDownloader().Load(new CardLoadParam(page, mainId.CardId){
                                FillRelatedVisibleValues= false,
                                NotDeletedOnly = true
                            }).Current.Card;
                            cardCache.Add(card, hierarchyItem == null ? null : hierarchyItem.ParentHierarchy);
                        }

                        if (!MNPlatform.Inst.PlatformBehavior.IsJSSupported)
                        {
                            jsChangeLogItemsOfCardSecondary = new List<JSChangeLogItem>();
                        }
                        else
                        {
                            jsChangeLogItemsOfCardSecondary = CallJavaScriptExecutor(
                                cardCache.Get(mainId).Card, 
                                parentCard == null ? new Card[0] : new[] { parentCard },
                                hierarchyItem, rootId, rootParentHierarchyItem,
                                jsChangeLogItemsOfCardAll,
                                ref executionRound,
                                cardCache);
                        }
                    }
                }

                IEnumerable<JSChangeLogItem> yetUnfiredJsChangeLog = jsChangeLogItems.Skip(jsChangeLogItems.IndexOf(jsChangeLogItemsOfCard.Last()) + 1).Union(otherJSChangeLogItems);

                if (jsChangeLogItemsOfCardSecondary.Count == 0)
                {
                    // Only OnInsert/OnModify/OnDelete was executed
                    // or JavaScript changed nothing
                    ReplaceTemporaryOfflineKeysAndCardIdsInChangeLogItems(changeLogItems, yetUnfiredJsChangeLog);
                    ModificationResultData modificationResult = ModifyCard(changeLogItems, creationTime, ref groupId);
                    if (modificationResult.Current.Data != null)
                    {
                        // Get actual values
                        Card newCard = modificationResult.Current.Data.CreateCard(page, page, null, false, false);
                        // Update cache with actual values (e.g counter updated and new temporary offline key generated)
                        // But the cardid is the same
                        CardCacheEntry cacheEntry = cardCache.Remove(mainId);
                        cardCache.Add(newCard, cacheEntry.HierarchyItem, cacheEntry.ModificationTypes, cacheEntry.IsRoot);
                    }
                    initial = false;
                }
                else
                {
                    // Only needed because problems evaluating fields on a page that has a temp key
                    // on parent page it's deleted
                    if (jsChangeLogItemsOfCardSecondary.Count > 0)
                    {
                        if (new UnifiedCardId(jsChangeLogItemsOfCardSecondary.First()) == rootId)
                        {
                            // If rerun of this changelog item list, we have to remove the actually run item index
                            int execFailedIndex = jsChangeLogItemsOfCard.Last().ProcessedIndex;
                            for (int i = jsChangeLogItems.Count - 1; i >= 0; i--)
                            {
                                if (jsChangeLogItems[i].ProcessedIndex == execFailedIndex)
                                {
                                    jsChangeLogItems.RemoveAt(i);
                                }
                            }
                        }
                    }

                    // Recursive calling of post processing
                    // of the changelog items returned by the JS executed above
                    ProcessJSChangeLogItems(
                        cardCache,
                        mainId,
                        hierarchyItem,
                        jsChangeLogItemsOfCardSecondary, initial, ref executionRound, fieldControlCaptions, creationTime, ref groupId, yetUnfiredJsChangeLog);
                }

                // Remove all processed changelog items
                foreach (JSChangeLogItem i in jsChangeLogItemsOfCard)
                {
                    jsChangeLogItems.Remove(i);
                }
                jsChangeLogItemsOfCard.Clear();
                firedIndex = -1;
            }
            while (jsChangeLogItems.Count > 0);
        }

        private static void ReplaceCardIdInJSChangeLog(
            IEnumerable<JSChangeLogItem> jsChangeLogItems, 
            UnifiedCardId originalCardId, 
            int newCardIdValue, 
            Page page, 
            string noSeriesNew)
        {
            string noSeriesOriginal = null;
            string temporaryKeyOriginal = null;
            string temporaryKeyNew = null;

            NoSeries noSeries = SessionManager.Instance.DatabaseManager.GetNoSeries(page.Name);

            int cardId = originalCardId.CardId != null ? originalCardId.CardId.Value : 0;

            if (noSeries != null)
            {
                noSeriesOriginal = GetNoSeriesJSValue(cardId);
                if (noSeriesNew == null)
                {
                    noSeriesNew = GetNoSeriesJSValue(newCardIdValue);
                }
            }
            if (page.HasTemporaryOfflineKey)
            {
                temporaryKeyOriginal = page.GetTemporaryOfflineKey(cardId);
                temporaryKeyNew = page.GetTemporaryOfflineKey(newCardIdValue);
                if (noSeries != null && noSeries.FieldName == page.TemporaryOfflineKeyFieldName)
                {
                    // If no series is the temporary key (eg. "90012"), we should update with the better value from no series
                    temporaryKeyNew = noSeriesNew;
                }
            }

            foreach (JSChangeLogItem jsChangeLogItem in jsChangeLogItems)
            {
                // Replace card id
                if (jsChangeLogItem.PageName == originalCardId.PageName &&
                    jsChangeLogItem.OfflineCardId == originalCardId.CardId.Value)
                {
                    jsChangeLogItem.OfflineCardId = newCardIdValue;
                }
                // Replace parent card id
                if (jsChangeLogItem.ParentPageName == originalCardId.PageName &&
                    jsChangeLogItem.ParentOfflineCardId == originalCardId.CardId.Value)
                {
                    jsChangeLogItem.ParentOfflineCardId = newCardIdValue;
                }
                // Replace card counter with temporary cardId
                if (noSeriesOriginal != null && jsChangeLogItem.NewValue == noSeriesOriginal)
                {
                    jsChangeLogItem.NewValue = noSeriesNew;
                }
                // replace temporary key with temporary cardId
                if (temporaryKeyOriginal != null && jsChangeLogItem.NewValue == temporaryKeyOriginal)
                {
                    jsChangeLogItem.NewValue = temporaryKeyNew;
                }
            }
        }

        private static string GetNoSeriesJSValue(int cardIdValue)
        {
            return "NOS#" + cardIdValue;
        }

        private static CLType ConvertTypeToChangeLogType(ExecutionType type)
        {
            switch (type)
            {
                case ExecutionType.Creation:
                    return CLType.Creation;
                case ExecutionType.Update:
                    return CLType.Update;
                case ExecutionType.Deletion:
                    return CLType.Deletion;
                case ExecutionType.FunctionCall:
                    return CLType.FunctionCall;
                default:
                    return CLType.Update;
            }
        }

        private static CardModificationType ConvertTypeToModificationType(ExecutionType type)
        {
            switch (type)
            {
                case ExecutionType.Creation:
                    return CardModificationType.Creation;
                case ExecutionType.Deletion:
                    return CardModificationType.Deletion;
                default:
                    return CardModificationType.Update;
            }
        }

        private static ModificationResult ConvertModificationResult(ModificationResultData dataRes)
        {
            ModificationResult res = new ModificationResult();
            res.Current.HierarchyItem = dataRes.Current.HierarchyItem;
            res.Current.Types = dataRes.Current.Types;
            if (dataRes.Current.Data != null)
            {
                res.Current.Card = dataRes.Current.Data.CreateCard(dataRes.Current.Page, dataRes.Current.Page);
            }
            foreach (ModificationResultDataEntry i in dataRes.Others)
            {
                ModificationResultEntry entry = new ModificationResultEntry();
                entry.HierarchyItem = i.HierarchyItem;
                entry.Types = i.Types;
                if (i.Data != null)
                {
                    entry.Card = i.Data.CreateCard(i.Page, i.Page);
                }
                res.Others.Add(entry);
            }

            return res;
        }

        private static ModificationResult CreateModificationResultFormCache(CardCache cardCache)
        {
            var entry = cardCache.GetRoot();
            ModificationResult res = new ModificationResult();
            res.Current.Card = entry.Card;
            res.Current.HierarchyItem = entry.HierarchyItem;
            res.Current.Types = entry.ModificationTypes;
            res.Current.Card.UpdateRelationsVisibleValues();

            foreach (CardCacheEntry i in cardCache.GetAll())
            {
                if (entry != i && i.ModificationTypes.Count != 0)
                {
                    ModificationResultEntry entry2 = new ModificationResultEntry()
                    {
                        Card = i.Card,
                        HierarchyItem = i.HierarchyItem,
                        Types = i.ModificationTypes
                    };
                    entry2.Card.UpdateRelationsVisibleValues();
                    res.Others.Add(entry2);
                }
            }
            return res;
        }

        private static void CheckAreAllRequiredFieldsFilledOnOtherModifications(ModificationResult result)
        {
            foreach (ModificationResultEntry entry in result.Others)
            {
                if ((entry.Types).Contains(CardModificationType.Creation) &&
                    !(entry.Types).Contains(CardModificationType.Deletion) &&
                    !entry.Card.AreAllRequiredItemsFilled(true))
                {
                    throw new NotAllRequiredFieldsFilledException(entry.Card);
                }
            }
        }

        private static void ReplaceTemporaryOfflineKeyInJSChangeLog(IEnumerable<JSChangeLogItem> jsChangeLogItems, string oldKey, string newKey)
        {
            foreach (JSChangeLogItem jsChangeLogItem in jsChangeLogItems)
            {
                if (jsChangeLogItem.NewValue == oldKey)
                {
                    jsChangeLogItem.NewValue = newKey;
                }
            }
        }

        /// <summary>
        /// Check if card modification values contains temporary offline key. If yes, use card counter instead
        /// </summary>
        public void ReplaceTemporaryOfflineKeysAndCardIdsInChangeLogItems(ChangeLogItems changeLogItems, IEnumerable<JSChangeLogItem> jsChangeLogItems)
        {
            for (int i = 0; i < changeLogItems.Items.Count; i++)
            {
                ChangeLogItemScript item = changeLogItems.Items[i];
                if (item.Type == CLType.Creation)
                {
                    Page page = SessionManager.Instance.Configuration.GetPageByName(item.PageName);

                    OfflineCardId oriCardId = item.CardId;

                    OfflineCardId newCardId = SessionManager.Instance.BackupDatabaseManager.GetNextCardId(page);
                    item.CardId = newCardId;

                    foreach (ChangeLogItemScript changeLogItem in changeLogItems.Items.Skip(i + 1).Where(itEach => itEach.PageName == item.PageName && itEach.Type != CLType.Creation && ((itEach.CardId == null && oriCardId == null) || (itEach.CardId != null && oriCardId != null && itEach.CardId.Value == oriCardId.Value))))
                    {
                        changeLogItem.CardId = newCardId;
                    }
                    int cardIdValue = oriCardId != null ? oriCardId.Value : 0;
                    NoSeries noSeries = SessionManager.Instance.DatabaseManager.GetNoSeries(page.Name);

                    string newNoSeries = null;
                    if (noSeries != null && noSeries.FieldName != null)
                    {
                        ChangeLogModifiedValueScript noSeriesModifier = item.ModifiedValues.First(mv => mv.FieldName == noSeries.FieldName);
                        newNoSeries = noSeriesModifier.NewValue;
                        ReplaceModifiedValuesInChangeLogItems(changeLogItems, i, GetNoSeriesJSValue(cardIdValue), newNoSeries);
                    }
                    ReplaceCardIdInJSChangeLog(jsChangeLogItems, new UnifiedCardId(page.Name, oriCardId ?? new OfflineCardId(0), null, true), newCardId.Value, page, newNoSeries);

                    if (page.HasTemporaryOfflineKey)
                    {
                        if (noSeries == null || noSeries.FieldName != page.TemporaryOfflineKeyFieldName)
                        {
                            ChangeLogModifiedValueScript tempKeyModifier = item.ModifiedValues.First(mv => mv.FieldName == page.TemporaryOfflineKeyFieldName);
                            ReplaceModifiedValuesInChangeLogItems(changeLogItems, i, tempKeyModifier.NewValue, page.GetTemporaryOfflineKey(newCardId.Value));
                        }
                    }
                }
            }
        }

        private static void ReplaceModifiedValuesInChangeLogItems(ChangeLogItems changeLogItems, int i, string originalValue, string newValue)
        {
            foreach (ChangeLogModifiedValueScript cliv in changeLogItems.Items[i].ModifiedValues)
            {
                if (cliv.NewValue == originalValue)
                {
                    cliv.NewValue = newValue;
                    cliv.NewVisibleValue = newValue;
                }
            }
            foreach (ChangeLogItemScript updateItem in changeLogItems.Items.Skip(i + 1).Where(itEach => itEach.Type == CLType.Update))
            {
                foreach (ChangeLogModifiedValueScript cliv in updateItem.ModifiedValues)
                {
                    if (cliv.NewValue == originalValue)
                    {
                        cliv.NewValue = newValue;
                        cliv.NewVisibleValue = newValue;
                    }
                }
            }
        }

        private static void FilterExecutableChangeLogItems(List<JSChangeLogItem> changeLogItems, Page page)
        {
            List<JSChangeLogItem> items = new List<JSChangeLogItem>(changeLogItems);
            if (!page.JSOnInsertDefined)
            {
                for (int i = items.Count - 1; i >= 0; i--)
                {
                    JSChangeLogItem item = items[i];
                    if (item.Type == JSChangeLogItemTypeEnum.Insert)
                    {
                        items.Remove(item);
                    }
                }
            }
            if (!page.JSOnDeleteDefined)
            {
                for (int i = items.Count - 1; i >= 0; i--)
                {
                    JSChangeLogItem item = items[i];
                    if (item.Type == JSChangeLogItemTypeEnum.Delete)
                    {
                        items.Remove(item);
                    }
                }
            }

            for (int i = items.Count - 1; i >= 0; i--)
            {
                JSChangeLogItem item = items[i];
                if (item.Type == JSChangeLogItemTypeEnum.Insert &&
                    !page.GetFieldByName(item.FieldName).JSOnValidateDefined)
                {
                    items.Remove(item);
                }
            }

            if (items.Count == 0)
            {
                changeLogItems.Clear();
            }
        }

        /// <summary>
        /// Checks if the exception is Offline Logic exception
        /// </summary>
        /// <param name="ex"></param>
        /// <returns>true if ex was Offline Logic exception and has been shown, 
        /// false if ex was not Offline Logic exception</returns>
        public static bool HandleOfflineLogicError(Exception ex)
        {
            if (!MNPlatform.Inst.PlatformBehavior.IsJSSupported)
            {
                return false;
            }

            if (ex is JavaScriptException)
            {
                JavaScriptExecutor.HandleJavaScriptError((JavaScriptException) ex);
                return true;
            }
            return false;
        }

        private static Dictionary<string, string> CollectFieldControlCaptions(Card card)
        {
            var fieldControlField = card.Page.Fields.Where(field => field.MobileType == MobileType.FieldControl).FirstOrDefault();
            if (fieldControlField == null)
            {
                return null;
            }

            FieldsControlParser parser = new FieldsControlParser();
            string xml = card.GetCardItemByField(fieldControlField.Name).ValueModified.GetReal();
            FieldsControl fc = parser.Parse(xml);
            return fc.GetValues(FCItemType.Caption);
        }

        private static void HandleBelongingToNotUploadableCreation(ChangeLogItems changeLogItems)
        {
            Dictionary<UnifiedCardId, IList<ChangeLogItem>> belongingChangeLogItems = new Dictionary<UnifiedCardId, IList<ChangeLogItem>>();
            foreach (ChangeLogItemScript item in changeLogItems.Items)
            {
                if (item.IsUploadNeeded && item.Type != CLType.Creation && !changeLogItems.Items.Any(itEach => itEach.Type == CLType.Creation && itEach.IsUploadNeeded && itEach.UnifiedCardId == item.UnifiedCardId))
                {
                    if (!belongingChangeLogItems.ContainsKey(item.UnifiedCardId))
                    {
                        belongingChangeLogItems[item.UnifiedCardId] = SessionManager.Instance.DatabaseManager.GetChangeLogItems(item.UnifiedCardId.PageName, item.UnifiedCardId.CardId, UploadNeededType.NotUploadNeeded, false);
                    }

                    if (belongingChangeLogItems[item.UnifiedCardId].Any(itEach => itEach.Type == CLType.Creation))
                    {
                        item.IsUploadNeeded = false;
                        foreach (ChangeLogModifiedValueScript mv in item.ModifiedValuesForUpload)
                        {
                            mv.IsUploadNeeded = false;
                        }
                    }
                }
            }
        }

        private static ModificationResultData ModifyCard(ChangeLogItems changeLogItems, DateTime creationTime, ref Guid groupId)
        {
            HandleBelongingToNotUploadableCreation(changeLogItems);
            OptimizeNotUploadNeeded<ChangeLogItemScript, ChangeLogModifiedValueScript>(changeLogItems.Items);
            FillParentKeys(changeLogItems.Items);
            SetGroupId(changeLogItems, ref groupId);

            return SessionManager.Instance.DatabaseManager.ModifyCard(changeLogItems, creationTime);
        }

        private static void SetGroupId(ChangeLogItems changeLogItems, ref Guid groupId)
        {
            foreach (ChangeLogItemScript item in changeLogItems.Items)
            {
                if (item.IsInitial)
                {
                    groupId = Guid.NewGuid();
                }
                item.GroupId = groupId;
            }
        }

        public static void OptimizeNotUploadNeeded<TChangeLogItem, TChangeLogModifiedValue>(List<TChangeLogItem> changeLogItems) 
            where TChangeLogItem : IChangeLogItem<TChangeLogModifiedValue> where TChangeLogModifiedValue : ChangeLogModifiedValue
        {
            List<TChangeLogItem> resChangeLogItems = new List<TChangeLogItem>();
            for (int i = changeLogItems.Count - 1; i >= 0; i--)
            {
                TChangeLogItem changeLogItem = changeLogItems[i];
                if (changeLogItem.Type != CLType.Creation && changeLogItem.Type != CLType.Update)
                {
                    resChangeLogItems.Insert(0, changeLogItem);
                    continue;
                }

                List<TChangeLogModifiedValue> resChangeLogModifiedValues = new List<TChangeLogModifiedValue>();
                for (int j = changeLogItem.ModifiedValues.Count - 1; j >= 0; j--)
                {
                    TChangeLogModifiedValue modifiedValue = changeLogItem.ModifiedValues[j];
                    if (modifiedValue.IsUploadNeeded)
                    {
                        resChangeLogModifiedValues.Insert(0, modifiedValue);
                        continue;
                    }

                    // That's why upload values are added to the resChangeLogModifiedValues at the beginning
                    if (resChangeLogModifiedValues.Any(mv => mv.FieldName == modifiedValue.FieldName))
                    {
                        continue;
                    }

                    IEnumerable<TChangeLogItem> notProcessed = resChangeLogItems.Where(cli => cli.PageName == changeLogItem.PageName && cli.CardId == changeLogItem.CardId);
                    if (notProcessed.Any(cli => cli.ModifiedValues.Any(mv => mv.FieldName == modifiedValue.FieldName)))
                    {
                        continue;
                    }

                    modifiedValue.FieldCaption = modifiedValue.OriginalVisibleValue = modifiedValue.OriginalValue = modifiedValue.NewVisibleValue = string.Empty;
                    resChangeLogModifiedValues.Insert(0, modifiedValue);
                }

                bool shouldSaveChangeLogItem = resChangeLogModifiedValues.Count > 0 || changeLogItem.Type != CLType.Update || changeLogItem.IsStatusDismissed || changeLogItem.IsStatusSynchronized;

                if (!shouldSaveChangeLogItem)
                {
                    continue;
                }
                changeLogItem.ModifiedValues.Clear();
                foreach (TChangeLogModifiedValue clmv in resChangeLogModifiedValues)
                {
                    changeLogItem.ModifiedValues.Add(clmv);
                }
                resChangeLogItems.Insert(0, changeLogItem);
            }
            changeLogItems.Clear();
            changeLogItems.AddRange(resChangeLogItems);
        }

        private static void FillParentKeys(List<ChangeLogItemScript> items)
        {
            foreach (ChangeLogItemScript item in items)
            {
                if (item.Type == CLType.Creation &&
                    item.HierarchyItem != null &&
                    item.HierarchyItem.ParentHierarchy != null &&
                    item.HierarchyItem.ParentHierarchy.UnifiedCardId.IsOffline &&
                    item.HierarchyItem.ParentHierarchy.UnifiedCardId.CardId != null)
                {
                    Card parentCard = new CardDownloader().Load(new CardLoadParam(item.HierarchyItem.ParentHierarchy.PageName, item.HierarchyItem.ParentHierarchy.UnifiedCardId.CardId)) .Current.Card;
                    item.HierarchyItem.ParentHierarchy.UnifiedCardId.Key = parentCard.Key;
                }
            }
        }

        private class CreationCancelledException : Exception
        {
        }
        #endregion
    }

}
