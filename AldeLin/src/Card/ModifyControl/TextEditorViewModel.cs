/*
 * View model for a single-field text editor. Init must run first: it loads the text, length,
 * barcode flag and read-only state, and derives the input scope and multiline mode from the
 * field's type and the shortcut settings. Each later assignment to Text raises a change
 * notification and validates the value against the stored field. A FormatException from that check
 * marks the editor as in error. The barcode button starts a camera scan that passes this view
 * model along, and a non-empty scan result goes through Text, so it is validated like typed input.
 */
using GalaSoft.MvvmLight.Command;
using AldeLin.Barcode;
using AldeLin.Card.FieldValues;
using AldeLin.Common.ViewModelController;
using AldeLin.Model.Configuration;
using AldeLin.Utils;
using AldeLin.ViewModelController;
using System;
namespace AldeLin.Card.ModifyControl
{
    /// <summary>
    /// Viewmodel for TextEditor user control
    /// </summary>
    public class TextEditorViewModel : MNViewModelBase, ITextEditorView
    {
        // 
        // Privates
        //

        private string _Text;
        /// <summary>
        /// Raised only when the value changes, unlike Text, which notifies on every assignment.
        /// </summary>
        private bool _IsError;
        private int _DataLength;
        private bool _IsReadOnly;
        private Field _Field;

        //
        // Public Properties
        //

        public string Text
        {
            set
            {
                _Text = value;
                RaisePropertyChanged("Text");
                Validate(_Text);
            }

            get { return _Text; }
        }

        public bool IsError 
        {
            get { return _IsError; }
            set 
            {
                if (_IsError != value)
                {
                    _IsError = value;
                    RaisePropertyChanged("IsError");
                }
            }
        }

        public int DataLength
        {
            set
            {
                _DataLength = value;
                RaisePropertyChanged("DataLength");
            }

            get { return _DataLength; }
        }

        public string BarcodeIcon
        {
            get
            {
                // Shows the focused icon only when barcoding is enabled and the scanner is not in
                // camera mode.
                return ResourceHelper.CreateImageId((IsBarcode && BarcodeManager.Mode != BarcodeScannerMode.Camera) ? "barcode_focused" : "barcode");
            }
        }

        public bool IsBarcode
        {
            get;
            private set;
        }

        public MNInputScope InputScope
        {
            get;
            private set;
        }

        public bool IsMultiLine
        {
            get;
            private set;
        }

        /// <summary>
        /// True, if readonly
        /// </summary>
        public bool IsReadOnly
        {
            get { return _IsReadOnly; }
            set
            {
                _IsReadOnly = value;
                RaisePropertyChanged("IsReadOnly");
            }
        }

        public void Init(string text, bool barcodingEnabled, Field field, bool isReadOnly)
        {
            // Writes the field directly, so no notification or Validate runs here; IsError keeps
            // its current value until Text is next assigned.
            _Text = text;
            DataLength = field.DataLength;
            IsBarcode = barcodingEnabled;
            SetInputScope(field.Type, field.MobileType);
            // With Enter/Esc closing or shortcuts enabled, only MultilineText fields are
            // multiline, which leaves Enter free to accept. Otherwise every Text field is
            // multiline.
            if (SessionManager.Instance.ShortcutSettingsManager.CloseWindowOnEnterEscEnabled ||
                SessionManager.Instance.ShortcutSettingsManager.ShortcutEnabled)
            {
                IsMultiLine = (field.Type == FieldType.Text && field.MobileType == MobileType.MultilineText);
            }
            else
            {
                IsMultiLine = (field.Type == FieldType.Text);
            }
            BarcodeButtonCommand = new RelayCommand<CardItemRow>(OnBarcodeButtonCommand);
            IsReadOnly = isReadOnly;
            // _Field is assigned last; Validate reads it, but Init never calls Validate.
            _Field = field;
        }

        private void SetInputScope(FieldType fieldType, MobileType mobileType)
        {
            // Numeric field types pick number scopes whatever their mobile type. For example, Text
            // with Email gives Email, and Text with PhoneNumberMobile gives Telephone.
            if (fieldType == FieldType.Decimal)
            {
                InputScope = MNInputScope.NumberFloat;
            }
            else if (fieldType == FieldType.Integer)
            {
                InputScope = MNInputScope.NumberInteger;
            }
            else if (fieldType == FieldType.Text)
            {
                if (mobileType == MobileType.Hyperlink)
                {
                    InputScope = MNInputScope.Url;
                }
                else if (mobileType == MobileType.Email)
                {
                    InputScope = MNInputScope.Email;
                }
                else if (mobileType == MobileType.PhoneNumber || mobileType == MobileType.PhoneNumberMobile)
                {
                    InputScope = MNInputScope.Telephone;
                }
                else
                {
                    InputScope = MNInputScope.Text;
                }
            }
            else
            {
                // Any field type other than Decimal, Integer or Text falls back to plain text
                // input.
                InputScope = MNInputScope.Text;
            }
        }

        /// <summary>
        /// Gets and sets barcode Command for the AppBarButton
        /// </summary>
        public RelayCommand<CardItemRow> BarcodeButtonCommand { get; set; }

        /// <summary>
        /// Method to open camera if mode is set to camera scanner.
        /// </summary>
        /// <param name="row">Clicked row.</param>
        private void OnBarcodeButtonCommand(CardItemRow row)
        {
            // Scans only when the manager is initialized and in camera mode; other modes do
            // nothing here.
            if (BarcodeManager.IsInitialized && BarcodeManager.Mode == BarcodeScannerMode.Camera)
            {
                BarcodeManager.CameraReaderInstance.StartCameraScan(this);
            }
        }

        private void OnBarcodeScanned(string barcode)
        {
            // Null or empty scans are ignored, so the current text is not cleared.
            if (string.IsNullOrEmpty(barcode))
            {
                return;
            }
            Text = barcode;
        }

        private void Validate(string value)
        {
            try
            {
                // The created value is discarded; the call serves only as a parse check against
                // the field definition.
                FieldValueFactory.CreateWithEditableValue(_Field, value);
                IsError = false;
            }
            catch (System.FormatException)
            {
                IsError = true;
            }
        }

        public override bool HandleAcceptButton()
        {
            // Accept is handled only when shortcuts or Enter/Esc closing are on and the editor is
            // single-line, matching the multiline choice in Init.
            return (SessionManager.Instance.ShortcutSettingsManager.CloseWindowOnEnterEscEnabled ||
                SessionManager.Instance.ShortcutSettingsManager.ShortcutEnabled) && !IsMultiLine;
        }

        public override void Destroy()
        {
            base.Destroy();
            BarcodeButtonCommand = null;
        }
    }
}
