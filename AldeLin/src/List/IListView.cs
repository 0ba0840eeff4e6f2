using System;
using System.Collections.Generic;
using AldeLin.Card;
using AldeLin.ListAndCard;
using AldeLin.ViewModelController;
using AldeLin.Pages;
using AldeLin.ListAndCard.ActionProcessing;

namespace AldeLin.List
{
    /// <summary>
    /// Interface for the view displaying a aldelin list, using AldeLinListController
    /// </summary>
    public interface IListView: IListAndCardViewBase, IPageView, IProgressView
    {
        /// <summary>
        /// Called before the page layout is calculated, when only the list height is known yet.
        /// </summary>
        void Init(double listHeight); // window open before pagelayout calculation 
        /// <summary>
        /// This overload tells the initial load apart from a refresh or a find.
        /// </summary>
        void Init(MNThickness toolbarMargin, int maxWidth); //to distinguish between initial and refresh or find

        void SetListItemClicked(Action<int, bool> itemClicked);
        /// <summary>
        /// Offline lists report clicks by card id rather than by row index.
        /// </summary>
        void SetListItemClicked(Action<OfflineCardId> itemClicked);
        
        void SetMode(bool readOnly, bool displayImage, bool toolbarVisible);
        /// <summary>
        /// Update list and select given item
        /// </summary>
        /// <param name="selectedIndex">index to select</param>
        /// <param name="items">Items to update with</param>
        void UpdateList(IList<ListItemRow> items, int? selectedIndex, int? focusedIndex, bool isShortcutEnabled);

        /// <summary>
        /// This overload has no selected index and only moves the focus.
        /// </summary>
        void UpdateList(IList<ListItemRow> items, int? focusedIndex, bool hasPagefocus, bool isShortcutEnabled);

        void SetInitialSearchLabelVisible(bool showInitial, bool showEmptyList);

        void SetToolbarItemImage(string id, string imageNameOrPath);
        void SetToolbarItemText(string id, string text);
        MNRect GetToolbarItemRect(string id);
        /// <summary>
        /// Sets the visual focus on the item at the given index.
        /// </summary>
        /// <param name="index">Index to set visual focus on</param>
        void SetRowFocus(int index);

        /// <summary>
        /// Removes visual focus
        /// </summary>
        void RemoveRowFocus();
        void SetEmptyListFocus();
        void RemoveEmptyListFocus();

        /// <summary>
        /// Select Item with the given index
        /// </summary>
        /// <param name="index">Item to select </param>
        void SetSelection(int index);
        /// <summary>
        /// Null indexes mean that no value field is selected.
        /// </summary>
        void SetSelectionInfo(bool selectable, int? selectedValueFieldIndex, int? selectedVisibleValueFieldIndex);

        /// <summary>
        /// Scroll to the given item position
        /// </summary>
        /// <param name="index">Item to focus</param>
        /// <param name="isCardDeleted">back from card which was deleted</param>
        void ScrollToItem(int index, bool isCardDeleted);

        void SelectListItem(int index);
        /// <summary>
        /// Removes Selection.
        /// </summary>
        void RemoveSelection();
    }
}
