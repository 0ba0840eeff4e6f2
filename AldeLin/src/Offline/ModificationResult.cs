/*
 * Carries the outcome of a card modification: the main card (Current) with the list of
 * modification types applied to it and its hierarchy position, plus further affected cards in
 * Others. The default constructor creates an empty Current, so every constructor leaves Current
 * non-null, and the convenience constructors fill it from a card, a parent hierarchy item and one
 * or more types.
 */
using System.Collections.Generic;
using System.Linq;
using AldeLin.Card;
using AldeLin.Database;

namespace AldeLin.Offline
{
    public class ModificationResultEntry
    {
        public Card.Card Card { get; set; }

        public IList<CardModificationType> Types { get; set; }

        public ChangeLogHierarchyItem HierarchyItem { get; set; }

        /// <summary>
        /// Deletion takes precedence: Types [Update, Deletion] gives IsUpdated false and IsDeleted
        /// true.
        /// </summary>
        public bool IsUpdated
        {
            get { return Types.Any(t => t == CardModificationType.Update) && !IsDeleted; }
        }

        public bool IsDeleted
        {
            get { return Types.Any(t => t == CardModificationType.Deletion); }
        }

        public ModificationResultEntry()
        {
            Types = new List<CardModificationType>();
        }
    }

    public class ModificationResult
    {
        public ModificationResultEntry Current { get; set; }

        public List<ModificationResultEntry> Others { get; private set; }

        /// <summary>
        /// Guards against Current being set to null after construction.
        /// </summary>
        public bool IsCurrentUpdated
        {
            get { return Current != null && Current.IsUpdated; }
        }

        public bool IsCurrentDeleted
        {
            get { return Current != null && Current.IsDeleted; }
        }

        public ModificationResult()
        {
            Others = new List<ModificationResultEntry>();
            Current = new ModificationResultEntry();
        }

        public ModificationResult(Card.Card card, ChangeLogHierarchyItem parentHierarchyItem) : this()
        {
            Current.Card = card;
            Current.HierarchyItem = parentHierarchyItem;
        }

        public ModificationResult(Card.Card card, ChangeLogHierarchyItem parentHierarchyItem, CardModificationType[] modificationTypes) : this(card, parentHierarchyItem)
        {
            Current.Types = modificationTypes;
        }

        public ModificationResult(Card.Card card, ChangeLogHierarchyItem parentHierarchyItem, CardModificationType modificationType) : this(card, parentHierarchyItem, new[] {modificationType})
        {
            
        }
    }
}
