using System;
using System.Collections.Generic;
using AldeLin.Pages;

namespace AldeLin.Home
{
	/// <summary>
	/// <para>Home view interface. Provide view with data.</para>
	/// </summary>
	public interface IHomeView : IPageView
	{
		/// <summary>
		/// Set the items that are displayed in view with groups and items and hierarchy
		/// </summary>
		/// <param name="items">group list to display</param>
		void SetItems (List<HomeGroupItem> items);

		/// <summary>
		/// Selected HomeItem
		/// </summary>
		HomeItem SelectedItem { get; set;}

		/// <summary>
		/// Selects the 'Select' button object in the active screen
		/// </summary>
		/// <returns>HomeItem object representing the select button</returns>
		HomeItem SelectItem(); // for shortcut
		
		/// <summary>
		/// Add item to the page
		/// </summary>
		/// <param name="group">group of the new item</param>
		/// <param name="groupIndex">group index of the new item</param>
		/// <param name="itemIndex">index in group of the new item</param>
		void AddItem(HomeGroupItem group, int groupIndex, int itemIndex);

		/// <summary>
		/// Remove item from the page
		/// </summary>
		/// <param name="group">group to remove</param>
		void RemoveItem(HomeGroupItem group);

		/// <summary>
		/// For Wizard:
		/// Selects the item, and pop up the focus
		/// </summary>
		/// <param name="groupIndex">GroupIndex.</param>
		/// <param name="index">Index.</param>
		void SetRowFocus(int groupIndex, int index);

		/// <summary>
		/// For Wizard:
		/// Removes the focus
		/// </summary>
		void RemoveRowFocus();

		/// <summary>
		/// sets the function that is called after an item is clicked with a parameter passed that states whether the click longPress
		/// </summary>
		/// <param name="del">Del.</param>
		void SetItemClicked(Action<HomeItem, bool> del);
		
		/// <summary>
		/// For wizard, sets the function that is called after a group is expanded or collapsed
		/// </summary>
		/// <param name="groupShowHideDel">Group show hide delete.</param>
		void SetGroupViewOpenedClosed(Action<bool, HomeGroupItem> groupShowHideDel);

        /// <summary>
        /// Moves the keyboard focus one row up or down.
        /// </summary>
        void MoveFocus(bool up);

        bool IsShortcutEnabled { get; set; }        

        void SelectGroupHeader(HomeGroupItem groupItem);
    }
}
