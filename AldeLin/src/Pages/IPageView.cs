/*
 * Declares the common page view contract: title, width, main menu wiring, close callback, image
 * path, offline and connection state, and a loaded callback.
 */
using AldeLin.ViewModelController;
using System;
using System.Collections.Generic;

namespace AldeLin.Pages
{
    /// <summary>
    /// Interface for base view representing a nav page
    /// </summary>
    public interface IPageView : IViewBase
    {
        void SetTitle(string title);

        int PageWidth { set; }

        /// <summary>
        /// The menu callback is a Func, so the view obtains the item list from the controller when
        /// it calls it. The chosen item's id then comes back through SetMainMenuItemClicked.
        /// </summary>
        void SetMainMenuClicked (Func<List<MNMenuItem>> mainMenuClicked);

        void SetMainMenuItemClicked (Action<string> mainMenuItemClicked);

        void SetCloseClicked (Action del);

#pragma warning disable CS0108 // 'IAldeLinViewBase.PageImagePath' hides inherited member 'IViewBase.PageImagePath'. Use the new keyword if hiding was intended.
        /// <summary>
        /// This redeclares PageImagePath from IViewBase; a class with one public PageImagePath
        /// property satisfies both declarations.
        /// </summary>
        string PageImagePath { get; set; }
#pragma warning restore CS0108 // 'IAldeLinViewBase.PageImagePath' hides inherited member 'IViewBase.PageImagePath'. Use the new keyword if hiding was intended.

        void SetIsOffline(bool offline);
        void SetConnectionState(ConnDisplayedState state);
        void SetOnLoadedDelegate(Action onLoadedDel);
    }
}
