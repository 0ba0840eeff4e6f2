using System.Collections.Generic;
using AldeLin.Card;
using AldeLin.Database;
using AldeLin.Model;

namespace AldeLin.Offline
{
    /// <summary>
    /// Used in OfflineCardCache, offline cards
    /// hold information about modifications/inserts throughout the
    /// parent tree. To easily update affected cards, CardCacheEntry
    /// exists. CardCacheEntry contains modification flags and respective 
    /// filters to match offline parent cards with variety of filters.
    /// <para/>
    /// Example1.: Card on Delivery Header page was updated. Modified field is Sell-To Customer Number.
    /// We create CardCacheEntry holding Modification.Type.Update flag and filter for 
    /// Delivery Header's child Delivery Header Line page with filter Sell-To Customer No. = Modified value.
    /// Note: we add PKFilters later when we know the particular key of affected card.
    /// <para/>
    /// Example2.: Card on Delivery Header page was deleted. CardCacheEntry contains 
    /// Modification.Type.Delete and filter 'Document No = Deleted Document No'. Filter would be used in case 
    /// Header's line (child) are pending operations and they have to be deleted as well.
    /// </summary>
    public class CardCacheEntry
    {
        /// <summary>
        /// A single entry can carry several modification types for the same parent card.
        /// </summary>
        public List<CardModificationType> ModificationTypes { get; set; } // Modification types applied to parent card
        public List<IEnumerable<FilterCriteria>> Filters { get; private set; } // Filters part of offile card parent tree lookup
        public Card.Card Card { get; set; } // Current card key (primary key, temporary offline key OR offline card id)
        public ChangeLogHierarchyItem HierarchyItem { get; set; } // Generated card item for parent tree enumeration
        /// <summary>
        /// Set only in the constructor, so an entry cannot switch between root and non-root later.
        /// </summary>
        public bool IsRoot { get; private set; } // Is current entry offline root card (in such case we need to 
        // call different NAV method on Refresh)

        public CardCacheEntry(bool isRoot)
        {
            // Both lists start empty, never null. Filters can only be added to, never replaced,
            // because its setter is private.
            ModificationTypes = new List<CardModificationType>();
            Filters = new List<IEnumerable<FilterCriteria>>();
            IsRoot = isRoot;
        }
    }
}
