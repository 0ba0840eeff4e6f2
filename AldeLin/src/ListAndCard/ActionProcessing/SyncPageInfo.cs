/*
 * Page info for a synchronization page, carrying a list of visible change log items and a flag,
 * both set together by the longer constructor. The short constructor, which PageInfosManager uses,
 * leaves them null and false.
 */
using AldeLin.Synchronization;
using AldeLin.ViewModelController;
using System.Collections.Generic;

namespace AldeLin.ListAndCard.ActionProcessing
{
    /// <summary>
    /// This class contains information required for unloading and reloading pages in a list-card hierarchy.
    /// </summary>
    internal class SyncPageInfo : PageInfo
    {
        #region Properties

        public IList<VisibleChangeLogItem> ChangeLogItems { get; private set; }

        public bool IsPendingOnlySet { get; private set; }

        #endregion

        #region Constructor

        public SyncPageInfo(int index, PageModificationType modificationType)
            : base(index, modificationType)
        {
        }

        /// <summary>
        /// Both values are fixed at construction, since the properties have private setters.
        /// </summary>
        public SyncPageInfo(int index, PageModificationType modificationType, IList<VisibleChangeLogItem> changeLogItems, bool isPendingOnlySet)
            : this(index, modificationType)
        {
            ChangeLogItems = changeLogItems;
            IsPendingOnlySet = isPendingOnlySet;
        }

        #endregion
    }
}
