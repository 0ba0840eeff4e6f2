/*
 * Fills the About-this-page view with the page's object id, name and web service URL, plus the
 * signed-in user and domain, and opens that URL when the view reports a click. The URL is looked
 * up once during construction and kept in a field that the click handler reads later.
 */
using AldeLin.Login;
using AldeLin.Model.Configuration;
using AldeLin.Utils;
using AldeLin.ViewModelController;

namespace AldeLin.About
{
    internal class AboutThisPageController : ControllerBase
    {
        IAboutThisPageView _View;
        private string _WebserviceURL;

        public AboutThisPageController(IAboutThisPageView view, Page page) : base(view)
        {
            _View = view;
            LoginConfiguration cfg = SessionManager.Instance.LoginConfiguration;
            string userName;
            // Office 365 logins show the O365 user id and hide the domain. Other logins show the
            // plain user name and keep the domain visible.
            if (cfg.IsO365Auth)
                userName = cfg.O365UserID;
            else
                userName = cfg.Username;
            _View.Init(page.ObjectID,page.Name,
                       GetPageUrl(page), userName, cfg.Domain,
                       OnWebServiceURLClicked,
                       cfg.IsO365Auth == false);
        }

        private string GetPageUrl(Page page)
        {
            // This has a side effect: it caches the URL for OnWebServiceURLClicked. It runs inside
            // the constructor, so the field is set before the view can raise any click.
            _WebserviceURL=SessionManager.Instance.SOAPCaller.GetWebServiceURL(page);
            return _WebserviceURL;
        }

        private void OnWebServiceURLClicked()
        {
            MNPlatform.Inst.ExtraActionHelper.ShowWebSite(_WebserviceURL);
        }
    }
}
