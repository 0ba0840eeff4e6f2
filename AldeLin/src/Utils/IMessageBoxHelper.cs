/*
 * Declares modal message boxes (errors, warnings, plain messages, yes/no and OK/cancel questions,
 * checkbox questions, custom button sets) that report the user's answer through a callback rather
 * than a return value. Most kinds come in pairs, one without and one with an owner object.
 * GetState and Show(MessageBoxState) share the MessageBoxState type, so a state taken from one can
 * be passed to the other.
 */
using AldeLin.State;
using AldeLin.Utils.Modal;

namespace AldeLin.Utils
{
    public interface IMessageBoxHelper
    {
        void ShowError (string error, System.Action finishedAction = null);
        void ShowError (string error, System.Action finishedAction, object owner);
        void ShowWarning (string warning, System.Action finishedAction = null);
        void ShowWarning (string warning, System.Action finishedAction, object owner);
        /// <summary>
        /// The callback receives a single bool.
        /// </summary>
        void ShowWarningWithCheckBox (string warning, string checkBoxText, System.Action<bool> finishedAction);
        void ShowWarningWithCheckBox (string warning, string checkBoxText, System.Action<bool> finishedAction, object owner);
        void Show (string title, string text, System.Action finishedAction = null);
        void Show (string title, string text, System.Action finishedAction, object owner);
        void ShowYesNoQuestion (string question, System.Action<bool> finishedAction);
        void ShowYesNoQuestion (string question, System.Action<bool> finishedAction, object owner);
        void ShowYesNoQuestion (string title, string question, System.Action<bool> finishedAction);
        void ShowYesNoQuestion (string title, string question, System.Action<bool> finishedAction, object owner);
        void ShowOKCancelQuestion (string title, string question, System.Action<bool> finishedAction, object owner);
        /// <summary>
        /// isOkCancel selects between two button styles, and the callback receives two bool values.
        /// </summary>
        void ShowQuestionWithCheckbox (string title, string question, string checkBoxText, bool isOkCancel, System.Action<bool, bool> resultAction);
        void ShowQuestionWithCheckbox (string title, string question, string checkBoxText, bool isOkCancel, System.Action<bool, bool> resultAction, object owner);
        /// <summary>
        /// The callback receives an int and a bool. This overload alone takes a leading string id,
        /// and the last one alone takes checkbox text.
        /// </summary>
        void ShowQuestionWithButtons (string id, string title, string message, ModalDialogButton[] buttons, System.Action<int, bool> finishedAction);
        void ShowQuestionWithButtons (string title, string message, ModalDialogButton[] buttons, System.Action<int, bool> finishedAction);
        void ShowQuestionWithButtons (string title, string message, ModalDialogButton[] buttons, System.Action<int, bool> finishedAction, object owner);
        void ShowQuestionWithButtons (string title, string message, ModalDialogButton[] buttons, System.Action<int, bool> finishedAction, object owner, string checkBoxText);
        /// <summary>
        /// Read-only; there is no setter on the interface.
        /// </summary>
        bool IsDisplayed { get; }

        MessageBoxState GetState ();
        void Show (MessageBoxState state);
        /// <summary>
        /// Shares no signature with the owner-based Show overloads; it takes no arguments.
        /// </summary>
        void Destroy ();
    }
}
