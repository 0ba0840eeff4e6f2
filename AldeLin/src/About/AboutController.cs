/*
 * Fills the About view with the platform version, the device id and a fixed schema string, and
 * wires its four buttons. Web and email use the handlers inherited from ControllerBase, the
 * licence button opens a nested modal dialog, and the privacy button opens a web page.
 */
using System;
using AldeLin.Resources.Strings;
using AldeLin.Utils;
using AldeLin.Utils.Modal;
using AldeLin.ViewModelController;

namespace AldeLin.About
{
    public class AboutController : ControllerBase
    {
        private IAboutView _View;

        public AboutController(IAboutView view)
            : base(view)
        {
            _View = view;
            string version = MNPlatform.Inst.Version;
            // The displayed version is the platform version with "b" appended, so "1.2.3" is shown
            // as "1.2.3b".
            version += "b";
            _View.Init(version, DeviceHelper.GetDeviceId(), "4.9",
                       OnWebButtonClicked, OnEmailButtonClicked, OnOpenSourceLicenceButtonClicked, OnPrivacyButtonClicked);
        }

        public void OnOpenSourceLicenceButtonClicked()
        {
            IOpenSourceLicenseView vm = MNPlatform.Inst.ViewFactory.CreateOpenSourceLicenseView();
            OpenSourceLicenseController ctrl=new OpenSourceLicenseController(vm);
            // This controller is the owner of the nested licence dialog, and the OK button is
            // built with an empty callback.
            MNPlatform.Inst.ModalDialogHandler.ShowModalDialog(this,Strings.TITLE_OPEN_SOURCE_LIC, ctrl
                , ModalDialogButtonListHelper.GetOKButton(()=>{}), ModalDialogSize.FullHeight,ModalDialogStyle.AldeLinBlue);
        }

        void OnPrivacyButtonClicked()
        {
            MNPlatform.Inst.ExtraActionHelper.ShowWebSite("http://product-site.example/privacy");
        }
    }
}
