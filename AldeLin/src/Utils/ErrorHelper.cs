/*
 * Turns exceptions into dialogs for the user. Each display path first checks for HtmlException,
 * whose message is rendered as HTML in a full-height modal with one OK button. Any other exception
 * goes to the platform message box as plain text: as an error from ShowError, or as a warning from
 * ShowConfigLoadedException. The ShowError overloads all funnel into the four-argument form, which
 * uses GetErrorMessage to build the text it shows.
 */
using System;
using System.Linq;
using System.Text;
using AldeLin.ViewModelController;
using AldeLin.WebService;
using AldeLin.WebService.Exceptions;
using AldeLin.Resources.Strings;
using AldeLin.Utils.Modal;

namespace AldeLin.Utils
{
    public static class ErrorHelper
    {
        public static void ShowHtmlException(HtmlException ex, Action finishedAction, object owner)
        {
            IHtmlView view = MNPlatform.Inst.ViewFactory.CreateHtmlView();
            view.Init(ex.Message);
            ControllerWithViewBase controller = new ControllerWithViewBase(view);

            // finishedAction is handed to the OK button rather than being called here.
            MNPlatform.Inst.ModalDialogHandler.ShowModalDialog(
                owner, 
                Strings.ERROR_TITLE,
                controller, 
                ModalDialogButtonListHelper.GetOKButton(finishedAction),
                ModalDialogSize.FullHeight,
                ModalDialogStyle.AldeLinBlue);
        }

        /// <summary>
        /// Kept beside the optional-parameter overload so that ShowError(ex, action) binds here,
        /// because C# prefers the candidate that needs no omitted optional arguments.
        /// </summary>
        public static void ShowError(Exception ex, Action finishedAction)
        {
            ShowError(ex, finishedAction, null);
        }

        public static void ShowError(Exception ex, Action finishedAction = null, object owner = null)
        {
            ShowError(ex, false, finishedAction, owner);
        }

        public static void ShowError(Exception ex, bool full, Action finishedAction, object owner)
        {
            if (ex is HtmlException)
            {
                ShowHtmlException((HtmlException)ex, finishedAction, owner);
                return;
            }

            StringBuilder sb = GetErrorMessage(ex);

            // Only the four-argument call can set full; the stack trace then follows the message
            // on a new line.
            if (full)
            {
                sb.AppendLine();
                sb.Append(ex.StackTrace);
            }

            MNPlatform.Inst.MessageBoxHelper.ShowError(sb.ToString(), finishedAction, owner);
        }

        public static StringBuilder GetErrorMessage(Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            
            // Only the direct inner exceptions are listed, one message per line with no trailing
            // newline: for inners "A" and "B" the text is A, a newline, then B. An aggregate with
            // no inners yields an empty builder.
            if (ex is AggregateException)
            {
                AggregateException aggregateException = (AggregateException)ex;
                for (int i = 0; i < aggregateException.InnerExceptions.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.AppendLine();
                    }
                    sb.Append(aggregateException.InnerExceptions[i].Message);
                }
            }
            else
            {
                sb.Append(ex.Message);
            }

            return sb;
        }

        //If there is a problem connection configured aplication, will return a wrapper ConfigLoadedException exception, this method adjust it.
        public static Exception GetRealExFromConfigLoadedError(ConfigLoadedException ex)
        {
            if (ex.InnerException == null)
            {
                return ex;
            }

            // A LoginException is skipped over as well, and what it wraps is returned instead.
            if (ex.InnerException is Login.LoginException)
            {
                return ((Login.LoginException)ex.InnerException).InnerException;
            }

            return ex.InnerException;
        }

        public static void ShowConfigLoadedException(Exception ex, Action finishAction)
        {
            if (ex is HtmlException)
            {
                ShowHtmlException((HtmlException)ex, finishAction, null);
                return;
            }

            MNPlatform.Inst.MessageBoxHelper.ShowWarning(ex.Message, finishAction);
        }
    }
}
