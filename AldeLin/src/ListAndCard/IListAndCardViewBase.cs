/*
 * Combines the page and base view contracts with toolbar and context menu display, a toolbar click
 * callback and selection notifications.
 */
using System;
using System.Collections.Generic;
using AldeLin.Pages;
using AldeLin.ViewModelController;

namespace AldeLin.ListAndCard
{
    public interface IListAndCardViewBase: IPageView, IViewBase
    {
        void ShowToolbarContextMenu(IList<MNMenuItem> items, MNRect rect, object owner = null);
        /// <summary>
        /// Unlike the toolbar menu above, this menu takes a callback that receives a string, and
        /// the owner must be passed.
        /// </summary>
        void ShowContextMenu(IList<MNMenuItem> items, MNRect rect, Action<string> menuSelectedCallback, object owner);
        void SetToolBarItems(IList<MNMenuItem> items);
        void SetToolBarClicked(Action<string, MNRect, bool?> del);
        /// <summary>
        /// Closes the toolbar only if it is open.
        /// </summary>
        void CloseToolbarIfOpened();

        void OnSelected();
        void OnDeselected();
    }
}
