/*
 * Builds display-ready change log entries for one upload state. It reads change log rows from the
 * database, attaches each entry's parent hierarchy chain, loads the card the entry refers to, and
 * computes a title line and a change-summary line. LoadChangeLogItems fills every item and shares
 * one card dictionary across them, so each card is loaded at most once per call.
 * LoadChangeLogItemsWithoutModifiedValues only attaches hierarchy and leaves the text to a later
 * FillVisibleChangeLogItem call. CreateFirstLine and CreateSecondLine choose the text per CLType
 * and throw for types they do not handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AldeLin.Card;
using AldeLin.Database;
using AldeLin.Model.Configuration;
using AldeLin.Offline;
using AldeLin.Resources.Strings;
using AldeLin.WebService;
using AldeLin.WebService.Exceptions;
using AldeLin.List;

namespace AldeLin.Synchronization
{
    /// <summary>
    /// Holds no fields; every method reads configuration and data through SessionManager.Instance.
    /// </summary>
    public class ChangeLogItemLoader
    {
        /// <summary>
        /// Loads the change log items.
        /// </summary>
        /// <param name="uploadNeededType">Type of the upload needed.</param>
        /// <returns></returns>
        public IList<VisibleChangeLogItem> LoadChangeLogItems(UploadNeededType uploadNeededType)
        {
            // Each row comes paired with its hierarchy item, so FillVisibleChangeLogItem can use
            // that item instead of querying the hierarchy per entry.
            IList<KeyValuePair<ChangeLogItem, ChangeLogHierarchyItem>> changeLogItemsWithHierarchy =
                SessionManager.Instance.DatabaseManager.GetChangeLogItemsWithHierarchy(uploadNeededType);
            List<VisibleChangeLogItem> changeLogItems = new List<VisibleChangeLogItem>(changeLogItemsWithHierarchy.Count);
            // Card cache for this call, keyed by UnifiedCardId. It holds the loaded card, or null
            // when loading threw CardNotFoundException, so several entries on the same card
            // trigger one load.
            Dictionary<UnifiedCardId,Card.Card> cards = new Dictionary<UnifiedCardId, Card.Card>();
            foreach (KeyValuePair<ChangeLogItem,ChangeLogHierarchyItem> changeLogItemWithHierarchy in changeLogItemsWithHierarchy)
            {
                VisibleChangeLogItem visibleChangeLogItem = new VisibleChangeLogItem(changeLogItemWithHierarchy.Key);
                FillVisibleChangeLogItem(visibleChangeLogItem, changeLogItemWithHierarchy.Value, cards, false);
                // Set even when FillVisibleChangeLogItem returned early because the card was not
                // found, in which case FirstLine and SecondLine keep their previous values.
                visibleChangeLogItem.Filled = true;
                changeLogItems.Add(visibleChangeLogItem);
            }
            return changeLogItems;
        }

        public IList<VisibleChangeLogItem> LoadChangeLogItemsWithoutModifiedValues(UploadNeededType uploadNeededType)
        {
            // Unlike LoadChangeLogItems, no card is loaded and FirstLine/SecondLine are not
            // computed here; callers use FillVisibleChangeLogItem for that.
            IList<ChangeLogItem> changeLogItems = SessionManager.Instance.DatabaseManager.GetChangeLogItems(uploadNeededType, false);
            List<VisibleChangeLogItem> visibleChangeLogItems = new List<VisibleChangeLogItem>(changeLogItems.Count);
            foreach (ChangeLogItem ci in changeLogItems)
            {
                VisibleChangeLogItem vci = new VisibleChangeLogItem(ci);
                // A negative HierarchyId is treated as having no hierarchy, so ParentHierarchy is
                // left unset.
                if (vci.HierarchyId >= 0)
                {
                    vci.ParentHierarchy = SessionManager.Instance.DatabaseManager.GetHierarchyItems(vci.HierarchyId);
                }
                visibleChangeLogItems.Add(vci);
            }
            return visibleChangeLogItems;
        }

        /// <summary>
        /// Single-item variant without a card cache: the hierarchy is looked up in the database if
        /// needed, and the card is loaded on every call.
        /// </summary>
        public void FillVisibleChangeLogItem(VisibleChangeLogItem visibleChangeLogItem, bool forceFillFirstSecondLine)
        {
            FillVisibleChangeLogItem(visibleChangeLogItem, null, null, forceFillFirstSecondLine);
        }

        /// <summary>
        /// Order is hierarchy, then card, then the two text lines. It returns early without
        /// touching the lines when the card cannot be found.
        /// </summary>
        public void FillVisibleChangeLogItem(VisibleChangeLogItem visibleChangeLogItem, ChangeLogHierarchyItem hierachyItem,
            IDictionary<UnifiedCardId, Card.Card> cards, bool forceFillFirstSecondLine)
        {
            // load parent hierarchy items
            if (visibleChangeLogItem.HierarchyId >= 0 && visibleChangeLogItem.ParentHierarchy == null)
            {
                // An existing ParentHierarchy is never overwritten; the database lookup happens
                // only when the caller supplied no hierarchy item.
                if (hierachyItem == null)
                {
                    visibleChangeLogItem.ParentHierarchy = SessionManager.Instance.DatabaseManager.GetHierarchyItems(visibleChangeLogItem.HierarchyId);
                }
                else
                {
                    visibleChangeLogItem.ParentHierarchy = hierachyItem;
                }
            }

            Page page = SessionManager.Instance.Configuration.GetPageByName(visibleChangeLogItem.PageName);
            Card.Card card = null;
            UnifiedCardId unifiedCardId = null;
            // cardTaken separates "cached as not found" (key present, value null) from "not cached
            // yet" (key absent).
            bool cardTaken = false;
            if (cards != null)
            {
                unifiedCardId = new UnifiedCardId(visibleChangeLogItem);
                cardTaken = cards.TryGetValue(unifiedCardId, out card);
            }
            if (card==null)
            {
                // A null cached under this id means an earlier entry already failed to load this
                // card, so the load is not retried.
                if (cardTaken)
                {
                    return;
                }
                try
                {
                    // Any exception other than CardNotFoundException propagates to the caller and
                    // stops the whole LoadChangeLogItems loop.
                    card = new CardDownloader().Load(new CardLoadParam(page, visibleChangeLogItem.CardId)).Current.Card;
                    if (cards != null)
                    {
                        cards[unifiedCardId] = card;        
                    }
                    
                }
                catch (CardNotFoundException)
                {
                    if (cards != null)
                    {
                        // Records the miss so that later entries with the same UnifiedCardId
                        // return at the cardTaken check without another load.
                        cards[unifiedCardId]=null;    
                    }
                    return;
                }
            }
            
            // Existing lines are kept unless forced or either line is empty, and both lines are
            // then recomputed together.
            if (forceFillFirstSecondLine || string.IsNullOrEmpty(visibleChangeLogItem.FirstLine) || string.IsNullOrEmpty(visibleChangeLogItem.SecondLine))
            {
                visibleChangeLogItem.FirstLine = CreateFirstLine(card, visibleChangeLogItem.ParentHierarchy, visibleChangeLogItem.Type);
                visibleChangeLogItem.SecondLine = CreateSecondLine(page, visibleChangeLogItem.ModifiedValues, visibleChangeLogItem.Type);
            }
        }

        /// <summary>
        /// Creation entries with no parent hierarchy get the page's list title without a card, and
        /// other creations get a list title built from the card. The remaining handled types use
        /// the card title. card must be non-null, since card.Page is read in every branch.
        /// </summary>
        public static string CreateFirstLine(Card.Card card, ChangeLogHierarchyItem parentHierarchy, CLType type)
        {
            if (type == CLType.Creation)
            {
                if (parentHierarchy == null)
                {
                    return ListTitleHelper.GetTitle(card.Page, null);
                }
                else
                {
                    return GetTitle(card.Page, card, true);
                }
            }
            else if (type == CLType.Deletion || type == CLType.Update || type == CLType.FunctionCall ||
                     type == CLType.BlobUpload || type == CLType.BlobDeletion || type == CLType.OnOpen ||
                     type == CLType.OnClose)
            {
                return GetTitle(card.Page, card, false);
            }
            throw new Exception("First line calculation: unhandled changelog type = " + type);
        }

        /// <summary>
        /// For Update, each modified value marked IsUploadNeeded yields one "caption : old -&gt;
        /// new" line. For example, two values give "Name : A -&gt; B", a newline, then "City : X
        /// -&gt; Y", with no trailing newline; null values print as empty.
        /// </summary>
        public static string CreateSecondLine(Page page, IList<ChangeLogModifiedValue> modifiedValues, CLType type)
        {
            if (type == CLType.Creation)
            {
                return string.Format(Strings.CHANGE_LOG_ITEM_CREATE_SECOND_LINE, page.LocalizedName);
            }
            else if (type == CLType.Deletion)
            {
                return string.Format(Strings.CHANGE_LOG_ITEM_DELETE_SECOND_LINE, page.LocalizedName);
            }
            else if (type == CLType.Update)
            {
                StringBuilder sb = new StringBuilder();
                IList<ChangeLogModifiedValue> uploadNeededValues = modifiedValues.Where(mv => mv.IsUploadNeeded).ToList();
                for (int i = 0; i < uploadNeededValues.Count; i++)
                {
                    ChangeLogModifiedValue modifiedValue = uploadNeededValues[i];
                    if (modifiedValue.IsUploadNeeded)
                    {
                        // The field's LocalizedName is used only as the caption fallback when
                        // FieldCaption is null.
                        Model.Configuration.Field field = page.GetFieldByName(modifiedValue.FieldName);
                        sb.AppendFormat("{0} : {1} -> {2}", modifiedValue.FieldCaption ?? field.LocalizedName,
                                        modifiedValue.OriginalVisibleValue == null
                                            ? string.Empty
                                            : modifiedValue.OriginalVisibleValue,
                                        modifiedValue.NewVisibleValue == null
                                            ? string.Empty
                                            : modifiedValue.NewVisibleValue);
                        // The line break goes between entries only, never after the last one.
                        if (i < uploadNeededValues.Count - 1)
                        {
                            sb.AppendLine();
                        }
                    }
                }
                return sb.ToString();
            }
            else if (type == CLType.FunctionCall)
            {
                // FunctionCall, BlobUpload and BlobDeletion read only the first modified value, so
                // the list must contain at least one.
                ChangeLogModifiedValue modifiedValue = modifiedValues[0];
                Model.Configuration.Field field = page.GetFieldByName(modifiedValue.FieldName);
                return string.Format(Strings.CHANGE_LOG_ITEM_FUNCTION_PREFIX, modifiedValue.FieldCaption ?? field.LocalizedName);
            }
            else if (type == CLType.BlobUpload)
            {
                ChangeLogModifiedValue modifiedValue = modifiedValues[0];
                Model.Configuration.Field field = page.GetFieldByName(modifiedValue.FieldName);
                return string.Format(Strings.CHANGE_LOG_ITEM_IMAGE_PREFIX, modifiedValue.FieldCaption ?? field.LocalizedName);
            }
            else if (type == CLType.BlobDeletion)
            {
                ChangeLogModifiedValue modifiedValue = modifiedValues[0];
                Model.Configuration.Field field = page.GetFieldByName(modifiedValue.FieldName);
                // Reuses the delete format, but with the field caption where Deletion uses the
                // page name.
                return string.Format(Strings.CHANGE_LOG_ITEM_DELETE_SECOND_LINE, modifiedValue.FieldCaption ?? field.LocalizedName);
            }
            else if (type == CLType.OnOpen)
            {
                // OnOpen and OnClose take the function name from the page configuration;
                // modifiedValues is not read.
                return string.Format(Strings.CHANGE_LOG_ITEM_FUNCTION_PREFIX, page.OnOpenFunctionName);
            }
            else if (type == CLType.OnClose)
            {
                return string.Format(Strings.CHANGE_LOG_ITEM_FUNCTION_PREFIX, page.OnCloseFunctionName);
            }
            throw new Exception("Second line calculation: unhandled changelog type = " + type);
        }

        /// <summary>
        /// isCreation picks ListTitleHelper over CardTitleHelper, and a null card falls back to the
        /// page-only overloads.
        /// </summary>
        private static string GetTitle(Page page, Card.Card card, bool isCreation)
        {
            if (isCreation)
            {
                if (card == null)
                {
                    return ListTitleHelper.GetTitle(page, null);
                }
                else
                {
                    return ListTitleHelper.GetTitle(page, card, null);
                }
            }
            else
            {
                if (card == null)
                {
                    return CardTitleHelper.GetTitle(page);
                }
                else
                {
                    return CardTitleHelper.GetTitle(card);
                }
            }
        }
   }
}
