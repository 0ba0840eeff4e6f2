/*
 * Stands in for message boxes by writing each requested dialog to Trace.LogInfo instead of showing
 * it. Error, warning and plain Show calls log their text and then, when a completion callback is
 * given, run it at once, so code waiting on dismissal continues synchronously. Question calls only
 * log, and their answer callbacks are never invoked. The state members report that nothing is
 * displayed and keep no state.
 */
using System;
using AldeLin.State; 
using AldeLin.Utils;

namespace AldeLin.Diagnostics.Utils
{
    class MessageBoxHelper : IMessageBoxHelper
    {
        #region Public Methods

        /// <summary>
        /// Logs with a "MessageBox (Error) : " prefix, then runs finishedAction on the calling
        /// thread before returning; a null action is skipped.
        /// </summary>
        public void ShowError(string error, Action finishedAction)
        {
            Trace.LogInfo("MessageBox (Error) : " + error);
            if (finishedAction != null)
            {
                finishedAction();
            }
        }

        /// <summary>
        /// The owner argument is ignored; behavior matches the two-argument overload.
        /// </summary>
        public void ShowError(string error, Action finishedAction, object owner)
        {
            Trace.LogInfo("MessageBox (Error) : " + error);
            if (finishedAction != null)
            {
                finishedAction();
            }
        }

        /// <summary>
        /// Logs ex.ToString(), which includes the exception type, message and stack trace. A null
        /// ex throws NullReferenceException before the callback runs.
        /// </summary>
        public void ShowError(Exception ex, Action finishedAction)
        {
            Trace.LogInfo("MessageBox (Error) : " + ex.ToString());
            if (finishedAction != null)
            {
                finishedAction();
            }
        }

        public void ShowError(Exception ex, Action finishedAction, object owner)
        {
            Trace.LogInfo("MessageBox (Error) : " + ex.ToString());
            if (finishedAction != null)
            {
                finishedAction();
            }
        }

        /// <summary>
        /// The full flag and owner are ignored; the whole ToString() text is logged either way.
        /// </summary>
        public void ShowError(Exception ex, bool full, Action finishedAction, object owner)
        {
            Trace.LogInfo("MessageBox (Error) : " + ex.ToString());
            if (finishedAction != null)
            {
                finishedAction();
            }
        }

        public void ShowWarning(string warning, Action finishedAction)
        {
            Trace.LogInfo("MessageBox (Warning): " + warning);
            if (finishedAction != null)
            {
                finishedAction();
            }
        }

        public void ShowWarning(string warning, Action finishedAction, object owner)
        {
            Trace.LogInfo("MessageBox (Warning): " + warning);
            if (finishedAction != null)
            {
                finishedAction();
            }
        }

        /// <summary>
        /// Forwards with a null owner so both overloads share one path.
        /// </summary>
        public void ShowWarningWithCheckBox(string warning, string checkBoxText, Action<bool> finishedAction)
        {
            ShowWarningWithCheckBox(warning, checkBoxText, finishedAction, null);
        }

        public void ShowWarningWithCheckBox(string warning, string checkBoxText, Action<bool> finishedAction, object owner)
        {
            Trace.LogInfo("MessageBox (Warning): " + warning);
            if (finishedAction != null)
            {
                // The checkbox is always reported as unchecked.
                finishedAction(false);
            }
        }

        /// <summary>
        /// The title goes into the log prefix; for example, title "Info" and text "Saved" give
        /// "MessageBox (Info): Saved".
        /// </summary>
        public void Show(string title, string text, Action finishedAction)
        {
            Trace.LogInfo("MessageBox (" + title + "): " + text);
            if (finishedAction != null)
            {
                finishedAction();
            }
        }

        public void Show(string title, string text, Action finishedAction, object owner)
        {
            Trace.LogInfo("MessageBox (" + title + "): " + text);
            if (finishedAction != null)
            {
                finishedAction();
            }
        }

        /// <summary>
        /// Only logs; finishedAction is never called, so a caller that continues inside the
        /// callback does not continue.
        /// </summary>
        public void ShowYesNoQuestion(string question, Action<bool> finishedAction)
        {
            Trace.LogInfo("MessageBox (Yes/No): " + question);
        }

        public void ShowYesNoQuestion(string question, Action<bool> finishedAction, object owner)
        {
            Trace.LogInfo("MessageBox (Yes/No): " + question);
        }

        public void ShowYesNoQuestion(string title, string question, Action<bool> finishedAction)
        {
            Trace.LogInfo("MessageBox (Yes/No - " + title + "): " + question);
        }

    

        public void ShowYesNoQuestion(string title, string question, Action<bool> finishedAction, object owner)
        {
            Trace.LogInfo("MessageBox (Yes/No - " + title + "): " + question);
        }

        public void ShowOKCancelQuestion(string title, string question, Action<bool> finishedAction, object owner)
        {
            Trace.LogInfo("MessageBox (Ok/Cancel - " + title + "): " + question);
        }

        /// <summary>
        /// Logs under the Ok/Cancel label whatever isOkCancel is, and resultAction is never called.
        /// </summary>
        public void ShowQuestionWithCheckbox(string title, string question, string checkBoxText, bool isOkCancel, Action<bool, bool> resultAction)
        {
            Trace.LogInfo("MessageBox (Ok/Cancel - " + title + "): " + question);
        }

        public void ShowQuestionWithCheckbox(string title, string question, string checkBoxText, bool isOkCancel, Action<bool, bool> resultAction, object owner)
        {
            Trace.LogInfo("MessageBox (Ok/Cancel - " + title + "): " + question);
        }

        /// <summary>
        /// Logs title and message only; the id, buttons and finishedAction are not used, so no
        /// button index is ever reported.
        /// </summary>
        public void ShowQuestionWithButtons(string id, string title, string message, AldeLin.Utils.Modal.ModalDialogButton[] buttons, Action<int, bool> finishedAction)
        {
            Trace.LogInfo("MessageBox (" + title + "): " + message);
        }
        public void ShowQuestionWithButtons(string title, string message, AldeLin.Utils.Modal.ModalDialogButton[] buttons, Action<int, bool> finishedAction)
        {
            Trace.LogInfo("MessageBox (" + title + "): " + message);
        }
        public void ShowQuestionWithButtons(string title, string message, AldeLin.Utils.Modal.ModalDialogButton[] buttons, Action<int, bool> finishedAction, object owner)
        {
            Trace.LogInfo("MessageBox (" + title + "): " + message);
        }

        /// <summary>
        /// The checkBoxText is not logged.
        /// </summary>
        public void ShowQuestionWithButtons(string title, string message, AldeLin.Utils.Modal.ModalDialogButton[] buttons, Action<int, bool> finishedAction, object owner, string checkBoxText)
        {
            Trace.LogInfo("MessageBox (" + title + "): " + message);
        }

        #endregion

        #region Interface Implementation

        /// <summary>
        /// Always false, so callers never see a box as open.
        /// </summary>
        public bool IsDisplayed
        {
            get { return false; }
        }

        /// <summary>
        /// Returns null, so there is no state to save or restore, and a caller reading it gets
        /// null.
        /// </summary>
        public MessageBoxState GetState()
        {
            return null;
        }

        /// <summary>
        /// Does nothing with the state it is given.
        /// </summary>
        public void Show(MessageBoxState state)
        {
            
        }

        public void Destroy()
        {
        }

        #endregion
    }
}
