using AldeLin.Pages;
using AldeLin.ViewModelController;

using System.Collections.Generic;
using System;

namespace AldeLin.Synchronization
{
    /// <summary>
    /// Synchronization view interface
    /// </summary>
    public interface ISynchronizationView : IPageView
    {
        /// <summary>
        /// The bool in the callback is nullable, so a click can leave it unset.
        /// </summary>
        void SetToolBarClicked(Action<string, MNRect, bool?> del);
        void SetToolBarItems(IList<MNMenuItem> items);
        void SetToolbarItemImage(string id, string imageNameOrPath);

        /// <summary>
        /// Set function to trigger when item is clicked
        /// </summary>
        /// <param name="clicked">function</param>
        void SetItemClicked(Action<VisibleChangeLogItem> clicked);

        /// <summary>
        /// Scroll to the given item position
        /// </summary>
        /// <param name="pos">position (Item to focus)</param>
        void ScrollTo(int pos);
        MNRect GetToolbarItemRect(string id);
        /// <summary>
        /// Shows or hides the marker that background sync is running.
        /// </summary>
        void SetBackgroundSyncInProgress(bool inProgress);
        /// <summary>
        /// Sets the visual focus on the item at the given index.
        /// </summary>
        /// <param name="index">Index to set visual focus on</param>
        void SetRowFocus (int index);

        /// <summary>
        /// Replaces the whole list of shown change log items.
        /// </summary>
        void SetChangeLogItems(IList<VisibleChangeLogItem> items);

        /// <summary>
        /// Removes visual focus
        /// </summary>
        void RemoveRowFocus();
        void SetBackgroundSyncProgress(string progressText);
    }
}
