/*
 * View contract for progress state and modal dialogs. Every dialog method except Show has an
 * overload that adds an owner object. Questions return a bool, or an int when custom buttons are
 * given, and the checkbox question also passes two bools to a callback. InvokeFinished hands an
 * action and its parameter to the view, and CheckConfigurationIsProper takes the offline admin
 * flag.
 */
using AldeLin.Utils.Modal;
using System;

namespace AldeLin
{
    public interface IProgressView : IViewBase
    {
        bool IsProgressVisible { get; set; }
        string ProgressMessage { get; set; }

        void InvokeFinished(System.Action<object> invokable, object param);

        void Show(string title, string text);
        bool ShowYesNoQuestion(string title, string question);
        bool ShowYesNoQuestion(string title, string question, object owner);
        bool ShowOKCancelQuestion(string title, string question);
        bool ShowOKCancelQuestion(string title, string question, object owner);
        void ShowWarning(string warning);
        void ShowWarning(string warning, object owner);
        bool ShowQuestionWithCheckbox(string title, string question, string checkBoxText, System.Action<bool,bool> resultAction);
        bool ShowQuestionWithCheckbox(string title, string question, string checkBoxText, System.Action<bool, bool> resultAction, object owner);
        int ShowQuestionWithButtons(string title, string question, ModalDialogButton[] buttons);
        int ShowQuestionWithButtons(string title, string question, ModalDialogButton[] buttons, object owner);

        void CheckConfigurationIsProper(bool isOfflineAdminEnabled);
    }
}
