/*
 * Declares the filter editing view. Init supplies the filter items, the current filter names and
 * mode flags, plus callbacks for pop-up, barcode, filter-type, text-field and selection events;
 * GetResult later hands the entries back. Per-field methods let a controller set barcodes, related
 * values, search types and focus. The Get...Rect methods return MNRect values, the same type the
 * click callbacks carry.
 */
using AldeLin.Model.Configuration;
using AldeLin.Model;
using System;
using System.Collections.Generic;
using AldeLin.ViewModelController;
using AldeLin.State;

namespace AldeLin.List.Filter
{
    public enum ListFilterType { Predefined, PredefinedFromConfigured, ConfiguredSingle, ConfiguredGrouped };

    public interface IFilterView : IProgressView

    {
        /// <summary>
        /// focusedField and barcodeImageId give the starting focus and barcode button image;
        /// SetFocus and SetBarcodeImage change these later for one field.
        /// </summary>
        void Init(List<FilterItem> fields, List<string> currentFilterNames, bool isReportFilter, bool onRelatedPage, Action<Field, int?, MNRect, ModalDialogState> popUpClicked, Action<FilterItem, MNRect> barcodeClicked, Action<Field, MNRect> filterTypeClicked, Action<FilterItem> textFieldClicked, Action<FilterItem, bool> filterSelected, Field focusedField, string barcodeImageId);
        List<FilterResultItem> GetResult();
        /// <summary>
        /// This overload also reports, through isListRefreshNeeded, whether the list has to be
        /// reloaded.
        /// </summary>
        List<FilterResultItem> GetResult(out bool isListRefreshNeeded);

        bool IsAnyFilterInErrorState { get; }

        FilterSearchType GetFirstSearchType();
        string GetFirstCriteria();
        void SetBarcode(Field field, string barcode, bool replace);
        void RemoveFilterText(Field field, string value);
        void SetRelatedValue(Field field, string value);
        void SetFocusAndSelectionBack(Field field);
        void SetSearchType(Field field, FilterSearchType searchType);
        void ShowContextMenu(IList<MNMenuItem> menuItems, MNRect rect, Action<string> onMenuClicked, object owner);
        void OnBeforeSetFocusByField();
        void SetFocus(Field field);

        void RemoveFocus(Field field);
        string GetCriteria(Field field);
        void SetBarcodeImage(Field field, string imageId);
        MNRect GetBarcodeButtonRect(Field field);
        MNRect GetPopUpButtonRect(Field field);

        MNRect GetTextFilterTypeButtonRect(Field field);
        void DisableAndReset(Field field);


    }
}
