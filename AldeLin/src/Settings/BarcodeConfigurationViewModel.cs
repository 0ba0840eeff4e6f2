/*
 * View model for the barcode configuration screen. Each bindable property setter stores its value
 * and raises PropertyChanged with the property's name, so a bound view refreshes. The Continue
 * command runs whatever action was registered through SetBarcodeScannedContinueClicked. The
 * current step can be set only through SetBarcodeConfigStep. Destroy drops the command after the
 * base cleanup.
 */
using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using AldeLin.Common.ViewModelController;
using AldeLin.ViewModelController;
using AldeLin.Barcode;
namespace AldeLin.Settings
{
    public class BarcodeConfigurationViewModel: ProgressViewModelBase, IBarcodeConfigurationView
    {
        #region Commands

        public RelayCommand BarcodeScannedContinueCommand { get; set; }

        /// <summary>
        /// Does nothing when no action has been registered, so the command can fire before the
        /// callback is set.
        /// </summary>
        void OnBarcodeScannedContinueCommand()
        {
            if (_BarcodeScannedContinueClicked != null)
                _BarcodeScannedContinueClicked();
        }


        /// <summary>
        /// Each call to SetBarcodeScannedContinueClicked replaces this action rather than adding to
        /// it, so only the last one registered runs.
        /// </summary>
        private Action _BarcodeScannedContinueClicked = null;
        private BarcodeConfigStep _Step;
        private string _BarcodeText;
        private string _ButtonText;
        private bool _IsBarcodeTextboxFocused;
        private bool _IsBarcodeTextboxReadonly;
        private String _LabelText;
        private int _SelectionStart;
        private int _SelectionLength;

        public BarcodeConfigStep Step
        {
            get { return _Step; }
            private set { _Step = value; RaisePropertyChanged("Step"); }
        }
        public void SetBarcodeScannedContinueClicked(Action barcodeScannedContinueClicked)
        {
            this._BarcodeScannedContinueClicked = barcodeScannedContinueClicked;
        }
        public void SetBarcodeConfigStep(BarcodeConfigStep step)
        {
            Step = step;
        }

        public string BarcodeText
        {
            get { return _BarcodeText; }
            set { _BarcodeText = value; RaisePropertyChanged("BarcodeText"); }
        }

        /// <summary>
        /// Unlike the other properties, this raises no change notification, so a bound view won't
        /// see a new value assigned here.
        /// </summary>
        public SerialSettings SerialSettings { get; set; }

        public string ButtonText
        {
            get { return _ButtonText; }
            set { _ButtonText = value; RaisePropertyChanged("ButtonText"); }
        }

        public bool IsBarcodeTextboxFocused
        {
            get { return _IsBarcodeTextboxFocused; }
            set { _IsBarcodeTextboxFocused = value; RaisePropertyChanged("IsBarcodeTextboxFocused"); }
        }

        public bool IsBarcodeTextboxReadonly
        {
            get { return _IsBarcodeTextboxReadonly; }
            set { _IsBarcodeTextboxReadonly = value; RaisePropertyChanged("IsBarcodeTextboxReadonly"); }
        }

        public string LabelText
        {
            get { return _LabelText; }
            set { _LabelText = value; RaisePropertyChanged("LabelText"); }
        }

        public int SelectionStart
        {
            get { return _SelectionStart; }
            set { _SelectionStart = value; RaisePropertyChanged("SelectionStart"); }
        }

        public int SelectionLength
        {
            get { return _SelectionLength; }
            set { _SelectionLength = value; RaisePropertyChanged("SelectionLength"); }
        }

        /// <summary>
        /// Always reports false and ignores any value assigned, so bindings to it never change.
        /// </summary>
        public bool IsSerial
        {
            get { return false; }
            set { }
        }

        public BarcodeConfigurationViewModel()
        {
            // The command wraps OnBarcodeScannedContinueCommand, which reads the action field when
            // it runs, so an action registered later still takes effect.
            this.BarcodeScannedContinueCommand = new RelayCommand(OnBarcodeScannedContinueCommand);
        }

        #endregion


        public override void Destroy()
        {
            base.Destroy();

            // Cleared after base.Destroy so the view model no longer holds the command, which
            // itself refers back to OnBarcodeScannedContinueCommand.
            BarcodeScannedContinueCommand = null;
        }
    }
}
