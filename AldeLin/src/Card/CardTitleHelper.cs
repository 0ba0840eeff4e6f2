using AldeLin.Model.Configuration;

namespace AldeLin.Card
{
    public static class CardTitleHelper
    {
        #region Public Functions
        /// <summary>
        /// Returns the title of the card: the page name, the card's first line, or both.
        /// </summary>
        /// <param name="card"></param>
        /// <returns></returns>
        public static string GetTitle(Card card)
        {
            // An empty or null first line leaves only the page name, so the title never ends in a
            // dangling ": ".
            if (string.IsNullOrEmpty(card.FirstLine))
                return card.Page.LocalizedName;

            // Pages flagged to hide the prefix show just the first line, for example "10000"
            // instead of "Customer: 10000".
            if (card.Page.HideCardTitlePrefix)
                return card.FirstLine;

            return string.Format("{0}: {1}", card.Page.LocalizedName, card.FirstLine);
        }

        /// <summary>
        /// Returns the title of the page
        /// </summary>
        /// <param name="page"></param>
        /// <returns></returns>
        public static string GetTitle(Page page)
        {
            return page.LocalizedName;
        }
        #endregion Public Functions
    }
}
