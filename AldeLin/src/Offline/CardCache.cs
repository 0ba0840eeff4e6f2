/*
 * Keeps cards in memory for offline hierarchy building, in two tables: one keyed by card identity,
 * and one grouped by page name and keyed by the filter set that found the card. Add either merges
 * into an existing entry or creates a new one. When filters are given, Add records them on the
 * entry and in the page's filter table, so a later lookup by page and filters returns the same
 * card. Both tables point at the same CardCacheEntry objects, so Remove and Clear update both, and
 * GetRoot needs a root entry to have been added first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using AldeLin.Card;
using AldeLin.Database;
using AldeLin.Model;
using AldeLin.Model.Configuration;

namespace AldeLin.Offline
{
    public class CardCache
    {
        // Key == AldeLin Web Service card key
        private Dictionary<UnifiedCardId, CardCacheEntry> _Cache = new Dictionary<UnifiedCardId, CardCacheEntry>();

        // Keep mapping with filter distributed in groups
        // whereby group belongs to cache by page
        //
        // Page Name
        //      [ filter criterias ]
        //          card
        //      [ filter criterias ]
        //          card
        // Page Name
        //      [ filter criterias ]
        //          card        
        //      [ filter criterias ]
        //          card
        //      [ filter criterias ]
        //          card

        private Dictionary<string, Dictionary<IEnumerable<FilterCriteria>, CardCacheEntry>> _CacheByFilters =
            new Dictionary<string, Dictionary<IEnumerable<FilterCriteria>, CardCacheEntry>>();
        
        /// <summary>
        /// The convenience overloads below forward to the five-argument Add. They pass empty arrays
        /// for missing modification types and filters, so the main Add can call Count on
        /// modificationTypes without a null check.
        /// </summary>
        public CardCacheEntry Add(Card.Card card, ChangeLogHierarchyItem hierarchyItem)
        {
            return Add(card, hierarchyItem, new CardModificationType[0], new FilterCriteria[0], false);
        }

        public CardCacheEntry Add(Card.Card card, ChangeLogHierarchyItem hierarchyItem, bool isRoot)
        {
            return Add(card, hierarchyItem, new CardModificationType[0], new FilterCriteria[0], isRoot);
        }

        public CardCacheEntry Add(Card.Card card, ChangeLogHierarchyItem hierarchyItem, IEnumerable<FilterCriteria> filters)
        {
            return Add(card, hierarchyItem, new CardModificationType[0], filters, false);
        }

        public CardCacheEntry Add(Card.Card card, ChangeLogHierarchyItem hierarchyItem, IList<CardModificationType> modificationTypes, bool isRoot)
        {
            return Add(card, hierarchyItem, modificationTypes, new FilterCriteria[0], isRoot);
        }

        public CardCacheEntry Add(Card.Card card, ChangeLogHierarchyItem hierarchyItem, CardModificationType modificationType)
        {
            return Add(card, hierarchyItem, new CardModificationType[]{modificationType}, new FilterCriteria[0], false);
        }

        /// <summary>
        /// For a card that is already cached, this first drops each stored filter set whose fields
        /// now hold a different modified value in the new card, because that filter would no longer
        /// find this card. For example, a set filtering on field X stays only if X's modified value
        /// is equal in the old and new card.
        /// </summary>
        public CardCacheEntry Add(Card.Card card, ChangeLogHierarchyItem hierarchyItem, IList<CardModificationType> modificationTypes, IEnumerable<FilterCriteria> filters, bool isRoot)
        {
            UnifiedCardId cardId = new UnifiedCardId(card);
            bool hasFilters = filters != null && filters.Count() > 0;
            CardCacheEntry entry = Get(cardId);
            if (entry != null)
            {
                // Iterates backwards so that RemoveAt(i) does not shift filter sets still to be
                // visited. The break leaves the inner loop as soon as a set has been removed.
                for (int i = entry.Filters.Count - 1; i >= 0; i--)
                {
                    var cachedFilters = entry.Filters[i];
                    foreach (var f in cachedFilters)
                    {
                        var cachedCardItem = entry.Card.GetCardItemByField(f.Field);
                        var cardItem = card.GetCardItemByField(f.Field);
                        if (!cachedCardItem.ValueModified.Equals(cardItem.ValueModified))
                        {
                            entry.Filters.RemoveAt(i);
                            _CacheByFilters[card.Page.Name].Remove(cachedFilters);
                            break;
                        }
                    }
                }
                // The stored card is replaced only when modification types are passed. A plain Add
                // of a card that is already cached keeps the earlier card object and only fills in
                // a missing hierarchy item.
                if (modificationTypes.Count > 0)
                {
                    entry.Card = card;
                    entry.ModificationTypes.AddRange(modificationTypes);
                }
                // The first non-null hierarchy item wins, and later ones are ignored.
                if (entry.HierarchyItem == null)
                {
                    entry.HierarchyItem = hierarchyItem;                    
                }
            } 
            else
            {
                // isRoot only takes effect when the entry is created; an existing entry keeps its
                // root flag.
                entry = new CardCacheEntry(isRoot);
                entry.Card = card;
                entry.ModificationTypes.AddRange(modificationTypes);
                entry.HierarchyItem = hierarchyItem;                
                _Cache[cardId] = entry;
            }

            // Null or empty filters leave the filter table untouched.
            if (!hasFilters)
                return entry;

            entry.Filters.Add(filters);

            Dictionary<IEnumerable<FilterCriteria>, CardCacheEntry> cacheByFilter;

            _CacheByFilters.TryGetValue(card.Page.Name, out cacheByFilter);
            if (cacheByFilter == null)
            {
                cacheByFilter = new Dictionary<IEnumerable<FilterCriteria>, CardCacheEntry>();
                _CacheByFilters[card.Page.Name] = cacheByFilter;
            }

            // The filter collection itself is the dictionary key, using the collection's own
            // equality, which for arrays and lists is reference equality. So the same criteria in
            // a new collection add a second key pointing at this entry, and Get(page, filters)
            // compares contents instead.
            cacheByFilter[filters] = entry;

            return entry;
        }

        public CardCacheEntry Get(UnifiedCardId id)
        {
            CardCacheEntry entry;
            _Cache.TryGetValue(id, out entry);
            return entry;
        }

        // method depends on root being added before
        public CardCacheEntry GetRoot()
        {
            // Returns the first entry flagged as root in dictionary enumeration order, or null if
            // there is none.
            return _Cache.Values.FirstOrDefault(entry => entry.IsRoot);
        }

        /// <summary>
        /// Scans the page's filter sets one by one and returns the card of the first set whose
        /// content matches. Returns null when the page has no group or nothing matches.
        /// </summary>
        public Card.Card Get(Page page, IEnumerable<FilterCriteria> filters)
        {
            Dictionary<IEnumerable<FilterCriteria>, CardCacheEntry> cacheByFilter;

            _CacheByFilters.TryGetValue(page.Name, out cacheByFilter);
            if (cacheByFilter == null)
                return null;

            foreach (var entry in cacheByFilter)
            {
                if (CompareFilters(filters, entry.Key))
                    return entry.Value.Card;
            }

            return null;
        }

        /// <summary>
        /// Matches when the counts are equal and each criterion in filters1 has one in filters2
        /// with the same field name and a real value equal under ==. Several criteria in filters1
        /// may match the same one in filters2, so [A, A] matches [A, B].
        /// </summary>
        private static bool CompareFilters(IEnumerable<FilterCriteria> filters1, IEnumerable<FilterCriteria> filters2)
        {
            if (filters1.Count() != filters2.Count())
                return false;

            foreach (var filter in filters1)
                if (filters2.FirstOrDefault(f => f.Field.Name == filter.Field.Name && f.FieldValue.GetReal() == filter.FieldValue.GetReal()) == null)
                    return false;

            return true;
        }

        public bool Contains(UnifiedCardId id)
        {
            return _Cache.ContainsKey(id);
        }

        /// <summary>
        /// Removes the entry's filter sets from the group of id.PageName before dropping the entry
        /// itself, so a lookup by filters no longer returns the removed card. Returns the removed
        /// entry, or null for an unknown id.
        /// </summary>
        public CardCacheEntry Remove(UnifiedCardId id)
        {
            var entry = Get(id);
            if (entry == null)
                return null;

            foreach (var filter in entry.Filters)
            {
                var cacheByFilter = _CacheByFilters[id.PageName];
                cacheByFilter.Remove(filter);
            }

            _Cache.Remove(id);
            
            return entry;
        }

        public IList<CardCacheEntry> GetAll()
        {
            // Returns a new list, so callers can change the cache while iterating the result.
            return _Cache.Values.ToList();
        }

        /// <summary>
        /// Both tables are cleared together so that neither keeps entries the other has dropped.
        /// </summary>
        public void Clear()
        {
            _Cache.Clear();
            _CacheByFilters.Clear();
        }
    }
}
