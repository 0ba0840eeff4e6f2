using AldeLin.Card;
using AldeLin.Offline;
using AldeLin.Database;

namespace AldeLin.Synchronization
{
    /// <summary>
    /// Steps through a change's parent chain from the top ancestor down to the change itself, one
    /// item per MoveToNext.
    /// </summary>
    public class ChangeLogOpenInfo
    {
        /// <summary>
        /// Gets the change log item.
        /// </summary>
        /// <value>The change log item.</value>
        public VisibleChangeLogItem ChangeLogItem { get; private set; }

        /// <summary>
        /// Holds either a hierarchy item or the change itself; the getters below branch on which it
        /// is.
        /// </summary>
        private object _CurrentItem;
        private bool _First;
        private ChangeLogHierarchyItem _PreviousHierarchyItem;

        /// <summary>
        /// Initializes a new instance of the <see cref="ChangeLogOpenInfo"/> class.
        /// </summary>
        /// <param name="changeLogItem">The change log item.</param>
        public ChangeLogOpenInfo(VisibleChangeLogItem changeLogItem)
        {
            ChangeLogItem = changeLogItem;
            // With no parents the walk starts and ends at the change itself.
            if (ChangeLogItem.ParentHierarchy == null)
            {
                _CurrentItem = ChangeLogItem;
            }
            else
            {
                ChangeLogHierarchyItem item = ChangeLogItem.ParentHierarchy;
                // Climbs to the topmost ancestor so the walk begins at the root.
                while (item.ParentHierarchy != null)
                {
                    item = item.ParentHierarchy;
                }
                _CurrentItem = item;
            }
            _First = true;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is current item change log.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is current item change log; otherwise, <c>false</c>.
        /// </value>
        public bool IsCurrentItemChangeLog
        {
            get
            {
                // Also true for a VisibleChangeLogItem, which the cast below relies on.
                return _CurrentItem is ChangeLogItem;
            }
        }

        /// <summary>
        /// Gets the current chang log item.
        /// </summary>
        /// <value>The current chang log item.</value>
        public VisibleChangeLogItem CurrentChangLogItem
        {
            get 
            {
                if (IsCurrentItemChangeLog)
                    return (VisibleChangeLogItem) _CurrentItem;
                return null;
            }
        }

        /// <summary>
        /// Gets the current hierarchy item.
        /// </summary>
        /// <value>The current hierarchy item.</value>
        public ChangeLogHierarchyItem CurrentHierarchyItem
        {
            get
            {
                if (!IsCurrentItemChangeLog)
                    return (ChangeLogHierarchyItem) _CurrentItem;
                return null;
            }
        }

        /// <summary>
        /// Gets the name of the current page.
        /// </summary>
        /// <value>The name of the current page.</value>
        public string CurrentPageName
        {
            get
            {
                if (IsCurrentItemChangeLog)
                {
                    return CurrentChangLogItem.PageName;
                }
                return CurrentHierarchyItem.PageName;
            }
        }

        /// <summary>
        /// Gets the current unified card id.
        /// </summary>
        /// <value>The current unified card id.</value>
        public UnifiedCardId CurrentUnifiedCardId
        {
            get
            {
                if (IsCurrentItemChangeLog)
                {
                    return new UnifiedCardId(CurrentChangLogItem);
                }
                return CurrentHierarchyItem.UnifiedCardId;
            }
        }

        /// <summary>
        /// Returns true if it's before the first MoveToNext call.
        /// </summary>
        public bool IsFirst { get { return _First; } }

        /// <summary>
        /// Moves to next item.
        /// </summary>
        public void MoveToNext()
        {
            _First = false;
            _PreviousHierarchyItem = (ChangeLogHierarchyItem)_CurrentItem;
            // The direct parent is the last hierarchy step, so the next item is the change.
            if (_CurrentItem == ChangeLogItem.ParentHierarchy)
            {
                _CurrentItem = ChangeLogItem;
                return;
            }
            // Finds the child of the current item by walking up from the direct parent, because
            // links only point upward. For a chain root, A, B, the step after root is A.
            ChangeLogHierarchyItem item=ChangeLogItem.ParentHierarchy;
            while (item.ParentHierarchy != null)
            {
                if (item.ParentHierarchy == _CurrentItem)
                {
                    _CurrentItem = item;
                    return;
                }
                item = item.ParentHierarchy;
            }
        }

        /// <summary>
        /// Gets the previous hierarchy item.
        /// </summary>
        /// <value>The previous hierarchy item.</value>
        public ChangeLogHierarchyItem PreviousHierarchyItem
        {
            get { return _PreviousHierarchyItem; }
        }
    }
}
