/*
 * Builds and queries chains of ChangeLogHierarchyItem nodes, each linked to its parent through
 * ParentHierarchy, running from the innermost card up to the root. CalculateHierarchyItem turns a
 * JavaScript change-log item into a chain positioned under its parent card. On the way it loads an
 * offline parent card into the CardCache when needed and adds a list node for flow-field lists.
 * The Find, IsParentCard and GetParentCards methods walk the same chain upward.
 * CalculateFullChainId flattens a whole chain into one string made of separator-delimited
 * segments.
 */
using System.Collections.Generic;
using System.Text;
using AldeLin.Model.Configuration;
using AldeLin.Offline;

// ReSharper disable once CheckNamespace
namespace AldeLin.Card
{
    public static class HierarchyItemHelper
    {
        /// <summary>
        /// Written before every field of a chain segment, so empty fields still keep their position
        /// in the resulting string.
        /// </summary>
        private const string CHAIN_SEPARATOR = "@#%$_";

        /// <summary>
        /// Creates a node for a card reached through a given field and relation, hanging below
        /// parentHierarchyItem.
        /// </summary>
        public static ChangeLogHierarchyItem CreateCardHierarchyItem(Card card, Relation relation, Field field, ChangeLogHierarchyItem parentHierarchyItem)
        {
            var cardHierarchyItem = new ChangeLogHierarchyItem
                                        {
                                            ParentHierarchy = parentHierarchyItem,
                                            PageName = card.Page.Name,
                                            UnifiedCardId = card.UnifiedCardId,
                                            FieldName = field.Name,
                                            RelationNo = relation.No
                                        };
            return cardHierarchyItem;
        }

        /// <summary>
        /// Returns null when the change-log item names no parent page. Otherwise it returns a node
        /// for the parent card, set on the parent field and relation, or a list node one level
        /// below it for flow-field lists. Throws when the parent card is online and not already in
        /// the cache.
        /// </summary>
        public static ChangeLogHierarchyItem CalculateHierarchyItem(CardCache cardCache, UnifiedCardId rootId, UnifiedCardId actualId, JSChangeLogItem jsChangeLogItem, ChangeLogHierarchyItem currentHierarchyItem)
        {
            if (string.IsNullOrEmpty(jsChangeLogItem.ParentPageName))
            {
                return null;
            }

            // A node for the root card is put on top of the current chain before searching, so the
            // root card itself can also be found as the parent.
            ChangeLogHierarchyItem parentHierarchy = new ChangeLogHierarchyItem
            {
                ParentHierarchy = currentHierarchyItem,
                PageName = rootId.PageName,
                UnifiedCardId = rootId
            };

            ChangeLogHierarchyItem existingHierarchyItem = FindHierarchyItemInHierarchy(jsChangeLogItem, parentHierarchy);

            UnifiedCardId parentCardId = new UnifiedCardId(jsChangeLogItem, true, SessionManager.Instance.Configuration.GetPageByName(jsChangeLogItem.ParentPageName).IsOffline);

            // If the parent card already occurs in the chain, the new node takes that node's place
            // by reusing its ParentHierarchy, so the same card is not listed twice; otherwise it
            // sits under the root node.
            ChangeLogHierarchyItem hierarchyItem = new ChangeLogHierarchyItem { ParentHierarchy = existingHierarchyItem != null ? existingHierarchyItem.ParentHierarchy : parentHierarchy, PageName = parentCardId.PageName, UnifiedCardId = parentCardId };

            // Offline parent cards can be fetched locally and cached with the new node; online
            // ones cannot be loaded here and must already be in the cache.
            if (!cardCache.Contains(parentCardId))
            {
                if (parentCardId.IsOffline)
                {
                    Card card = new CardDownloader().Load(
                        new CardLoadParam(parentCardId.PageName, parentCardId.CardId) { FillRelatedVisibleValues = false, NotDeletedOnly = true }).Current.Card;

                    cardCache.Add(card, hierarchyItem);
                }
                else
                {
                    throw new System.Exception("CardCache does not contain online parent card: " + parentCardId.PageName +
                                               " - " + parentCardId.Key);
                }
            }

            CardItem parentFieldCardItem = cardCache.Get(parentCardId).Card.GetCardItemByField(jsChangeLogItem.ParentFieldName);

            HierarchyType parentHierarchyType = CardHierarchyBuilder.GetHierarchyType(parentFieldCardItem);

            hierarchyItem.FieldName = jsChangeLogItem.ParentFieldName;
            // RelationNo is 0 when the parent field has no relation.
            hierarchyItem.RelationNo = parentFieldCardItem.Relation != null ? parentFieldCardItem.Relation.No : 0;
            // For a flow-field list, an extra node carrying only the list page name of the actual
            // card is returned below the parent node.
            if (parentHierarchyType == HierarchyType.FlowFieldList)
            {
                return new ChangeLogHierarchyItem { ParentHierarchy = hierarchyItem, ListPageName = actualId.PageName };
            }
            else
            {
                return hierarchyItem;
            }
        }

        /// <summary>
        /// Walks upward recursively and returns the first node with a page name whose card id
        /// equals the one built from the change-log item, or null at the end of the chain.
        /// </summary>
        private static ChangeLogHierarchyItem FindHierarchyItemInHierarchy(JSChangeLogItem jsChangeLogItem, ChangeLogHierarchyItem hierarchyItem)
        {
            if (hierarchyItem == null)
            {
                return null;
            }
            if (!string.IsNullOrEmpty(hierarchyItem.PageName) && hierarchyItem.UnifiedCardId == new UnifiedCardId(jsChangeLogItem, true, true))
            {
                return hierarchyItem;
            }
            return FindHierarchyItemInHierarchy(jsChangeLogItem, hierarchyItem.ParentHierarchy);
        }

        /// <summary>
        /// First finds the node for the given card, then returns the nearest node above it that has
        /// a field name. If the card is absent or no such ancestor exists, it falls back to the
        /// first node with a field name counted from the start, which may be the start node itself.
        /// Returns null when no node has a field name.
        /// </summary>
        public static ChangeLogHierarchyItem FindParentCardHierarchyItem(Card card, ChangeLogHierarchyItem hierarchyItem)
        {
            if (hierarchyItem == null)
            {
                return null;
            }

            ChangeLogHierarchyItem correctParentHierarchy = null;
            for (ChangeLogHierarchyItem itemHierarchy = hierarchyItem; itemHierarchy != null; itemHierarchy = itemHierarchy.ParentHierarchy)
            {
                if (correctParentHierarchy == null)
                {
                    if (itemHierarchy.UnifiedCardId == card.UnifiedCardId)
                    {
                        correctParentHierarchy = itemHierarchy;
                    }
                }
                else if (itemHierarchy.FieldName != null)
                {
                    return itemHierarchy;
                }
            }

            for (ChangeLogHierarchyItem itemHierarchy = hierarchyItem; itemHierarchy != null; itemHierarchy = itemHierarchy.ParentHierarchy)
            {
                if (itemHierarchy.FieldName != null)
                {
                    return itemHierarchy;
                }
            }
            return null;
        }

        /// <summary>
        /// True when any node in the chain, including the starting one, refers to the given card.
        /// </summary>
        public static bool IsParentCard(Card card, ChangeLogHierarchyItem hierarchyItem)
        {
            if (hierarchyItem == null)
            {
                return false;
            }

            for (ChangeLogHierarchyItem itemHierarchy = hierarchyItem; itemHierarchy != null; itemHierarchy = itemHierarchy.ParentHierarchy)
            {
                if (itemHierarchy.UnifiedCardId == card.UnifiedCardId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Collects card ids from the given node up to the root, innermost first. Nodes without a
        /// page name, such as list-only nodes, are skipped, and a null chain gives an empty list.
        /// </summary>
        public static IList<UnifiedCardId> GetParentCards(ChangeLogHierarchyItem hierarchyItem)
        {
            var result = new List<UnifiedCardId>();

            if (hierarchyItem == null)
            {
                return result;
            }

            for (ChangeLogHierarchyItem itemHierarchy = hierarchyItem; itemHierarchy != null; itemHierarchy = itemHierarchy.ParentHierarchy)
            {
                if (itemHierarchy.PageName != null)
                {
                    result.Add(itemHierarchy.UnifiedCardId);
                }
            }
            return result;
        }

        /// <summary>
        /// Concatenates the segment of the given node and then of each ancestor up to the root. The
        /// node must not be null.
        /// </summary>
        public static string CalculateFullChainId(ChangeLogHierarchyItem hierarchyItem)
        {
            StringBuilder sb = new StringBuilder(CalculateChainId(hierarchyItem));
            for (ChangeLogHierarchyItem itemHierarchy = hierarchyItem.ParentHierarchy; itemHierarchy != null; itemHierarchy = itemHierarchy.ParentHierarchy)
            {
                sb.Append(CalculateChainId(itemHierarchy));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Example: CardId 12, page "Customer", no list page, field "Orders", relation 3 gives
        /// "@#%$_12@#%$_Customer@#%$_@#%$_Orders@#%$_3". Without a CardId, the key passed through
        /// Card.RemoveVersionFromKey is used instead.
        /// </summary>
        private static string CalculateChainId(ChangeLogHierarchyItem hierarchyItem)
        {
            StringBuilder sb = new StringBuilder(CHAIN_SEPARATOR);

            if (hierarchyItem.UnifiedCardId != null)
            {
                if (hierarchyItem.UnifiedCardId.CardId != null)
                {
                    sb.Append(hierarchyItem.UnifiedCardId.CardId.Value);
                }
                else
                {
                    sb.Append(Card.RemoveVersionFromKey(hierarchyItem.UnifiedCardId.Key));
                }
            }
            sb.Append(CHAIN_SEPARATOR);
            if (hierarchyItem.PageName != null)
            {
                sb.Append(hierarchyItem.PageName);
            }
            sb.Append(CHAIN_SEPARATOR);
            if (hierarchyItem.ListPageName != null)
            {
                sb.Append(hierarchyItem.ListPageName);
            }
            sb.Append(CHAIN_SEPARATOR);
            if (hierarchyItem.FieldName != null)
            {
                sb.Append(hierarchyItem.FieldName);
            }
            sb.Append(CHAIN_SEPARATOR);
            sb.Append(hierarchyItem.RelationNo);
            return sb.ToString();
        }
    }
}
