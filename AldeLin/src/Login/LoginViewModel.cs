/*
 * Bindable login page model implementing `ILoginView`. It stores the controller's callbacks,
 * exposes commands that call them, and raises change notifications for the labels and visibility
 * flags derived from the displayed configuration. Several view members required by the interface
 * do nothing here.
 */
using System;
using System.IO;
using GalaSoft.MvvmLight.Command;
using AldeLin.Controls.ScrollText;
using AldeLin.Pages;
using AldeLin.Resources.Strings;
using AldeLin.ViewModelController;

namespace AldeLin.Login
{
    public class LoginViewModel : PageViewModelBase, ILoginView
    {
        #region Fields

        /// <summary>
        /// Configuration bound by the page; its password is what the login command sends.
        /// </summary>
        private LoginConfiguration _LoginConfiguration;
        private Action<string, string> _DelLogin;
        private Action _DelShowLoginConfigs;
        /// <summary>
        /// File import callback, set through `SetFileAction` and cleared in `Destroy`.
        /// </summary>
        public Action<MemoryStream> FileAction;

        #endregion

        #region Properties

        public RelayCommand LoginButtonCommand { get; set; }
        public RelayCommand ShowLoginConfigsButtonCommand { get; set; }

        public override bool IsMainMenuVisible { get { return true; } }

        public override bool IsCloseButtonVisible
        {
            get
            {
                return false;
            }
        }

        public String UserNameOrIdLabel { get; private set; }

        public String UserNameOrId { get; private set; }

        #endregion

        #region Constructors

        public LoginViewModel()
        {
            // Both commands share `CanExecuteLogin`, so they are disabled while progress is
            // visible.
            LoginButtonCommand = new RelayCommand(OnLoginButtonCommand, CanExecuteLogin);
            ShowLoginConfigsButtonCommand = new RelayCommand(OnShowLoginConfigsButtonCommand, CanExecuteLogin);
        }

        #endregion
        
        #region ILoginView implementation

        public void SetLoginButtonClicked(Action<string, string> delLogin)
        {
            _DelLogin = delLogin;
        }

        public void SetShowLoginConfigurationsButtonClicked(Action delShowLoginConfigs)
        {
            _DelShowLoginConfigs = delShowLoginConfigs;
        }

        /// <summary>
        /// The labels are set before the configuration, so the notifications raised by its setter
        /// carry the new label values.
        /// </summary>
        public void InitLoginConfig(LoginConfiguration loginConfiguration, string userLabelTitle, string userValue)
        {
            UserNameOrIdLabel = userLabelTitle;
            UserNameOrId = userValue;

            this.LoginConfiguration = loginConfiguration;
            this.PageImagePath = "icon.png";
            RaisePropertyChanged("PageImagePath");
        }

        public LoginConfiguration LoginConfiguration 
        {
            get 
            { 
                return _LoginConfiguration; 
            }
            set 
            {
                // Compares references, so passing the same object again raises no notifications.
                if (_LoginConfiguration == value) 
                    return;

                _LoginConfiguration = value; 

                // The visibility flags and labels depend on this configuration, so each is
                // re-announced when it changes.
                RaisePropertyChanged("LoginConfiguration"); 
                RaisePropertyChanged("IsUserNameVisible"); 
                RaisePropertyChanged("IsPasswordAndDomainVisible"); 
                RaisePropertyChanged("UserNameOrId"); 
                RaisePropertyChanged("UserNameOrIdLabel");
            }
        }

        #endregion
        
        public void SetCloseButtonClicked(Action closeDialog)
        {
            
        }

        public void SetFileAction(Action<MemoryStream> fileAction)
        {
            FileAction = fileAction;
        }

        public void Close()
        {
        }

        public void SetOnClosed(Action delClosed)
        {
        }

        public void SetHelpButtonClicked(Action delHelp)
        {
        }

        public void AddContextMenuItem(int index, string text, EventHandler del)
        {
        }

        public void ReplaceContextMenuItem(int index, string text)
        {
        }

        private bool CanExecuteLogin()
        {
            return IsProgressVisible == false;
        }

        public void OnLoginButtonCommand()
        {
            // Sends the bound password with a null language, which `StartLogin` turns into the
            // current language.
            _DelLogin(LoginConfiguration.Password, null);
        }

        public void OnShowLoginConfigsButtonCommand()
        {
            _DelShowLoginConfigs();
        }

        public override void OnToolBarCommand(PageToolbarItemViewModel toolbarItem, MNRect rect)
        {
        }

        /// <summary>
        /// Visible when there is no configuration; hidden for demo connections.
        /// </summary>
        public bool IsUserNameVisible
        {
            get { return LoginConfiguration == null || LoginConfiguration.IsConnectedToDemo == false; }
        }

        public bool IsPasswordAndDomainVisible
        {
            // Hidden for demo and O365 configurations; visible when there is no configuration.
            get { return LoginConfiguration == null || (LoginConfiguration.IsConnectedToDemo == false && LoginConfiguration.IsO365Auth == false); }
        }

        public string GetPassword()
        {
            return LoginConfiguration.Password;
        }

        public void BaseDispose()
        {
        }

        public override Controls.ScrollText.ScrollTextViewModel Title
        {
            get 
            {             
                return new ScrollTextViewModel { Text = Strings.LOGIN_TITLE };
            }
        }

        /// <summary>
        /// Drops the controller callbacks after the base teardown.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();
            _DelLogin = null;
            FileAction = null;
            _DelShowLoginConfigs = null;
        }
    }
}
