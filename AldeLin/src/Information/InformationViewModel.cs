using System;

using GalaSoft.MvvmLight.Command;

using AldeLin.Common.ViewModelController;

namespace AldeLin.Information
{
    /// <summary>
    /// Provides the underlying logic for displaying information.
    /// </summary>
    public class InformationViewModel : MNViewModelBase, IInformationView
    {
        private Action _WebClicked;
        private Action _EmailClicked;
        private bool _IsChecked;

        /// <summary>
        /// Gets or sets the Web page Command.
        /// </summary>
        public RelayCommand WebButtonCommand { get; set; } 

        /// <summary>
        /// Gets or sets the eMail Command.
        /// </summary>
        public RelayCommand EmailButtonCommand { get; set; }

        /// <summary>
        /// Gets or sets if [is checked].
        /// </summary>
        public bool IsChecked
        {
            get { return _IsChecked; }
            set
            {
                _IsChecked = value;
                // The string must match the property name, or bound views will not refresh.
                RaisePropertyChanged("IsChecked");
            }
        }

        /// <summary>
        /// Initialise the Information View model
        /// </summary>
        /// <param name="isChecked">Indicates if the application is to be subscribed to startup</param>
        /// <param name="webClicked">The web web click event handler</param>
        /// <param name="emailClicked">Email click event handler</param>
        public void Init(bool isChecked, Action webClicked, Action emailClicked)
        {
            // Commands are created here, not in a constructor, so bindings only see them after
            // Init. Calling Init again replaces both the commands and the handlers.
            WebButtonCommand = new RelayCommand(OnWebButtonCommand);
            EmailButtonCommand = new RelayCommand(OnEmailButtonCommand);
            _WebClicked = webClicked;
            _EmailClicked = emailClicked;
            IsChecked = isChecked;
        }

        /// <summary>
        /// Web button click event handler
        /// </summary>
        public void OnWebButtonCommand()
        {
            // Init may have been given a null handler, in which case the command does nothing.
            if (_WebClicked != null) _WebClicked();
        }

        /// <summary>
        /// Email button click event handler
        /// </summary>
        public void OnEmailButtonCommand()
        {
            if (_EmailClicked != null) _EmailClicked();
        }

        /// <summary>
        /// Releases resources in the control before destruction
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();
            // Destroy leaves both commands null, so a binding must not run them afterwards. The
            // stored handlers stay set.
            WebButtonCommand = null;
            EmailButtonCommand = null;
        }
    }
}
