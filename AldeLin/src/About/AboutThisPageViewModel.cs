/*
 * View model behind the About-this-page dialog. Init copies the controller's values into bindable
 * properties and stores the click callback, and OpenWebServiceURLCommand forwards to that
 * callback. Destroy drops the callback, so any later command invocation does nothing.
 */
using System;
using GalaSoft.MvvmLight.Command;
using AldeLin.Common.ViewModelController;

namespace AldeLin.About
{
    public class AboutThisPageViewModel : MNViewModelBase, IAboutThisPageView
    {
        /// <summary>
        /// Null before Init and after Destroy; OnOpenWebServiceURLCommand checks for that before
        /// invoking it.
        /// </summary>
        public Action _OnWebServiceURLClicked;

        #region Properties
        public String PageID { get; set; }
        public String ServiceName { get; set; }
        public String WebServiceURL { get; set; }
        public String UserName { get; set; }
        public String Domain { get; set; }
        public RelayCommand OpenWebServiceURLCommand { get; set; }

        /// <summary>
        /// The controller passes false here for Office 365 logins, so the domain is shown only for
        /// other login types.
        /// </summary>
        public bool DomainIsVisible
        {
            get; set;
        }

        #endregion

        public AboutThisPageViewModel()
            : base()
        {
            // The command is created here, before Init has supplied any callback; the null check
            // in its handler covers that gap.
            OpenWebServiceURLCommand = new RelayCommand(OnOpenWebServiceURLCommand);
        }

        public void Init(int objectId, string serviceName, string webServiceUrl, string userName, string domain,
                         Action onWebServiceURLClicked, bool isDomainVisible)
        {
            // The numeric object id is stored as text, so 21 becomes "21".
            this.PageID = Convert.ToString(objectId);
            this.ServiceName = serviceName;
            this.WebServiceURL = webServiceUrl;
            this.UserName = userName;
            this.Domain = domain;
            this._OnWebServiceURLClicked = onWebServiceURLClicked;
            this.DomainIsVisible = isDomainVisible;

        }

        public void OnOpenWebServiceURLCommand()
        {
            if (_OnWebServiceURLClicked != null) _OnWebServiceURLClicked();
        }

        public override void Destroy()
        {
            base.Destroy();
            _OnWebServiceURLClicked = null;
        }
    }
}
