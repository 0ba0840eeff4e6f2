/*
 * Holds one FilterItemViewModel per filter field and exposes operations keyed by Field, each of
 * which finds the matching item by field name and forwards to it. Init builds the Fields
 * collection and must run before any other member, since they all read it. GetResult turns the
 * items into FilterResultItem snapshots of field, criteria, search type and enabled state.
 * DelayedFields only gets the items when LoadDelayedFields is called. RelatedValueSetAction tells
 * subscribers when a related value is set or filter text is removed, and Destroy clears that event
 * and tears down every item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.State;
using AldeLin.Utils;
using AldeLin.ViewModelController;

namespace AldeLin.List.Filter {
    public class FilterViewModel : ProgressViewModelBase, IFilterView {
        const string CONTEXT_MENU_ID = "FilterContextMenuId";

        public ObservableCollection<FilterItemViewModel> Fields {
            get {
                return _Fields;
            }
            set {
                _Fields = value;
                RaisePropertyChanged ("Fields");
            }
        }
        private ObservableCollection<FilterItemViewModel> _Fields;
        
        public ObservableCollection<FilterItemViewModel> DelayedFields {
            get {
                return _DelayedFields;
            }
            set {
                _DelayedFields = value;
                RaisePropertyChanged ("DelayedFields");
            }
        }
        private ObservableCollection<FilterItemViewModel> _DelayedFields;

        public FilterItemViewModel SelectedItem {
            get {
                return _SelectedItem;
            }
            set {
                // A null assignment is ignored, so once an item is selected the selection can be
                // replaced but never cleared through this setter.
                if (value == null) {
                    return;
                }
                _SelectedItem = value;
                RaisePropertyChanged ("SelectedItem");
            }
        }
        private FilterItemViewModel _SelectedItem;

        public event Action<FilterItemViewModel> RelatedValueSetAction;

        public FilterViewModel ()
        {
        }

        /// <summary>
        /// Replaces the whole Fields collection rather than clearing it, so bindings get one change
        /// notification. An item is flagged as current when its field name appears in
        /// currentFilterNames, and a null list flags none.
        /// </summary>
        public void Init (List<FilterItem> fields, List<string> currentFilterNames, bool isReportFilter, bool onRelatedPage, Action<Field, int?, MNRect, ModalDialogState> popUpClicked, Action<FilterItem, MNRect> barcodeClicked, Action<Field, MNRect> filterTypeClicked, Action<FilterItem> textFieldClicked, Action<FilterItem, bool> filterSelected, Field focusedField, string barcodeImageId) {
            Fields = new ObservableCollection<FilterItemViewModel> ();
            foreach (var item in fields) {
                Fields.Add (new FilterItemViewModel (item, this, currentFilterNames != null && currentFilterNames.Contains (item.Field.Name), isReportFilter, onRelatedPage, popUpClicked, barcodeClicked, filterTypeClicked, textFieldClicked, barcodeImageId));
            }
        }

        /// <summary>
        /// Fields must hold at least one item, or the indexer throws ArgumentOutOfRangeException.
        /// </summary>
        public FilterSearchType GetFirstSearchType ()
        {
            return Fields [0].FilterSearchType;
        }

        public string GetFirstCriteria ()
        {
            return Fields [0].FilterCriteria;
        }

        public List<FilterResultItem> GetResult ()
        {
            var isListRefreshNeeded = false;
            return GetResult (out isListRefreshNeeded);
        }

        /// <summary>
        /// isListRefreshNeeded is reported as true in every case. The list holds one entry per item
        /// in collection order, and disabled items are included with Enabled set to false.
        /// </summary>
        public List<FilterResultItem> GetResult (out bool isListRefreshNeeded)
        {
            isListRefreshNeeded = true;
            var list = new List<FilterResultItem> ();
            foreach (var item in _Fields) {
                list.Add (new FilterResultItem (item.FilterItem.Field, item.FilterCriteria, item.FilterSearchType, item.IsEnabled));
            }
            return list;
        }

        public bool IsAnyFilterInErrorState {
            get {
                // Only enabled items are checked, so a disabled item that is in error does not
                // count.
                return _Fields.Where (w => w.IsEnabled).Any (a => a.IsError);
            }
        }

        public void LoadDelayedFields ()
        {
            // Assigns the same collection instance, so both properties then expose the same items
            // and later changes to one appear in the other.
            DelayedFields = Fields;
        }

        public void SetBarcode (Field field, string barcode, bool replace)
        {
            FindItemViewModel (field).SetBarcode (barcode, replace);
        }

        public void RemoveFilterText (Field field, string text)
        {
            var item = FindItemViewModel (field);
            item.RemoveFilterText (text);
            if (RelatedValueSetAction != null) {
                RelatedValueSetAction (item);
            }
        }

        /// <summary>
        /// The item is enabled even if it was disabled before, so a related value always takes
        /// effect before subscribers are told.
        /// </summary>
        public void SetRelatedValue (Field field, string value)
        {
            var item = FindItemViewModel (field);
            item.SetRelatedValue (value);
            item.IsEnabled = true;
            if (RelatedValueSetAction != null) {
                RelatedValueSetAction (item);
            }
        }

        public void SetFocusAndSelectionBack (Field field)
        {
            var item = FindItemViewModel (field);
            // Focus is only restored on enabled items.
            if (item.IsEnabled) {
                item.SetFocusAndSelectionBack ();
            }
        }

        public void ShowContextMenu (IList<MNMenuItem> menuItems, MNRect rect, Action<string> onMenuClicked, object owner)
        {
            MNPlatform.Inst.ModalMenuHandler.Show (menuItems, menuButtonPressed: s => onMenuClicked (s), owner: owner, rect: rect);
        }

        public void SetSearchType (Field field, FilterSearchType searchType)
        {
            FindItemViewModel (field).SetSearchType (searchType);
        }

        public void OnBeforeSetFocusByField ()
        {
        }

        public void SetFocus (Field field)
        {
            var filteritemViewModel = FindItemViewModel (field);
            FindItemViewModel (field).SetFocus ();

            SelectedItem = filteritemViewModel;
        }

        public void RemoveFocus (Field field)
        {
            // Every focused item loses focus, and one whose criteria is now null or empty is also
            // disabled, so an emptied filter stops applying.
            foreach (var item in Fields) {
                if (item.IsFocused) {
                    item.IsFocused = false;
                    if (string.IsNullOrEmpty (GetCriteria (item.FilterItem.Field))) {
                        item.IsEnabled = false;
                    }
                }
            }
        }

        public string GetCriteria (Field field)
        {
            var item = FindItemViewModel (field);
            return item.FilterCriteria;
        }

        public void SetBarcodeImage (Field field, string imageId)
        {
            var item = FindItemViewModel (field);
            item.BarcodeIcon = imageId;
        }

        public MNRect GetBarcodeButtonRect (Field field)
        {
            var item = FindItemViewModel (field);
            return item.GetBarcodeButtonRectFunc ();
        }

        public MNRect GetPopUpButtonRect (Field field)
        {
            var item = FindItemViewModel (field);
            return item.GetPopUpButtonRectFunc ();
        }

        public MNRect GetTextFilterTypeButtonRect (Field field)
        {
            var item = FindItemViewModel (field);
            return item.GetTextFilterTypeButtonRectFunc ();
        }

        public void DisableAndReset (Field field)
        {
            var item = FindItemViewModel (field);
            item.FilterCriteria = string.Empty;
            item.IsEnabled = false;
        }

        /// <summary>
        /// Matches by field name, not by reference, and the first match wins. First throws
        /// InvalidOperationException when no item has that name.
        /// </summary>
        private FilterItemViewModel FindItemViewModel (Field field)
        {
            return _Fields.First (f => f.FilterItem.Field.Name == field.Name);
        }

        public override void Destroy ()
        {
            base.Destroy ();
            RelatedValueSetAction = null;
            // Each item is destroyed after the event is cleared.
            foreach (var item in _Fields) {
                item.Destroy ();
            }
        }
    }

    public class FilterResultItem
    {
        public Field Field { get; private set; }

        public string Value { get; private set; }

        public bool Enabled { get; private set; }

        public FilterSearchType SearchType { get; private set; }

        public FilterResultItem (Field field, string value, FilterSearchType searchType, bool enabled)
        {
            Field = field;
            Value = value;
            SearchType = searchType;
            Enabled = enabled;
        }
    }
}
