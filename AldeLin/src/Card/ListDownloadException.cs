/*
 * Wraps a failed list download, keeping the original message and inner exception while adding the
 * page, the filter without defaults, the hierarchy position and the favorite involved, so a
 * handler can act on that context.
 */
using AldeLin.Favorite;
using AldeLin.List.Filter;
using AldeLin.Model.Configuration;

// ReSharper disable once CheckNamespace
namespace AldeLin.Card
{
    public class ListDownloadException : System.Exception
    {
        public ListFilter FilterWithoutDefault { get; private set; }
        public Page Page { get; private set; }
        public ChangeLogHierarchyItem HierarchyItem { get; private set; }
        /// <summary>
        /// Unlike the other properties, this one can also be changed after construction.
        /// </summary>
        public FavoriteId FavoriteId { get; set; }

        public ListDownloadException(System.Exception ex, Page page, ListFilter filterWithoutDefault, ChangeLogHierarchyItem hierarchyItem, FavoriteId favoriteId) : base(ex.Message, ex)
        {
            Page = page;
            FilterWithoutDefault = filterWithoutDefault;
            HierarchyItem = hierarchyItem;
            FavoriteId = favoriteId;
        }
    }
}
