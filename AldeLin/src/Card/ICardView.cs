/*
 * Card view contract built on the list-and-card, page and base view interfaces. SetRows takes the
 * whole row list, while SetRow, SetRowModified, SetRowUpdateInProgress, the image updates and
 * ScrollToItem address a single row by field name, and focus and rectangle lookups address rows by
 * index. It also exposes the rectangles of barcode buttons, toolbar items, rows and the row list,
 * and manages the navigation bar and toolbar visibility.
 */
using AldeLin.Pages;
using AldeLin.ListAndCard;
using System.Collections.Generic;
using System;
using AldeLin.ViewModelController;
using AldeLin.State;

namespace AldeLin.Card
{
    public interface ICardView : IListAndCardViewBase, IPageView, IViewBase
    {
        void SetRows(IList<CardItemRow> rows);
        void SetRowModified(string fieldName, string visibleValue, string editableValue, bool modified);
        void SetRow(string fieldName, string visibleValue, string editableValue);
        void SetRowUpdateInProgress(string fieldName, bool inProgress);
        void UpdateCurrentCacheableImage(string fieldName);
        void UpdatePrevNextImageExisting(string fieldName);
        /// <summary>
        /// Init receives the row-click, extra-action, increment/decrement and previous/next-image
        /// handlers, the two barcode image ids for normal and focused states, and the shortcut
        /// flag.
        /// </summary>
        void Init(Action<CardItemRow, MNRect, ModalDialogState> itemClicked, Action<CardItemRow, string
            , MNRect> extraActionClicked, Action<CardItemRow, bool> incDecClicked, Action<CardItemRow, bool> prevNextImageClicked
            , string barcodeImageId, string focusedBarcodeImageId, bool isShortcutEnabled);

        void SetNavigationBarItems(bool isShown, IList<MNMenuItem> items);
        void ShowHideNavigationBar(bool show);
        void SetNavigationToolBarClicked(Func<string, bool> del);

        void ResetNavigationBar();  

        /// <summary>
        /// Barcode focus is addressed by row index, with the two enums below choosing the focus
        /// look and whether the list scrolls to it.
        /// </summary>
        void SetBarcodeFocus(int index, BarcodeFocusState focusState, BarcodeFocusScrollBehavior focusScrollBehavior);

        MNRect GetBarcodeButtonRect(int index);
        MNRect GetToolbarItemRect(string id);
        MNRect GetRowRect(int index);
        MNRect GetRowListRect();

        void SetRowFocus(int index);
        void RemoveRowFocus();

        void SetToolbarVisibility(bool visible);

        bool JustCreated { get; set; }
        bool IsEditable { get; set; }

        void ScrollToItem(string fieldName);
    }

    public enum BarcodeFocusState
    {
        Focused,
        Unfocused
    }

    public enum BarcodeFocusScrollBehavior
    {
        ScrollToFocus,
        DoNotScrollToFocus
    }
}
