/*
 * Presents one FilterItem to a filter view. It holds the editable criteria text, the cursor
 * selection, and the enabled and focus state, and it turns button commands into callbacks supplied
 * by the owning controller. Each change to the text, the enabled flag or the search type goes
 * through Validate, which updates the item's error flag and raises IsError for the view. Values
 * that come from pickers or barcodes are spliced into the text at the current selection by
 * SetRelatedValue. Destroy drops the callbacks and rectangle functions once the view is done with
 * the view model.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using AldeLin.Card.FieldValues;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Resources.Strings;
using AldeLin.State;
using AldeLin.Utils;
using AldeLin.Utils.Modal;
using AldeLin.ViewModelController;
using System;
namespace AldeLin.List.Filter
{
    public class FilterItemViewModel : ViewModelBase
    {
        #region Fields
        private IProgressView _ProgressView;
        private FilterItem _FilterItem;
        private Action<Field, int?, MNRect, ModalDialogState> _PopUpClicked;
        private Action<FilterItem, MNRect> _BarcodeClicked;
        private Action<FilterItem> _TextFieldClicked;
        private Action<Field, MNRect> _FilterTypeClicked;
        private bool _IsEnabled;
        private bool _FilterCriteriaIsFocused;
        private bool _IsReportFilter;
        private bool _OnRelatedPage;
        private string _BarcodeIcon;
        private int _SelectionStart;
        private int _SelectionLength;

        /// <summary>
        /// These are set by the view so an owner can learn where each button sits on screen; the
        /// view model itself never calls them.
        /// </summary>
        public System.Func<MNRect> GetBarcodeButtonRectFunc;
        public System.Func<MNRect> GetPopUpButtonRectFunc;
        public System.Func<MNRect> GetTextFilterTypeButtonRectFunc;
        #endregion

        #region Constructors
        public FilterItemViewModel(FilterItem filterItem, IProgressView progressView, bool isEnabled, 
            bool isReportfilter, bool onRelatedPage,
            Action<Field, int?, MNRect, ModalDialogState> popUpClicked, Action<FilterItem, MNRect> barcodeClicked, 
            Action<Field, MNRect> filterTypeClicked,
            Action<FilterItem> textFieldClicked, string barcodeImageId)
        {
            _ProgressView = progressView;
            _IsEnabled = isEnabled;
            // This is assigned through the property so the text is loaded from the item and
            // validated at once; _IsEnabled must already be set because Validate reads it.
            FilterItem = filterItem;
            SelectSearchTypeCommand = new RelayCommand(OnSelectSearchTypeCommand);
            PopUpCommand = new RelayCommand(OnPopUpCommand);
            BarcodeCommand = new RelayCommand(OnBarcodeCommand);
            CheckBoxCommand = new RelayCommand(OnCheckBoxCommand);
            // Fields
            _IsEnabled = isEnabled;
            _IsReportFilter = isReportfilter;
            _OnRelatedPage = onRelatedPage;
            _FilterCriteriaIsFocused = false;
            _PopUpClicked = popUpClicked;
            _BarcodeClicked = barcodeClicked;
            _FilterTypeClicked = filterTypeClicked;
            _TextFieldClicked = textFieldClicked;
            _BarcodeIcon = barcodeImageId;
        }
        #endregion

        #region View-properties
        public FilterItem FilterItem
        {
            get
            {
                return _FilterItem;
            }
            set
            {
                _FilterItem = value;
                // The criteria text starts as the editable form of the stored field value.
                _FilterCriteria = _FilterItem.Filter.FieldValue.GetEditable();
                Validate(_FilterCriteria);
            }
        }

        public FilterSearchType FilterSearchType 
        { 
            get
            {
                return this.FilterItem.Filter.SearchType;
            }
            set
            {
                // Only a real change reaches the item; SetSearchType revalidates, so IsError is
                // raised together with the type.
                if (this.FilterItem.Filter.SearchType != value)
                {
                    this.FilterItem.SetSearchType(value);
                    this.RaisePropertyChanged("FilterSearchType");
                    this.RaisePropertyChanged("IsError");
                }
            }
        }

        private string _FilterCriteria;
        public string FilterCriteria
        {
            get
            {
                return _FilterCriteria;
            }
            set
            {
                // Unchanged text skips both the notification and validation.
                if (_FilterCriteria != value)
                {
                    _FilterCriteria = value;
                    this.RaisePropertyChanged("FilterCriteria");
                    Validate(value);
                }
            }
        }

        private void Validate(string value)
        {
            try
            {
                // A disabled filter never shows an error, whatever its text.
                if (!IsEnabled)
                {
                    _FilterItem.IsError = false;
                    return;
                }
                this._FilterItem.Validate(value);
            }
            finally
            {
                // This sits in finally so the view rereads IsError even if the item's validation
                // throws.
                this.RaisePropertyChanged("IsError");
            }
        }
        public bool IsEnabled
        {
            get
            {
                return _IsEnabled;
            }
            set
            {
                if (_IsEnabled != value)
                {
                    _IsEnabled = value;
                    this.RaisePropertyChanged("IsEnabled");
                    // Enabling a filter also focuses its text box, and disabling it removes the
                    // focus; revalidation then clears or restores the error for the current text.
                    this.FilterCriteriaIsFocused = value;
                    Validate(this._FilterCriteria);
                }
            }
        }

        private MNColor _BackgroundColor;
        public MNColor BackgroundColor
        {
            get
            {
                // The color is derived from IsFocused alone: light blue when unfocused, dark when
                // focused.
                if (!this.IsFocused)
                {
                    return new MNColor(MNColorType.LightBlue);
                }
                return new MNColor(MNColorType.Dark);
            }
            set
            {
                this._BackgroundColor = value;
            }
        }

        private bool _IsFocused;
        public bool IsFocused
        {
            get
            {
                return _IsFocused;
            }
            set
            {
                _IsFocused = value;
                // BackgroundColor depends on this flag, so its change is announced here.
                this.RaisePropertyChanged("BackgroundColor");
            }
        }

        public bool IsError
        {
            get
            {
                return this._FilterItem.IsError;
            }
        }

        public bool ShowPopUpIcon
        {
            get
            {
                return this.FilterItem.HasEditor;
            }
        }

        public bool ShowBarcodeIcon
        {
            get
            {
                return this.FilterItem.IsBarcodingEnabled;
            }
        }

        public bool FilterCriteriaIsFocused
        {
            get
            {
                return _FilterCriteriaIsFocused;
            }
            set
            {
                if (_FilterCriteriaIsFocused != value)
                {
                    _FilterCriteriaIsFocused = value;
                    this.RaisePropertyChanged("FilterCriteriaIsFocused");
                }
            }
        }

        public bool ShowEnabledCheckbox
        {
            get
            {
                // Report filters hide the enabling checkbox.
                return !_IsReportFilter;
            }
        }

        public int SelectionStart
        {
            get
            {
                return _SelectionStart;
            }
            set
            {
                _SelectionStart = value;
                this.RaisePropertyChanged("SelectionStart");
            }
        }
        public int SelectionLength
        {
            get
            {
                return _SelectionLength;
            }
            set
            {
                _SelectionLength = value;
                this.RaisePropertyChanged("SelectionLength");
            }
        }

        public string BarcodeIcon
        {
            get
            {
                return _BarcodeIcon;
            }
            set
            {
                _BarcodeIcon = value;
                this.RaisePropertyChanged("BarcodeIcon");
            }
        }

        #endregion

        #region Commands
        public RelayCommand SelectSearchTypeCommand { get; set; }
        public RelayCommand PopUpCommand { get; set; }
        public RelayCommand BarcodeCommand { get; set; }
        public RelayCommand CheckBoxCommand { get; set; }
        #endregion

        /// <summary>
        /// Each parameterless command overload passes a null rectangle; the public overloads let a
        /// view supply the button's screen position.
        /// </summary>
        private void OnCheckBoxCommand()
        {
            this.OnCheckBoxCommand(null);
        }
        public void OnCheckBoxCommand(MNRect rect)
        {
            // The checkbox reports through the same text-field callback as OnTextFieldCommand.
            this._TextFieldClicked(this.FilterItem);
        }
        
        private void OnSelectSearchTypeCommand()
        {
            this.OnSelectSearchTypeCommand(null);
        }
        public void OnSelectSearchTypeCommand(MNRect rect)
        {
            this._FilterTypeClicked(this.FilterItem.Field, rect);
        }

        public void OnPopUpCommand(MNRect rect)
        {
            this._PopUpClicked(this.FilterItem.Field, null, rect, null);
        }
        private void OnPopUpCommand()
        {
            OnPopUpCommand(null);
        }
        public void SetSearchType(FilterSearchType searchType)
        {
            // Choosing a type enables the filter first, so the revalidation in FilterSearchType
            // isn't short-cut by the disabled check.
            this.IsEnabled = true;
            this.FilterSearchType = searchType;
            // Text and selection are then pushed to the view again so it shows the same cursor
            // position.
            SetFocusAndSelectionBack(); 
        }

        public void OnBarcodeCommand(MNRect rect)
        {
            this._BarcodeClicked(this.FilterItem, rect);
            // The filter is enabled after the barcode callback returns.
            this.IsEnabled = true;
        }
        private void OnBarcodeCommand()
        {
            this._BarcodeClicked(this.FilterItem, null);
            this.IsEnabled = true;            
        }
        public void SetBarcode(string barcode, bool replace)
        {
            this.SetRelatedValue(barcode, replace);
            // Barcode text always ends as an Equal search, and the type is set after the value so
            // the check runs against the new text.
            this.FilterSearchType = FilterSearchType.Equal;
        }
        public void OnTextFieldCommand()
        {
            this._TextFieldClicked(this.FilterItem);
        }
        public void RemoveFilterText(string text)
        {
            if (this.FilterCriteria != null && this.FilterCriteria.Contains(text))
            {
                // Replace removes every occurrence; the cursor moves back by the part of each
                // removed match that lay before it.
                string original = this.FilterCriteria;
                int selectionStart = this.SelectionStart;
                FilterCriteria = original.Replace(text, "");
                // Example: for original "a,b,a", text "a" and the cursor at 5, the matches at 0
                // and 4 lie wholly before the cursor, so removed is 2 and the cursor moves to 3 in
                // ",b,".
                int removed = 0;
                int index = original.IndexOf(text, StringComparison.Ordinal);
                while (index >= 0 && index < selectionStart)
                {
                    // A match that straddles the cursor counts only its characters before the
                    // cursor, so the cursor lands where that match began.
                    removed += Math.Min(text.Length, selectionStart - index);
                    index = original.IndexOf(text, index + text.Length, StringComparison.Ordinal);
                }
                if (removed > 0)
                {
                    this.SelectionStart = selectionStart - removed;
                } 
            }
        }
        public void SetRelatedValue(string value)
        {
            SetRelatedValue(value, false);
        }
        public void SetRelatedValue(string value, bool replace)
        {
            // Replacing resets the cursor to 0 so the shared step below places it just after the
            // new value.
            if (replace)
            {
                this.FilterCriteria = value;
                this.SelectionStart = 0;
            }
            else if (this.FilterCriteria == null)
            {
                // With no text yet, the value becomes the whole text, and the cursor still
                // advances from its previous position.
                this.FilterCriteria = value;
            }
            else
            {
                // The value is inserted at the cursor in place of the selected characters.
                // Example: "ABCD" with SelectionStart 2 and SelectionLength 1 and value "X" gives
                // "ABXD", and the cursor then moves to 3 with an empty selection.
                this.FilterCriteria = this.FilterCriteria.Substring(0, this.SelectionStart) + value + this.FilterCriteria.Substring(this.SelectionStart + this.SelectionLength);
            }
                this.SelectionStart += value.Length;
                this.SelectionLength = 0;

        }
        public void SetFocus()
        {
            IsEnabled = true;
            IsFocused = true;
        }
        public void SetFocusAndSelectionBack()
        {
            // Each value is first changed and then restored, so the bound view receives a
            // notification with a different value before the original one; the FilterCriteria
            // setter ignores unchanged text. The text is validated twice on the way, and a null
            // text briefly becomes a single space.
            string filtercriteria = this.FilterCriteria;
            int selectionstart = this.SelectionStart;
            int selectionlength = this.SelectionLength;
            this.FilterCriteria += " ";
            this.FilterCriteria = filtercriteria;
            this.SelectionStart = 0; 
            this.SelectionStart = selectionstart;
            this.SelectionLength = 0;
            this.SelectionLength = selectionlength;
        }
        public void Destroy()
        {
            // Drops every delegate supplied by the owner and the view, so none of them is held
            // after teardown.
            SelectSearchTypeCommand = null;
            PopUpCommand = null;
            BarcodeCommand = null;
            CheckBoxCommand = null;
            _PopUpClicked = null;
            _BarcodeClicked = null;
            _FilterTypeClicked = null;
            _TextFieldClicked = null;
            GetBarcodeButtonRectFunc = null;
            GetPopUpButtonRectFunc = null;
            GetTextFilterTypeButtonRectFunc = null;
        }
    }
}
