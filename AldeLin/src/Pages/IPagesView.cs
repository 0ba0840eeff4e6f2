/*
 * Declares the container that holds page controllers as pages addressed by index. Pages can be
 * added, resized, retitled, closed and selected. Callbacks cover selection change, main menu, back
 * key, close and orientation change.
 */
using AldeLin.ViewModelController;
using System;

namespace AldeLin.Pages
{
	/// <summary>
	/// This represents AldeLinDock interface
	/// </summary>
	public interface IPagesView : IProgressView
	{
        void AddPage (PageControllerBase controller, string title, string imagePath, bool withScroll);

        void ResizePages(int pageWidth);

		void SetPageTitle (int index, string title);

		void ClosePage (int index);

		void SelectPage (int index);

        void SetSelectionChanged(Action<int> delSelChanged);
		
		void ModifyToolBarItem (MNMenuItem item);

        /// <summary>
        /// Unlike IPageView, this menu callback receives the button rectangle instead of supplying
        /// the items.
        /// </summary>
        void SetMainMenuClicked (Action<MNRect> func);

        void SetBackKeyClicked(Func<int, bool> backDel);

        void SetCloseClicked(Action del);

		void SetIsOffline (bool offline);

		void SetConnectionState(ConnDisplayedState state);

        int SelectedIndex { get; }

        int ItemsCount { get; }

        void SetOrientationChanged(Action<MNOrientation> orientationChangedDel);
	}
}
