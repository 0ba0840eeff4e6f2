/*
 * Builds list titles from the page name or the parent name, optionally followed by the parent
 * card's first line.
 */
using AldeLin.Card;
using AldeLin.Model.Configuration;
using AldeLin.Resources.Strings;

namespace AldeLin.List
{
    public static class ListTitleHelper
    {
        /// <summary>
        /// Without the prefix flag, the title becomes "type: first line". For example, an empty
        /// parentName, page "Items" and parent first line "A1" give "Items: A1". parentCard must be
        /// non-null on this path.
        /// </summary>
        public static string GetTitle(Page page, Card.Card parentCard, string parentName)
        {
            if (page.HideDrilldownTitlePrefix)
            {
                // Hiding the prefix makes the result match the two-argument overload, and the
                // parent card is ignored.
                if (string.IsNullOrEmpty(parentName)) return page.LocalizedName;
                return parentName;
            }

            string type;
            if (string.IsNullOrEmpty(parentName))
            {
                type = page.LocalizedName;
            }
            else
            {
                type = parentName;
            }

            return string.Format("{0}: {1}", type, parentCard.FirstLine);
        }

        public static string GetTitle(Page page, string parentName)
        {
            if (string.IsNullOrEmpty(parentName)) return page.LocalizedName;
            return parentName;
        }

    }
}
