/*
 * Shared data for page-action processing. CardPageInfo and ListPageInfo hold the working state of
 * a card page or list page, and each keeps an original so Reset can undo what an action changed.
 * ListItemsManager applies card changes (add, modify, remove) to a list's items: it matches cards
 * to items by tag name and builds item field values from card items. PageActionParams carries the
 * manager, a progress view and a PageActionResult through one operation. The result collects
 * PageActionResultItem entries, which callers read by runtime type or by the IsAction flag, and
 * RefreshedInfo records which pages or cards an operation refreshed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AldeLin.Card;
using AldeLin.Favorite;
using AldeLin.List;
using AldeLin.List.Filter;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Synchronization;
using AldeLin.Utils.Modal;

namespace AldeLin.ListAndCard.ActionProcessing
{
    /// <summary>
    /// Holds the state of one card page during an action. Edits go into Card, which is a clone,
    /// while OriginalCard keeps the instance passed to the constructor so Reset can swap back to
    /// it.
    /// </summary>
    public class CardPageInfo : ListAndCardPageInfo
    {
        public bool IsOnCloseFunctionCalled { get; set; }
        public CardControllerType Type { get; private set; }
        public Card.Card Card { get; private set; }
        public Card.Card OriginalCard { get; private set; }
        public FieldsControl FieldControl { get; set; }

        public bool CloseNeeded { get; set; }

        /// <summary>
        /// Also decides the base class's added flag, because the constructor passes true for every
        /// value other than NotAdded.
        /// </summary>
        public AddType AddType { get; private set; }

        public bool IsNavigationPossible { get; set; }

        /// <summary>
        /// True only for AddedNew; any other add kind, and NotAdded, gives false.
        /// </summary>
        public bool JustCreated
        {
            get { return this.AddType == AddType.AddedNew; }
        }

        public string Title { get; private set; }
        public bool EditedByBarcodeScan { get; private set; }

        public VisibleChangeLogItem FailedChangeLogItem { get; set; }

        public IList<FilterCriteria> PredefinedFilters { get; set; }

        public int SelectedCacheableImageIndex { get; set; }

        /// <summary>
        /// Per-field wizard state, keyed first by string and then by stage number. Only the
        /// workflow constructor sets it; with the other constructors it stays null.
        /// </summary>
        public Dictionary<string, Dictionary<uint, WorkflowWizardHelper.FieldState>> WorkFlowFieldStates { get; private set; }

        /// <summary>
        /// This and the two counters below are set only by the workflow constructor; the other
        /// constructors leave them at zero.
        /// </summary>
        public uint WorkFlowCurrentStage { get; private set; }

        public int WorkFlowPreviousClickedCount { get; private set; }

        public int WorkFlowStageRestarted { get; private set; }

        /// <summary>
        /// Shortcut for a page with no FieldsControl. selectedCacheableIndex defaults to 0, and the
        /// workflow state stays null and zero.
        /// </summary>
        public CardPageInfo(int index, string tagName, CardControllerType type, Card.Card card, ChangeLogHierarchyItem hierarchyItem, string title,
            AddType addType, bool isDefaultDrillDown, bool isReplaceNeeded, FlowFieldListOpenType? openType,
            ListAndCardControllerBase.FavoriteMenu hasFavoriteMenu, FavoriteId favoriteId, bool isNavigationPossible, int selectedCacheableIndex = 0)
            : this(index, tagName, type, card, hierarchyItem, title, addType, isDefaultDrillDown, isReplaceNeeded, openType,
            hasFavoriteMenu, favoriteId, isNavigationPossible, selectedCacheableIndex, (FieldsControl)null)
        {
        }

        /// <summary>
        /// Builds the common state through the FieldsControl constructor with a null control, then
        /// copies in the wizard state and counters, which no other constructor sets.
        /// </summary>
        public CardPageInfo(int index, string tagName, CardControllerType type, Card.Card card, ChangeLogHierarchyItem hierarchyItem, string title,
            AddType addType, bool isDefaultDrillDown, bool isReplaceNeeded, FlowFieldListOpenType? openType, 
            ListAndCardControllerBase.FavoriteMenu hasFavoriteMenu, FavoriteId favoriteId, bool isNavigationPossible, int selectedCacheableIndex,
            Dictionary<string, Dictionary<uint, WorkflowWizardHelper.FieldState>> workFlowFieldStates,
            uint workFlowCurrentStage, int workFlowPreviousClickedCount, int workFlowStageRestarted)
            : this(index, tagName, type, card, hierarchyItem, title, addType, isDefaultDrillDown, isReplaceNeeded, openType,
            hasFavoriteMenu, favoriteId, isNavigationPossible, selectedCacheableIndex, (FieldsControl)null)
        {
            this.WorkFlowFieldStates = workFlowFieldStates;
            this.WorkFlowCurrentStage = workFlowCurrentStage;
            this.WorkFlowPreviousClickedCount = workFlowPreviousClickedCount;
            this.WorkFlowStageRestarted = workFlowStageRestarted;
        }



        /// <summary>
        /// The card must not be null, because card.Page is read for the base call before the body
        /// runs. The base receives true for added whenever addType is not NotAdded.
        /// </summary>
        public CardPageInfo(int index, string tagName, CardControllerType type, Card.Card card, ChangeLogHierarchyItem hierarchyItem, string title,
            AddType addType, bool isDefaultDrillDown, bool isReplaceNeeded, FlowFieldListOpenType? openType,
            ListAndCardControllerBase.FavoriteMenu hasFavoriteMenu, FavoriteId favoriteId, bool isNavigationPossible, int selectedCacheableIndex, FieldsControl fieldControl)
            : base(index, tagName, card.Page, hierarchyItem, addType != AddType.NotAdded, isDefaultDrillDown, isReplaceNeeded, openType,
            hasFavoriteMenu, favoriteId)
        {
            this.Type = type;
            // Edits are made on the clone. Keeping the passed instance as OriginalCard lets Reset
            // discard those edits just by pointing Card back at it.
            this.Card = card.Clone();
            this.OriginalCard = card;
            this.Title = title;
            this.AddType = addType;
            this.IsNavigationPossible = isNavigationPossible;
            this.FieldControl = fieldControl;
            this.SelectedCacheableImageIndex = selectedCacheableIndex;
        }

        /// <summary>
        /// For offline changelog scheduler
        /// For changing Confirmed property of card
        /// </summary>
        /// <param name="card"></param>
        public void SetCard(Card.Card card, string tagName)
        {
            // Takes the card as is, without cloning, and leaves OriginalCard alone, so a later
            // Reset still returns to the card given at construction and not to this one; the tag
            // name is updated to match.
            this.Card = card;
            base.TagName = tagName;
        }

        /// <summary>
        /// Sets the base modification type to modified, then records whether a barcode scan caused
        /// the edit.
        /// </summary>
        public void SetModificationTypeToModified(bool editedByBarcodeScan)
        {
            this.SetModificationTypeToModified();
            this.EditedByBarcodeScan = editedByBarcodeScan;
        }

        /// <summary>
        /// A card item's caption is looked up through its field, with this page's FieldsControl.
        /// </summary>
        public string GetItemCaption(CardItem item)
        {
            return this.GetItemCaption(item.Field);
        }

        public string GetItemCaption(Field field)
        {
            return GetItemCaption(this.FieldControl, field);
        }

        /// <summary>
        /// Prefers the FieldsControl caption for the field's name. With no control, or when the
        /// control returns null, it falls back to the field's LocalizedName. An empty caption is
        /// not null, so it is returned as is.
        /// </summary>
        public static string GetItemCaption(FieldsControl fieldControl, Field field)
        {
            if (fieldControl == null)
            {
                return field.LocalizedName;
            }

            string caption = fieldControl.GetValue(field.Name, FCItemType.Caption);

            if (caption == null)
            {
                return field.LocalizedName;
            }

            return caption;
        }

        /// <summary>
        /// Resets the page info to state that is before the PageAction is activated.
        /// </summary>
        public override void Reset()
        {
            // Throws away the working clone by pointing Card back at the original instance.
            this.Card = this.OriginalCard;
            // Any item of the restored card still flagged as mid-update is cleared, so the flag
            // does not outlive the undone action.
            foreach (var cardItem in this.Card.Items)
            {
                if (cardItem.IsUpdateInProgress)
                {
                    cardItem.IsUpdateInProgress = false;
                }
            }
        }

        public override string ToString()
        {
            StringBuilder result = new StringBuilder();
            // The output is the base description, a comma, a line break and then the card's own
            // text.
            result.AppendFormat("{0}, ", base.ToString());
            result.AppendLine();
            result.Append(this.Card.ToString());
            return result.ToString();
        }
    }
    #region handling of list

    /// <summary>
    /// Manipulates with list data
    /// </summary>
    public class ListItemsManager
    {
        /// <summary>
        /// The list being edited: either the caller's list itself or a copy of it, as chosen in the
        /// constructor. The copy is shallow, so ListItem objects are shared with the source list.
        /// </summary>
        private IList<ListItem> _Items;
        /// <summary>
        /// The list page. Its RelatedPage names the card page whose cards belong in this list, and
        /// its fields and line formats shape newly built items.
        /// </summary>
        private Page _Page;

        /// <summary>
        /// List that should be modified is not used for page drill down - if listCloningNeeded = false.
        /// Otherwise list that should be modified is used for the page drill down so the original list should be cloned before any modification.
        /// </summary>
        /// <param name="listPageInfo"></param>
        /// <param name="listCloningNeeded"></param>
        public ListItemsManager(ListPageInfo listPageInfo, bool listCloningNeeded = false)
            : this(listPageInfo.Page, listPageInfo.ListItems, listCloningNeeded)
        {
        }

        /// <summary>
        /// List that should be modified is not used for page drill down - if listCloningNeeded = false.
        /// Otherwise list that should be modified is used for the page drill down so the original list should be cloned before any modification.
        /// </summary>
        /// <param name="page"></param>
        /// <param name="items"></param>
        /// <param name="listCloningNeeded"></param>
        public ListItemsManager(Page page, IList<ListItem> items, bool listCloningNeeded = false)
        {
            // new List copies only the references. Adding, removing or replacing entries therefore
            // leaves the source list untouched, but a ListItem changed in place would change in
            // both lists, which is why ModifyItem replaces items with clones.
            if (listCloningNeeded)
            {
                this._Items = new List<ListItem>(items);
            }
            else
            {
                this._Items = items;
            }
            this._Page = page;
        }

        /// <summary>
        /// Returns false when the card belongs to another page or no item matches; otherwise it
        /// removes the first matching item only.
        /// </summary>
        public bool RemoveItem(Card.Card card)
        {
            FoundItem foundItem = this.FindListItemByCard(card);
            if (foundItem == null)
            {
                return false;
            }
            this._Items.RemoveAt(foundItem.Index);
            return true;
        }

        public ListItemAddResult AddItem(Card.Card card)
        {
            // A card of any page other than the list's related page is refused before anything
            // else is checked.
            if (card.Page.Name != this._Page.RelatedPage.Name)
            {
                return ListItemAddResult.NotAddedDifferentPage;
            }

            // A card still in its delayed creation phase is not listed yet.
            if (card.IsInDelayedCreationPhase())
            {
                return ListItemAddResult.NotAddedDelayedCreation;
            }

            // A null list is created here, so the first card can still be added.
            if (this._Items == null)
            {
                this._Items = new List<ListItem>();
            }

            // The new item always goes at the end of the list.
            this._Items.Add(this.CreateListItemFromCard(card));
            return ListItemAddResult.Added;
        }

        /// <summary>
        /// With no oldTagName the item is matched by the card's current tag name, computed without
        /// the page. When oldTagName is given, the item is matched by that earlier name, computed
        /// with the related page.
        /// </summary>
        public bool ModifyItem(Card.Card card, string oldTagName = null)
        {
            FoundItem foundItem;

            //oldTagName is null if list item has been added and never was previously in list
            if (oldTagName == null)
            {
                foundItem = this.FindListItemByCard(card);
            }
            else
            {
                foundItem = this.FindListItemByCardTagName(oldTagName, false);
            }

            if (foundItem == null)
            {
                return false;
            }



            // The found item is cloned and updated instead of being edited in place, so a ListItem
            // shared with the source list keeps its old values.
            ListItem copiedListItem = foundItem.Item.Clone();
            this.UpdateListItemByCard(copiedListItem, card);

            // The index is found again by reference. It equals foundItem.Index, because nothing
            // changed the list in between.
            int index = this._Items.IndexOf(foundItem.Item);

            // Removing and then inserting at the same index keeps the item in its old position.
            this._Items.RemoveAt(index);
            this._Items.Insert(index, copiedListItem);

            return true;
        }

        /// <summary>
        /// Returns info about first list item
        /// </summary>
        /// <returns>info about first list item</returns>
        /// <remarks>Method doesn't use current page.</remarks>
        public ListItem GetFirstListItem()
        {
            // An empty list gives null rather than an exception.
            if (this._Items.Count == 0)
            {
                return null;
            }
            return this._Items[0];
        }

        public ListItem GetPreviousListItem(string tagName)
        {
            return this.GetNeighborhoodListItem(tagName, false);
        }

        public ListItem GetNextListItem(string tagName)
        {
            return this.GetNeighborhoodListItem(tagName, true);
        }

        /// <summary>
        /// Finds the item by tag name and returns its neighbour. At either end the found item
        /// itself comes back: in a three-item list, next from index 2 gives index 2 again, while
        /// next from index 1 gives index 2. An unknown tag name gives null.
        /// </summary>
        private ListItem GetNeighborhoodListItem(string tagName, bool next)
        {
            FoundItem foundItem = this.FindListItemByCardTagName(tagName, true);
            if (foundItem == null)
            {
                return null;
            }

            if (next)
            {
                //found list item is last in the list
                if (foundItem.Index == this._Items.Count - 1)
                {
                    return this._Items[this._Items.Count - 1];
                }
                return this._Items[foundItem.Index + 1];
            }
            else
            {
                //found list item is first in the list
                if (foundItem.Index == 0)
                {
                    return this._Items[0];
                }
                return this._Items[foundItem.Index - 1];
            }
        }

        /// <summary>
        /// Returns info about last list item
        /// </summary>
        /// <returns>info about last list item</returns>
        /// <remarks>Method doesn't use current page.</remarks>
        public ListItem GetLastListItem()
        {
            if (this._Items.Count == 0)
            {
                return null;
            }
            return this._Items[this._Items.Count - 1];
        }

        /// <summary>
        /// Uses the same lookup as RemoveItem, so a card of another page is never reported as
        /// contained.
        /// </summary>
        public bool Contains(Card.Card card)
        {
            return this.FindListItemByCard(card) != null;
        }

        /// <summary>
        /// Finds the list item that corresponds to the given card.
        /// Uses current page because of the correct value of the <paramref name="card"/> card tag name.
        /// </summary>
        /// <param name="card">the card whose list item is searched</param>
        /// <returns>found item or null</returns>
        private FoundItem FindListItemByCard(Card.Card card)
        {
            // A card of another page can never match, so the search is skipped.
            if (card.Page.Name != this._Page.RelatedPage.Name)
            {
                return null;
            }
            // The card's tag name is compared below with item tag names computed without the page,
            // that is with withoutPage set to true.
            string cardTagName = TagNameHelper.GetCardTagNameByCard(card, true);
            return this.FindListItemByCardTagName(cardTagName, true);
        }

        /// <summary>
        /// Linear scan that returns the first item whose tag name equals cardTagName, together with
        /// its index. withoutPage chooses whether each item's tag name is computed from the item
        /// alone or together with the related page.
        /// </summary>
        private FoundItem FindListItemByCardTagName(string cardTagName, bool withoutPage)
        {
            for (int i = 0; i < _Items.Count; i++)
            {
                ListItem item = this._Items[i];
                var tagNameByListItem = withoutPage ?
                    TagNameHelper.GetCardTagNameByListItem(item) :
                    TagNameHelper.GetCardTagNameByListItem(this._Page.RelatedPage, item);

                if (cardTagName == tagNameByListItem)
                {
                    return new FoundItem { Item = item, Index = i };
                }
            }
            return null;
        }

        #region helper classes for finding item

        /// <summary>
        /// Pairs a found item with its position, so callers can remove it or step to a neighbour
        /// without searching again.
        /// </summary>
        private class FoundItem
        {
            public ListItem Item { get; set; }
            public int Index { get; set; }
        }

        #endregion

        #region helper methods for adding and updating list item

        /// <summary>
        /// Builds one ListItemField per list-page field, in page order, taking the real and the
        /// visible value from the card. A page field the card has no item for gets empty strings.
        /// The new item carries the card's key, the page's two line formats and the card's offline
        /// id.
        /// </summary>
        private ListItem CreateListItemFromCard(Card.Card card)
        {
            List<ListItemField> fields = new List<ListItemField>();

            foreach (var field in this._Page.Fields)
            {
                var cardItem = card.GetCardItemByField(field);
                string value = string.Empty;
                string visibleValue = string.Empty;
                if (cardItem != null)
                {
                    value = cardItem.ValueOriginal.GetReal();
                    visibleValue = cardItem.GetVisibleValue(false);
                }
                fields.Add(new ListItemField(field, value, visibleValue, true));
            }

            return new ListItem(card.Key, fields, this._Page.FirstLineFormat, this._Page.SecondLineFormat, card.OfflineCardId);
        }

        /// <summary>
        /// Copies card values into the item's existing fields and reports whether anything changed.
        /// Fields the card has no item for keep their values, and the page's field list is not
        /// consulted, so no field is added.
        /// </summary>
        private bool UpdateListItemByCard(ListItem currentListItem, Card.Card card)
        {
            bool result = false;
            foreach (var field in currentListItem.Values)
            {
                var cardItem = card.GetCardItemByField(field.Field);
                if (cardItem == null)
                {
                    continue;
                }

                if (field.UpdateValue(cardItem.ValueOriginal.GetReal(), cardItem.GetVisibleValue(false)))
                {
                    result = true;
                }
            }

            // Display lines are rebuilt only when at least one field value actually changed.
            if (result)
            {
                currentListItem.RefreshLines(this._Page.FirstLineFormat, this._Page.SecondLineFormat);
            }

            // The offline ids are compared as nullable values: set to unset, unset to set, or two
            // different values all count as a change. For example, item 5 with card null gives
            // true and clears the item's id, while both null leaves it alone.
            if ((currentListItem.OfflineCardId != null && card.OfflineCardId == null) ||
                (currentListItem.OfflineCardId == null && card.OfflineCardId != null) ||
                (currentListItem.OfflineCardId != null && card.OfflineCardId != null && currentListItem.OfflineCardId.Value != card.OfflineCardId.Value))
            {
                result = true;
                currentListItem.OfflineCardId = card.OfflineCardId;
            }
            return result;
        }

        #endregion
    }
    #endregion

    /// <summary>
    /// Info about List page that should be processed and displayed by action handling
    /// </summary>
    public class ListPageInfo : ListAndCardPageInfo
    {
        /// <summary>
        /// Info about filter, conditions for querying of list
        /// </summary>
        public ListFilter Filter { get; private set; }

        /// <summary>
        /// The filter that was in force before a barcode scan replaced it.
        /// ResetFilterToFilterBeforeBarcoding puts it back into Filter and clears this property.
        /// </summary>
        public ListFilter FilterBeforeBarcoding { get; private set; }

        public bool IsFilterChanged { get; set; }

        /// <summary>
        /// List of list items that are displayed and whose content can be changed by modification done on card page
        /// </summary>
        public IList<ListItem> ListItems { get; set; }

        /// <summary>
        /// List that reset the original listitems 
        /// </summary>
        public IList<ListItem> OriginalListItems { get; private set; }

        /// <summary>
        /// filters to new card
        /// </summary>
        public IList<FilterCriteria> CreationFilters { get; set; }

        /// <summary>
        /// whether the list is readonly
        /// </summary>
        public bool ReadOnly { get; set; }

        public string ParentFieldCaption { get; private set; }

        /// <summary>
        /// With the defaults, the page counts as added, has the Add favorite menu, and has no
        /// hierarchy item, open type or creation filters.
        /// </summary>
        public ListPageInfo(int index, string tagName, Page page, IList<ListItem> listItems, ListFilter filter, ListFilter filterBeforeBarcoding = null,
            IList<FilterCriteria> creationFilters = null, ChangeLogHierarchyItem hierarchyItem = null,
            bool added = true, bool isDefaultDrillDown = false, bool isReplaceNeeded = false,
            FlowFieldListOpenType? openType = null, AldeLin.ListAndCard.ListAndCardControllerBase.FavoriteMenu hasFavoriteMenu = AldeLin.ListAndCard.ListAndCardControllerBase.FavoriteMenu.Add, FavoriteId favoriteId = null, 
            string parentFieldCaption = null)
            : base(index, tagName, page, hierarchyItem, added, isDefaultDrillDown, isReplaceNeeded, openType, hasFavoriteMenu, favoriteId)
        {
            this.ListItems = listItems;
            if (listItems != null)
            {
                // A shallow snapshot taken at construction, so later adds and removes on ListItems
                // do not reach it. With null listItems it stays null.
                this.OriginalListItems = new List<ListItem>(listItems);
            }
            this.Filter = filter;
            this.FilterBeforeBarcoding = filterBeforeBarcoding;
            this.CreationFilters = creationFilters;
            this.ParentFieldCaption = parentFieldCaption;
        }

        public void ResetFilterToFilterBeforeBarcoding()
        {
            // This copies the stored filter into Filter, when there is one, and then clears it to null.
            if (this.FilterBeforeBarcoding != null)
            {
                this.Filter = this.FilterBeforeBarcoding;
            }
            this.FilterBeforeBarcoding = null;
        }

        /// <summary>
        /// Resets the page info to state that is before the PageAction is activated.
        /// </summary>
        public override void Reset()
        {
            // Makes the snapshot itself the live list, so changes made to ListItems afterwards
            // also change OriginalListItems. If the page was constructed with null items,
            // ListItems becomes null.
            this.ListItems = this.OriginalListItems;
        }

        public override string ToString()
        {
            StringBuilder result = new StringBuilder();
            result.AppendFormat("{0}, ", base.ToString());
            result.AppendLine();
            // Reads ListItems.Count, so ListItems must not be null when this runs.
            result.AppendFormat("{0}, count = {1}", this.Page.Name, this.ListItems.Count);
            return result.ToString();
        }
    }

    /// <summary>
    /// Parameters of an operation invoked by user 
    /// </summary>
    public class PageActionParams
    {
        /// <summary>
        /// Object for manipulation with page
        /// </summary>
        public PageInfosManager PageInfosManager { get; set; }

        /// <summary>
        /// To be able to display progress
        /// </summary>
        public IProgressView ProgressView { get; set; }

        /// <summary>
        /// Output of the operation
        /// </summary>
        public PageActionResult Result { get; set; }


        /// <summary>
        /// Determines whether online call was already checked for offline mode or not
        /// </summary>
        public bool IsOnlineCallChecked { get; set; }

        /// <summary>
        /// Operation was started in offline mode that was connected to Navision Server
        /// </summary>
        public bool IsStartedInConnectedOfflineMode { get; set; }


        /// <summary>
        /// Infos that were refreshed by the operation
        /// </summary>
        public List<RefreshedInfo> RefreshedInfos { get; set; }

    }

    /// <summary>
    /// Content of a result of a operation invoked by user 
    /// </summary>
    public class PageActionResult
    {

        /// <summary>
        /// Items starts empty, so every typed view below can be read before anything is added.
        /// </summary>
        public PageActionResult()
        {
            this.Items = new List<PageActionResultItem>();
        }

        /// <summary>
        /// All items that are results of an operation invoked by user
        /// </summary>
        public List<PageActionResultItem> Items { get; set; }

        /// <summary>
        /// First item that is an action (that is some real outer action should be executed)
        /// </summary>
        public PageActionResultItem FirstActionItem
        {
            get
            {
                // Null when no item is an action; the order of Items decides which action item
                // counts as first.
                return this.Items.FirstOrDefault(i => i.IsAction);
            }
        }


        /// <summary>
        /// This and each typed view below filters Items by runtime type through GetTypedItems.
        /// </summary>
        public IEnumerable<FCMessageBoxResultItem> FCMessageBoxes
        {
            get
            {
                return this.GetTypedItems<FCMessageBoxResultItem>();
            }
        }

        public IEnumerable<FCEditFieldResultItem> FCEditFields
        {
            get
            {
                return this.GetTypedItems<FCEditFieldResultItem>();
            }
        }



        public IEnumerable<UploadedFileResultItem> UploadedFiles
        {
            get
            {
                return this.GetTypedItems<UploadedFileResultItem>();
            }
        }

        public IEnumerable<DeletedFileResultItem> DeletedFiles
        {
            get
            {
                return this.GetTypedItems<DeletedFileResultItem>();
            }
        }

        public IEnumerable<FileToDisplayResultItem> FilesToDisplay
        {
            get
            {
                return this.GetTypedItems<FileToDisplayResultItem>();
            }
        }

        public IEnumerable<FileToUploadResultItem> FilesToUpload
        {
            get
            {
                return this.GetTypedItems<FileToUploadResultItem>();
            }
        }


        public IEnumerable<FileToSaveResultItem> FilesToSave
        {
            get
            {
                return this.GetTypedItems<FileToSaveResultItem>();
            }
        }

        public IEnumerable<ZplPrintingResultItem> ZplPrinting
        {
            get
            {
                return this.GetTypedItems<ZplPrintingResultItem>();
            }
        }

        public IEnumerable<ToastResultItem> ToastMessages
        {
            get
            {
                return this.GetTypedItems<ToastResultItem>();
            }
        }


        public IEnumerable<LookupListResultItem> LookupListResults
        {
            get
            {
                return this.GetTypedItems<LookupListResultItem>();
            }
        }

        public IEnumerable<MessageBoxResultItem> MessagesBoxes
        {
            get
            {
                return this.GetTypedItems<MessageBoxResultItem>();
            }
        }

        public IEnumerable<StageManipulationResultItem> WorkflowManipulations
        {
            get
            {
                return this.GetTypedItems<StageManipulationResultItem>();
            }
        }


        /// <summary>
        /// Keeps the items of type T in their original order, and asking for PageActionResultItem
        /// returns them all. The query is deferred, so it reads Items only when enumerated: items
        /// added later are included, and changing Items while enumerating throws.
        /// </summary>
        public IEnumerable<T> GetTypedItems<T>()
        {
            return
                this.Items.Where(i => i is T)
                    .Cast<T>();
        }
    }

    /// <summary>
    /// Item in collection of results of an operation invoked by user 
    /// </summary>
    public abstract class PageActionResultItem
    {
        /// <summary>
        /// Stores the card page the item belongs to; MessageBoxResultItem.appendText can replace it
        /// later.
        /// </summary>
        public PageActionResultItem(CardPageInfo cardPageInfo)
        {
            this.CardPageInfo = cardPageInfo;
        }

        /// <summary>
        /// Whether the item is an action (that is some real outer action should be executed)
        /// </summary>
        public abstract bool IsAction { get; }

        public CardPageInfo CardPageInfo { get; protected set; }

    }

    /// <summary>
    /// Not an action. ForceToShow stays false unless the three-argument constructor is used.
    /// </summary>
    public class ToastResultItem : PageActionResultItem
    {
        public string Text { get; private set; }

        public bool ForceToShow { get; private set; }

        public override bool IsAction { get { return false; } }

        public ToastResultItem(CardPageInfo cardPageInfo, string text)
            : base(cardPageInfo)
        {
            this.Text = text;
        }

        public ToastResultItem(CardPageInfo cardPageInfo, string text, bool forceToShow)
            : base(cardPageInfo)
        {
            this.Text = text;
            this.ForceToShow = forceToShow;
        }
    }

    /// <summary>
    /// Not an action; it carries only a success flag.
    /// </summary>
    public class SoundNotificationResultItem : PageActionResultItem
    {
        public bool IsSuccess { get; private set; }

        public override bool IsAction { get { return false; } }

        public SoundNotificationResultItem(CardPageInfo cardPageInfo, bool isSuccess)
            : base(cardPageInfo)
        {
            this.IsSuccess = isSuccess;
        }
    }


    /// <summary>
    /// An action item for a file to display. The constructor without a title passes null for Title.
    /// </summary>
    public class FileToDisplayResultItem : PageActionResultItem
    {
        public FileToDisplayType Type { get; private set; }

        public string Path { get; private set; }

        public string Title { get; private set; }

        public bool IsGenerated { get; private set; }

        public override bool IsAction { get { return true; } }

        public FileToDisplayResultItem(CardPageInfo cardPageInfo, FileToDisplayType type, string path, bool isGenerated = false)
            : this(cardPageInfo, type, path, null, isGenerated)
        {
        }

        public FileToDisplayResultItem(CardPageInfo cardPageInfo, FileToDisplayType type, string path, string title, bool isGenerated = false)
            : base(cardPageInfo)
        {
            this.Type = type;
            this.Path = path;
            this.Title = title;
            this.IsGenerated = isGenerated;
        }
    }

    /// <summary>
    /// An action item that carries the content to save and the name to save it under.
    /// </summary>
    public class FileToSaveResultItem : PageActionResultItem
    {
        public string Content { get; private set; }

        public string Name { get; private set; }

        public override bool IsAction { get { return true; } }

        public FileToSaveResultItem(CardPageInfo cardPageInfo, string content, string name)
            : base(cardPageInfo)
        {
            this.Content = content;
            this.Name = name;
        }
    }

    /// <summary>
    /// An action item for uploading a file into a field, with a flag for whether the camera is the
    /// source.
    /// </summary>
    public class FileToUploadResultItem : PageActionResultItem
    {
        public Field Field { get; private set; }

        public bool ByCamera { get; private set; }

        public override bool IsAction { get { return true; } }


        public FileToUploadResultItem(CardPageInfo cardPageInfo, Field field, bool byCamera)
            : base(cardPageInfo)
        {
            this.Field = field;
            this.ByCamera = byCamera;
        }
    }

    /// <summary>
    /// An action item that names the field whose file was deleted.
    /// </summary>
    public class DeletedFileResultItem : PageActionResultItem
    {
        public Field Field { get; private set; }

        public override bool IsAction { get { return true; } }


        public DeletedFileResultItem(CardPageInfo cardPageInfo, Field field)
            : base(cardPageInfo)
        {
            this.Field = field;
        }
    }


    /// <summary>
    /// An action item with the field and the path of the uploaded file.
    /// </summary>
    public class UploadedFileResultItem : PageActionResultItem
    {
        public Field Field { get; private set; }

        public string Path { get; private set; }

        public override bool IsAction { get { return true; } }


        public UploadedFileResultItem(CardPageInfo cardPageInfo, Field field, string path)
            : base(cardPageInfo)
        {
            this.Field = field;
            this.Path = path;
        }
    }

    /// <summary>
    /// FCMsgBox and Buttons are not set by the constructor; they stay null until assigned.
    /// </summary>
    public class FCMessageBoxResultItem : PageActionResultItem
    {

        public FCMessageBoxResultItem(CardPageInfo cardPageInfo)
            : base(cardPageInfo)
        {
        }

        public FCMessageBox FCMsgBox { get; set; }
        public IList<ModalDialogButton> Buttons { get; set; }

        public override bool IsAction { get { return true; } }
    }

    /// <summary>
    /// An action item that names the field to edit.
    /// </summary>
    public class FCEditFieldResultItem : PageActionResultItem
    {
        public Field Field { get; private set; }

        public override bool IsAction { get { return true; } }


        public FCEditFieldResultItem(CardPageInfo cardPageInfo, Field field)
            : base(cardPageInfo)
        {
            this.Field = field;
        }
    }

    /// <summary>
    /// FromOnClose stays false unless the four-argument constructor is used.
    /// </summary>
    public class MessageBoxResultItem : PageActionResultItem
    {
        public string Title { get; private set; }

        public string Text { get; private set; }

        public bool FromOnClose { get; private set; }

        public override bool IsAction { get { return true; } }

        public MessageBoxResultItem(CardPageInfo cardPageInfo, string title, string text)
            : base(cardPageInfo)
        {
            this.Title = title;
            this.Text = text;
        }

        public MessageBoxResultItem(CardPageInfo cardPageInfo, string title, string text, bool fromOnClose)
            : this(cardPageInfo, title, text)
        {
            this.FromOnClose = fromOnClose;
        }

        /// <summary>
        /// Adds the text on a new line after the existing text and moves the item to the given card
        /// page. For example, A appended with B becomes A, a line break, then B. If Text was null,
        /// the result starts with the line break.
        /// </summary>
        public void appendText(CardPageInfo cardPageInfo, string text)
        {
            this.CardPageInfo = cardPageInfo;
            this.Text = new StringBuilder(this.Text).AppendLine().Append(text).ToString();
        }
    }

    /// <summary>
    /// An action item that wraps a lookup list result.
    /// </summary>
    public class LookupListResultItem : PageActionResultItem
    {
        public LookupListResult LookupListResult { get; set; }

        public override bool IsAction { get { return true; } }

        public LookupListResultItem(CardPageInfo cardPageInfo, LookupListResult lookupListResult)
            : base(cardPageInfo)
        {
            this.LookupListResult = lookupListResult;
        }
    }
    /// <summary>
    /// An action item with a file path, a printer name and a generated flag.
    /// </summary>
    public class ZplPrintingResultItem : PageActionResultItem
    {
        public string Path { get; private set; }

        public bool IsGenerated { get; private set; }

        public string PrinterName { get; private set; }

        public override bool IsAction { get { return true; } }

        public ZplPrintingResultItem(CardPageInfo cardPageInfo, string path, string printerName, bool isGenerated)
            : base(cardPageInfo)
        {
            this.Path = path;
            this.IsGenerated = isGenerated;
            this.PrinterName = printerName;
        }
    }

    /// <summary>
    /// Not an action. Each constructor sets either StageCategoryCode or Field and leaves the other
    /// null.
    /// </summary>
    public class StageManipulationResultItem : PageActionResultItem
    {
        public Field Field { get; private set; }

        public StageManipulationType Type { get; private set; }

        public string StageCategoryCode { get; private set; }

        public override bool IsAction { get { return false; } }

        public StageManipulationResultItem(CardPageInfo cardPageInfo, string stageCategoryCode, StageManipulationType type)
            : base(cardPageInfo)
        {
            this.StageCategoryCode = stageCategoryCode;
            this.Type = type;
        }

        public StageManipulationResultItem(CardPageInfo cardPageInfo, Field field, StageManipulationType type)
            : base(cardPageInfo)
        {
            this.Field = field;
            this.Type = type;
        }
    }



    /// <summary>
    /// Carries no message or data; only its type tells it apart when caught.
    /// </summary>
    public class OnlineCallCanceledException : Exception
    {
        public OnlineCallCanceledException()
        {
        }
    }

    /// <summary>
    /// Records what an operation refreshed: either a whole page info, or a card with its field,
    /// relation and drill-down flag. Whichever constructor is used, the properties it does not set
    /// stay null or false.
    /// </summary>
    public class RefreshedInfo
    {
        public RefreshedInfo(PageInfo pageInfo)
        {
            this.PageInfo = pageInfo;
        }

        public RefreshedInfo(Card.Card card, bool isDrillDownCard, Field field, Relation relation)
        {
            this.Card = card;
            this.IsDrillDownCard = isDrillDownCard;
            this.Relation = relation;
            this.Field = field;
        }

        public PageInfo PageInfo { get; private set; }

        public Card.Card Card { get; private set; }

        public bool IsDrillDownCard { get; private set; }

        public Field Field { get; private set; }

        public Relation Relation { get; private set; }

    }
}
