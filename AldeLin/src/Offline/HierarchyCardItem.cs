/*
 * Ties a field to the cards it refers to, either as an original and a modified card with a given
 * hierarchy type, or as a list of cards typed FlowFieldList. Both constructors build the field
 * value through FieldValueFactory.Create. ToString writes a multi-line dump of the field, its
 * original and modified values and any linked cards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Text;
using AldeLin.Card;
using AldeLin.Card.FieldValues;
using AldeLin.Model.Configuration;

namespace AldeLin.Offline
{
    public class HierarchyCardItem : CardItem
    {
        /// <summary>
        /// Cards stays null for this form.
        /// </summary>
        public HierarchyCardItem(Field field, Card.Card originalCard, Card.Card modifiedCard, HierarchyType type)
            : base(FieldValueFactory.Create(field), field)
        {
            OriginalCard = originalCard;
            ModifiedCard = modifiedCard;
            Type = type;
        }

        /// <summary>
        /// OriginalCard and ModifiedCard stay null, and Type is fixed to FlowFieldList.
        /// </summary>
        public HierarchyCardItem(Field field, IList<Card.Card> cards)
            : base(FieldValueFactory.Create(field), field)
        {
            Cards = cards;
            Type = HierarchyType.FlowFieldList;
        }

        public Card.Card OriginalCard { get; private set; }
        public Card.Card ModifiedCard { get; private set; }
        public IList<Card.Card> Cards { get; private set; }
        public HierarchyType Type { get; private set; }

        public override string ToString()
        {
            StringBuilder result = new StringBuilder();

            result.AppendFormat("Field: {0}", Field.Name);
            result.AppendLine();

            // An original card is printed only when the original value HasValue; otherwise the
            // card is skipped even if it is set.
            if (ValueOriginal.HasValue)
            {
                result.AppendFormat(" Ori: {0}", ValueOriginal.GetReal());
                result.AppendLine();
                if (OriginalCard != null)
                {
                    result.Append(OriginalCard.ToString());
                    result.AppendLine();
                }
            }

            // Same rule for the modified side: no modified value means no modified card in the
            // output.
            if (ValueModified.HasValue)
            {
                result.AppendFormat(" Mod: {0}", ValueModified.GetReal());
                result.AppendLine();
                if (ModifiedCard != null)
                    result.AppendLine(ModifiedCard.ToString());
            }


            // The "Cards:" header appears only for a non-empty list, and each card is followed by
            // a blank line.
            if (Cards != null)
            {
                if (Cards.Count > 0)
                    result.AppendLine("Cards:");
                foreach (Card.Card card in Cards)
                {
                    result.AppendLine(card.ToString());
                    result.AppendLine();
                }
            }

            return result.ToString();
        }
    }
}
