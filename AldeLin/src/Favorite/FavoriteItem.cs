using System.Collections.Generic;

namespace AldeLin.Favorite
{
    /// <summary>
    /// One favorite as written to the favorites file: the page it opens, how it opens it and the
    /// filter criteria that select the list or the card.
    /// </summary>
    public class FavoriteItem
    {
        public enum FavoriteType { List, Card, Report }

        public FavoriteId Id { get; set; }
        public string Name { get; set; }
        public string PageName { get; set; }
        public FavoriteType Type { get; set; }
        /// <summary>
        /// The connection mode the favorite was added in; it is listed only in that mode.
        /// </summary>
        public PageOfflineType OfflineType { get; set; }
        /// <summary>
        /// Only in files of older versions, which marked the own filter by this flag.
        /// </summary>
        public bool? OwnSet { get; set; }
        public List<FavoriteFilterCriteriaXml> FilterCriterias { get; set; }
    }
}
