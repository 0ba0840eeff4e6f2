/*
 * Identifies a card in either online or offline form and defines when two identifiers name the
 * same card. Constructors build one from a page name plus a card id and key, from a Card, or from
 * change log items, using either the item's own fields or its parent's. Equality depends on the
 * mode. Online ids match on page name and version-stripped key, and offline ids match on page name
 * and card id value, with a missing card id matching 0. GetHashCode follows the same split.
 */
using AldeLin.Model.Configuration;
using System;
using AldeLin.Offline;

namespace AldeLin.Card
{
    public class UnifiedCardId
    {
        /// <summary>
        /// Card id value 0, the value that == also treats as matching a null CardId.
        /// </summary>
        public const int EMPTY_CARD_ID = 0;
        public OfflineCardId CardId
        {
            get;
            private set;
        }
        public String PageName
        {
            get;
            private set;
        }

        /// <summary>
        /// Unlike the other properties, Key is settable. Changing it on an online id changes both
        /// its equality and its hash, so don't change it while the id sits in a hashed collection.
        /// </summary>
        public String Key
        {
            get;
            set;
        }

        public bool IsOffline
        {
            get;
            private set;
        }

        public UnifiedCardId(string pageName, OfflineCardId cardId, string key, bool isOffline = false)
        {
            CardId = cardId;
            PageName = pageName;
            Key = key;
            IsOffline = isOffline;
        }

        /// <summary>
        /// Wraps the integer in an OfflineCardId and delegates to the main constructor.
        /// </summary>
        public UnifiedCardId(string pageName, int cardId, string key, bool isOffline)
            : this(pageName, new OfflineCardId((cardId)) , key, isOffline)
        {
        }
        public UnifiedCardId(Card card)
            : this(card.Page.Name, card.OfflineCardId, card.Key, card.Page.IsOffline)
        {
        }

        /// <summary>
        /// The single-argument change log forms use the item's own page and card id, set a null key
        /// and mark the id offline.
        /// </summary>
        public UnifiedCardId(JSChangeLogItem changeLogItem)
            : this(changeLogItem, false, true)
        {
        }

        /// <summary>
        /// Without parent, the item's own page and card id are used, the key is null and the id is
        /// always offline, whatever isOffline says. With parent, the parent page, card id and NAV
        /// key are used, and isOffline is taken as given.
        /// </summary>
        public UnifiedCardId(JSChangeLogItem jsChangeLogItem, bool parent, bool isOffline)
            :
            this(parent ? jsChangeLogItem.ParentPageName : jsChangeLogItem.PageName,
                    parent ? new OfflineCardId(jsChangeLogItem.ParentOfflineCardId) : new OfflineCardId(jsChangeLogItem.OfflineCardId), 
                    parent ? jsChangeLogItem.ParentNAVKey : null, 
                    parent ? isOffline : true)
        {
        }

        public UnifiedCardId(ChangeLogItem changeLogItem)
            : this(changeLogItem, false, true)
        {
        }

        public UnifiedCardId(ChangeLogItem changeLogItem, bool parent, bool isOffline)
            :
            this(parent ? changeLogItem.ParentPageName : changeLogItem.PageName,
                 parent ? changeLogItem.ParentCardId : changeLogItem.CardId,
                parent ? changeLogItem.ParentCardKey : null,
                parent ? isOffline : true)
        {
        }

        public override bool Equals(System.Object obj)
        {
            // If parameter is null return false.
            if (obj == null)
            {
                return false;
            }

            if (object.ReferenceEquals(this, obj))
                return true;
            UnifiedCardId x = obj as UnifiedCardId;
            // Casting to object makes this a plain reference null check, not a call back into the
            // overloaded ==.
            if ((System.Object)x == null)
            {
                return false;
            }

            // All field comparison is done by operator ==, so Equals and == cannot disagree.
            return this == x;
        }
    
        /// <summary>
        /// Consistent with ==: online ids hash page name plus hash of the key without version. Offline
        /// ids hash page name plus card id value, and a null CardId hashes like a value of 0.
        /// </summary>
        public override int GetHashCode()
        {
            return PageName.GetHashCode()
                   + (IsOffline ? (CardId == null ? 0 : CardId.Value) : Card.RemoveVersionFromKey(Key).GetHashCode());
        }

        public static bool operator == (UnifiedCardId x, UnifiedCardId y)
        {
            // If both are null, or both are same instance, return true.
            if (System.Object.ReferenceEquals(x, null) || System.Object.ReferenceEquals(y, null))
                return System.Object.ReferenceEquals(x, null) && System.Object.ReferenceEquals(y, null);
            if (System.Object.ReferenceEquals(x, y))
                return true;

            if (x.PageName != y.PageName)
                return false;
            if (x.IsOffline != y.IsOffline)
                return false;
            // Online ids ignore CardId entirely. Keys that differ only in the part
            // RemoveVersionFromKey strips are equal.
            if (x.IsOffline == false)
                return Card.RemoveVersionFromKey(x.Key) == Card.RemoveVersionFromKey(y.Key);
            if (x.CardId != null && y.CardId != null)
                return x.CardId.Value == y.CardId.Value;
            // When exactly one CardId is null, the ids are equal only if the other value is 0. For
            // example, null and 0 match, but null and 7 do not.
            if (x.CardId == null && y.CardId == null)
                return true;
            if (x.CardId != null && y.CardId == null)
                return x.CardId.Value == 0;
            return y.CardId.Value == 0;
        }

        public static bool operator != (UnifiedCardId x, UnifiedCardId y)
        {
            return !(x == y);
        }

        public override string ToString()
        {
            return string.Format("UnifiedCardId = {0} - {1} - {2}", PageName, CardId, Key);
        }
    }
}
