/*
 * Declares the login page: a login click passing two strings, a file action receiving a
 * MemoryStream, configuration setup with a user label and value, a button that lists
 * configurations, and password retrieval.
 */
using AldeLin.Model;
using AldeLin.Pages;
using System;
using System.IO;

namespace AldeLin.Login
{
    public interface ILoginView : IPageView, IProgressView
    {
        void SetLoginButtonClicked(Action<string, string> delLogin);

        void SetFileAction(Action<MemoryStream> fileAction);

        void InitLoginConfig(LoginConfiguration loginConfiguration, string userLabelTitle, string userValue);

        void SetShowLoginConfigurationsButtonClicked(Action delShowLoginConfigs);

        string GetPassword();
    }
}
