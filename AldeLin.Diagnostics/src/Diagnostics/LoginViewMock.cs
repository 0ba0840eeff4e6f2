/*
 * Implements ILoginView with no user interface so a login flow can run unattended. The flow hands
 * over its login delegate, which is stored for a driver to invoke, and progress messages go to the
 * trace log. The flow reports completion through InvokeFinished, which runs the callback and then
 * signals _Finished for any thread waiting on it. Offline data download prompts are answered yes
 * automatically. Most other dialogs throw NotImplementedException carrying their text.
 */
using AldeLin.Common;
using AldeLin.Common.ViewModelController;
using AldeLin.Login;
using AldeLin.Pages;
using AldeLin.Resources.Strings;
using AldeLin.Utils;
using AldeLin.Utils.Modal;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace AldeLin.Diagnostics
{
    class LoginViewMock : ILoginView
    {

        /// <summary>
        /// Starts unsignalled and is set only by InvokeFinished; as a manual-reset event it stays
        /// signalled once set.
        /// </summary>
        public ManualResetEvent _Finished = new ManualResetEvent(false);

        /// <summary>
        /// Holds the delegate from SetLoginButtonClicked; nothing in this class invokes it, so
        /// whatever drives this view must call it with the two strings.
        /// </summary>
        public Action<string, string> _DelLogin;

        public void SetLoginButtonClicked(Action<string, string> delLogin)
        {
            _DelLogin = delLogin;
        }

        public void SetTitle(string title)
        {
        }

        public int PageWidth
        {
            set
            {
            }
        }

        public void SetMainMenuClicked(Func<List<MNMenuItem>> mainMenuClicked)
        {
        }

        public void SetMainMenuItemClicked(Action<string> mainMenuItemClicked)
        {
        }

        public void SetCloseClicked(Action del)
        {
        }

        public string PageImagePath
        {
            get
            {
                throw new NotImplementedException();
            }

            set
            {
                throw new NotImplementedException();
            }
        }

        public void SetIsOffline(bool offline)
        {
        }
        public void SetConnectionState(ConnDisplayedState state)
        {
        }

        public void SetOnKeyEventOccured(Func<MNKeyEventData, bool> onKeyEventOccured)
        {
        }

        public bool HandleKeyEvent(MNKeyEventData keyEventData)
        {
            return false;
        }

        /// <summary>
        /// Reports the UI as ready at all times.
        /// </summary>
        public bool IsUIReady
        {
            get
            {
                return true;
            }
        }

        private bool _IsProgressVisible = false;
        public bool IsProgressVisible
        {
            get
            {
                return _IsProgressVisible;
            }

            set
            {
                _IsProgressVisible = value;
            }
        }

        private string _ProgressMessage = "";
        public string ProgressMessage
        {
            get
            {
                return _ProgressMessage;
            }

            // Every assigned message is also written to the trace log, the only record of login
            // progress this view keeps.
            set
            {
                _ProgressMessage = value;
                Trace.LogInfo("Progress message : " + value);
            }
        }

        /// <summary>
        /// Runs the callback synchronously on the calling thread before logging and signalling; if
        /// the callback throws, the log line is skipped and _Finished is never set.
        /// </summary>
        public void InvokeFinished(Action<object> invokable, object param)
        {
            invokable(param);
            Trace.LogInfo("Login finished");
            _Finished.Set();
        }

        public bool ShowYesNoQuestion(string title, string question)
        {
            // Only the two offline download questions, compared by string equality with the
            // resource texts, are answered yes; any other question throws with its text so the
            // unexpected prompt is visible.
            if (question == Strings.OFFLINE_DOWNLOAD_DATA_REQUIRED || question == Strings.OFFLINE_DOWNLOAD_DATA_REFRESH)
            {
                return true;
            }
            throw new NotImplementedException(question);
        }

        /// <summary>
        /// Unlike the overload without an owner, this one answers nothing automatically and throws
        /// for every question.
        /// </summary>
        public bool ShowYesNoQuestion(string title, string question, object owner)
        {
            throw new NotImplementedException(question);
        }

        public bool ShowOKCancelQuestion(string title, string question)
        {
            throw new NotImplementedException(question);
        }

        public bool ShowOKCancelQuestion(string title, string question, object owner)
        {
            throw new NotImplementedException(question);
        }

        public void ShowWarning(string warning)
        {
            throw new NotImplementedException(warning);
        }

        public void ShowWarning(string warning, object owner)
        {
            throw new NotImplementedException(warning);
        }

        public bool ShowQuestionWithCheckbox(string title, string question, string checkBoxText,
                                             Action<bool, bool> resultAction)
        {
            // Answers yes to the same two offline prompts, but resultAction is never called, so no
            // checkbox state is reported back.
            if (question == Strings.OFFLINE_DOWNLOAD_DATA_REQUIRED || question == Strings.OFFLINE_DOWNLOAD_DATA_REFRESH)
            {
                return true;
            }
            throw new NotImplementedException(question);
        }

        public bool ShowQuestionWithCheckbox(string title, string question, string checkBoxText,
                                             Action<bool, bool> resultAction, object owner)
        {
            throw new NotImplementedException(question);
        }

        public int ShowQuestionWithButtons(string title, string question, ModalDialogButton[] buttons)
        {
            throw new NotImplementedException(question);
        }

        public int ShowQuestionWithButtons(string title, string question, ModalDialogButton[] buttons, object owner)
        {
            throw new NotImplementedException(question);
        }

        public void Show(string title, string text)
        {
            throw new NotImplementedException(text);
        }

        public void SetOnLoadedDelegate(Action onLoadedDel)
        {
            throw new NotImplementedException();
        }

        public void CheckConfigurationIsProper(bool isOfflineAdminEnabled)
        {
        }

        /// <summary>
        /// Set only by InitLoginConfig; GetPassword reads it, so calling GetPassword first
        /// dereferences null and throws NullReferenceException.
        /// </summary>
        LoginConfiguration _LoginConfig;
        public void InitLoginConfig(LoginConfiguration loginConfiguration, string userLabelTitle, string userValue)
        {
            _LoginConfig = loginConfiguration;
        }

        public void SetShowLoginConfigurationsButtonClicked(Action delShowLoginConfigs)
        {
        }

        public string GetPassword()
        {
            // Returns the password stored in the login configuration rather than anything typed by
            // a user.
            return _LoginConfig.Password;
        }

        public void SetFileAction(Action<MemoryStream> fileAction)
        {
        }

        public void Destroy()
        {
        }
    }
}
