/*
 * Keeps each page's position in the stack and its modification status. PageInfo holds the index
 * and status. ListAndCardPageInfo adds the page configuration, tag name, hierarchy item,
 * drill-down options and favorite settings, and leaves Reset to subclasses. The index can only
 * move down, one step per call.
 */
using System;
using AldeLin.Card;
using AldeLin.Database;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Offline;
using AldeLin.Resources.Strings;
using AldeLin.ViewModelController;
using AldeLin.Utils;

using AldeLin.Favorite;

namespace AldeLin.ListAndCard.ActionProcessing
{
    public class PageInfo
    {
        public int Index { get; private set; }
        
        public PageModificationType ModificationType { get; private set; }

        public PageInfo(int index, PageModificationType modificationType)
        {
            Index = index;
            ModificationType = modificationType;
        }

        public void SetModificationTypeToClosed()
        {
            ModificationType = PageModificationType.Closed;
        }

        /// <summary>
        /// An Added page stays Added; every other status, Closed included, becomes Modified.
        /// </summary>
        public void SetModificationTypeToModified()
        {
            if (ModificationType == PageModificationType.Added)
            {
                return;
            }
            ModificationType = PageModificationType.Modified;
        }

        public void SetModificationTypeToNotModified()
        {
            ModificationType = PageModificationType.NotModified;
        }

        /// <summary>
        /// Decreases the index by one with no lower bound check.
        /// </summary>
        public void DecrementIndex()
        {
            Index--;
        }

        public override string ToString()
        {
            return string.Format("Index: {0}, status = {1}", Index, ModificationType);
        }
    }

    public abstract class ListAndCardPageInfo : PageInfo
    {
        public abstract void Reset();

        public string TagName { get; protected set; }
        public ChangeLogHierarchyItem HierarchyItem { get; private set; }
        public Page Page { get; private set; }
        public bool IsDefaultDrillDown { get; private set; }
        public FlowFieldListOpenType? OpenType { get; private set; }
        public bool IsReplaceNeeded { get; private set; }

        public bool IsRefreshNeeded { get; set; }
        public bool ParentCouldBeDeleted { get; set; }
        public ListAndCardControllerBase.FavoriteMenu HasFavoriteMenu { get; set; }
        public FavoriteId FavoriteId { get; set; }

        /// <summary>
        /// The added flag sets the starting status: Added when true, NotModified when false.
        /// </summary>
        protected ListAndCardPageInfo(int index, string tagName, Page page, ChangeLogHierarchyItem hierarchyItem, bool added, bool isDefaultDrillDown, bool isReplaceNeeded, FlowFieldListOpenType? openType, ListAndCardControllerBase.FavoriteMenu hasFavoriteMenu, FavoriteId favoriteId)
            : base(index, added ? PageModificationType.Added : PageModificationType.NotModified)
        {
            TagName = tagName;
            Page = page;
            HierarchyItem = hierarchyItem;
            IsDefaultDrillDown = isDefaultDrillDown;
            IsReplaceNeeded = isReplaceNeeded;
            OpenType = openType;
            HasFavoriteMenu = hasFavoriteMenu;
            FavoriteId = favoriteId;
        }
    }
}
