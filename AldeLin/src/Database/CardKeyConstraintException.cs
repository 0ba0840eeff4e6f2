using AldeLin.Card;
using AldeLin.Model.Configuration;
using System;
using System.Collections.Generic;
using System.Text;

namespace AldeLin.Database
{
    /// <summary>
    /// Exception thrown when there is a card id collision with a different card (different values of primary keys)
    /// </summary>
    public class CardKeyConstraintException : System.Exception
    {
        /// <summary>
        /// The card ids that took part in the collision. ToString lists each one.
        /// </summary>
        public IList<OfflineCardId> CardIds { get; private set; }
        public Page Page { get; private set; }

        public CardKeyConstraintException(Page page, IList<OfflineCardId> cardIds)
        {
            Page = page;
            CardIds = cardIds;
        }

        /// <summary>
        /// Adds the page name and each card id to the default text. It needs Page and CardIds to be
        /// non-null.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();

            sb.AppendLine(base.ToString());
            sb.AppendLine("Page = " + Page.Name);

            foreach (var cardId in CardIds)
            {
                sb.AppendLine("CardId = " + cardId.Value);
            }

            return sb.ToString();
        }
    }
}
