/*
 * View model behind the About dialog. The constructor creates four RelayCommands, each forwarding
 * to an Action that Init stores later, so each view button reaches the matching controller
 * handler. Before Init, or after Destroy, a command does nothing because every forwarder checks
 * its action for null. Version, DeviceId and SchemaVersion can only be set through Init. Destroy
 * releases the commands as well as the controller callbacks.
 */
using System;
using GalaSoft.MvvmLight.Command;
using AldeLin.Common.ViewModelController;

namespace AldeLin.About
{

    public class AboutViewModel : MNViewModelBase, IAboutView
    {
        /// <summary>
        /// Callbacks filled by Init; each is invoked only by the command handler of the same name.
        /// </summary>
        public Action _WebButtonClickedAction;
        public Action _EmailButtonClickedAction;
        public Action _OpenSourceLicenceButtonClickedAction;
        public Action _PrivacyButtonCLickedAction;

        #region Body Text


        public String Version
        {
            get;
            private set;
        }

        #endregion

        public string SchemaVersion
        {
            get;
            private set;
        }

        public string DeviceId
        {
            get;
            private set;
        }

        public RelayCommand WebButtonCommand { get; set;}
        public RelayCommand EmailButtonCommand { get; set; }
        public RelayCommand OpenSourceLicenceCommand { get; set; }
        public RelayCommand PrivacyButtonCommand { get; set; }

        public AboutViewModel()
            : base()
        {
            WebButtonCommand = new RelayCommand(OnWebButtonCommand);
            EmailButtonCommand = new RelayCommand(OnEmailButtonCommand);
            OpenSourceLicenceCommand = new RelayCommand(OnOpenSourceLicenceButtonCommand);
            PrivacyButtonCommand = new RelayCommand(OnPrivacyButtonCommand);
        }

        /// <summary>
        /// AboutController calls this once, from its constructor, and passes its own handlers as
        /// the four actions.
        /// </summary>
        public void Init(string appVersion, string deviceID, string schemaVersion,
            Action webClicked, Action emailClicked, Action openSourceLicenceClicked,
            Action privacyButtonCLickedAction)
        {
            Version = appVersion;
            DeviceId = deviceID;
            SchemaVersion = schemaVersion;
            _WebButtonClickedAction = webClicked;
            _EmailButtonClickedAction = emailClicked;
            _OpenSourceLicenceButtonClickedAction = openSourceLicenceClicked;
            _PrivacyButtonCLickedAction = privacyButtonCLickedAction;
        }

        public void OnWebButtonCommand()
        {
            if (_WebButtonClickedAction != null) _WebButtonClickedAction();
        }

        public void OnEmailButtonCommand()
        {
            if (_EmailButtonClickedAction != null) _EmailButtonClickedAction();
        }

        public void OnOpenSourceLicenceButtonCommand()
        {
            if (_OpenSourceLicenceButtonClickedAction != null) _OpenSourceLicenceButtonClickedAction();

        }

        /// <summary>
        /// This method is private but still reachable through PrivacyButtonCommand, which captured
        /// it in the constructor.
        /// </summary>
        void OnPrivacyButtonCommand()
        {
            if (_PrivacyButtonCLickedAction != null) _PrivacyButtonCLickedAction();
        }

        public override void Destroy()
        {
            base.Destroy();
            // After Destroy, bindings that read these command properties get null.
            WebButtonCommand = null;
            EmailButtonCommand = null;
            OpenSourceLicenceCommand = null;
            PrivacyButtonCommand = null;
            _WebButtonClickedAction = null;
            _EmailButtonClickedAction = null;
            _OpenSourceLicenceButtonClickedAction = null;
            _PrivacyButtonCLickedAction = null;
        }
    }
}
