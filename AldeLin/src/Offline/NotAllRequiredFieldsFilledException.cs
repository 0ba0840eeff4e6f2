/*
 * Signals an incomplete card, using the card's title as the message.
 */
using System;

namespace AldeLin.Offline
{
    public class NotAllRequiredFieldsFilledException : Exception
    {
        public NotAllRequiredFieldsFilledException(Card.Card card) : base(Card.CardTitleHelper.GetTitle(card)) { }
    }
}
