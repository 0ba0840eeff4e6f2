/*
 * Declares a sort dialog initialised with order keys and a direction. The choice is read back as
 * Ascending, the checked items, and a flag saying whether the list must be refreshed.
 */
using System.Collections.Generic;
using AldeLin.Controls.CheckList;
using AldeLin.Model.Sort;
namespace AldeLin.List.Sort
{
    public interface ISortView :IViewBase
    {
        void Init(List<OrderKey> _OrderKeys, bool asc);

        /// <summary>
        /// Ascending order selected
        /// </summary>
        bool Ascending { get; }
        /// <summary>
        /// Checked Fields
        /// </summary>
        IList<ICheckListItem> CheckedItems { get; }

        bool IsListRefreshNeeded { get; }
    }
}
