/*
 * View contract filled by one Init call with version, device and schema strings and four click
 * callbacks.
 */
using System;

namespace AldeLin.About
{
    public interface IAboutView : IViewBase
    {
        void Init(string appVersion, string deviceID, string schemaVersion,
            System.Action webClicked, System.Action emailClicked, System.Action openSourceLicenceClicked, System.Action privacyButtonCLickedAction);
    }
}
