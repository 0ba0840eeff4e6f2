/*
 * Implements progress reporting and blocking message dialogs for a view model. Progress state
 * changes are announced through MNPlatform.Inst.BeginInvoke. Each Show method goes through
 * HandleShow, which hides any visible progress indicator, opens the dialog through the dispatcher,
 * blocks the calling thread until the dialog reports a result and then restores the indicator.
 * Dialogs without a meaningful answer report false, and their result is discarded.
 */
using AldeLin.Common.ViewModelController;
using AldeLin.Utils;
using System;

namespace AldeLin.ViewModelController
{
    public class ProgressViewModelBase : MNViewModelBase, IProgressView
    {
        private bool _IsProgressVisible;
        public bool IsProgressVisible
        {
            get { return _IsProgressVisible; }
            set
            {
                // The value is stored at once, while the change notification and
                // ProgressVisibilityChanged run later on the dispatcher.
                if (_IsProgressVisible == value) return;

                _IsProgressVisible = value;

                MNPlatform.Inst.BeginInvoke.Invoke(() =>
                {
                    RaisePropertyChanged("IsProgressVisible");

                    if (ProgressVisibilityChanged != null) ProgressVisibilityChanged();
                });
            }
        }

        public Action ProgressVisibilityChanged;

        private string _ProgressMessage;
        public string ProgressMessage
        {
            get { return _ProgressMessage; }
            set
            {
                // Unlike IsProgressVisible, the field is written only inside the dispatched
                // action, so the getter returns the old text until that action runs.
                if (_ProgressMessage == value) return;

                MNPlatform.Inst.BeginInvoke.Invoke(() =>
                {
                    _ProgressMessage = value;
                    RaisePropertyChanged("ProgressMessage");
                });
            }
        }

        public void InvokeFinished(Action<object> invokable, object param)
        {
            // Runs the callback with its parameter through the dispatcher instead of on the
            // calling thread.
            MNPlatform.Inst.BeginInvokeWithParam.Invoke(invokable, param);
        }

        public bool ShowYesNoQuestion(string title, string question)
        {
            return ShowYesNoQuestion(title, question, null);
        }

        public bool ShowYesNoQuestion(string title, string question, object owner)
        {
            return HandleShow<bool>(result => MNPlatform.Inst.MessageBoxHelper.ShowYesNoQuestion(title, question, result, owner));
        }

        public bool ShowOKCancelQuestion(string title, string question)
        {
            return ShowOKCancelQuestion(title, question, null);
        }

        public bool ShowOKCancelQuestion(string title, string question, object owner)
        {
            return HandleShow<bool>(action => MNPlatform.Inst.MessageBoxHelper.ShowOKCancelQuestion(title, question, action, owner));
        }

        public void ShowWarning(string warning)
        {
            ShowWarning(warning, null);
        }

        public void ShowWarning(string warning, object owner)
        {
            // The warning has no answer, so closing it reports false to release the waiting
            // thread.
            HandleShow<bool>(action => MNPlatform.Inst.MessageBoxHelper.ShowWarning(warning, () => action(false), owner));
        }

        public bool ShowQuestionWithCheckbox(string title, string question, string checkBoxText, Action<bool, bool> resultAction)
        {
            return ShowQuestionWithCheckbox(title, question, checkBoxText, resultAction, null);
        }

        public bool ShowQuestionWithCheckbox(string title, string question, string checkBoxText, Action<bool, bool> resultAction, object owner)
        {
            // The caller's result action runs before the waiting thread is released, so the two
            // never use the same database at once.
            return HandleShow<bool>(action => MNPlatform.Inst.MessageBoxHelper.ShowQuestionWithCheckbox(title, question, checkBoxText, false, (ok, isChecked) =>
            {
                if (resultAction != null) resultAction(ok, isChecked);
                action(ok);
            }, owner));
        }

        public int ShowQuestionWithButtons(string title, string question, Utils.Modal.ModalDialogButton[] buttons)
        {
            return ShowQuestionWithButtons(title, question, buttons, null);
        }

        public int ShowQuestionWithButtons(string title, string question, Utils.Modal.ModalDialogButton[] buttons, object owner)
        {
            // Returns the index of the pressed button and ignores the checkbox state.
            return HandleShow<int>(action => MNPlatform.Inst.MessageBoxHelper.ShowQuestionWithButtons(title, question, buttons, (index, isChecked) => action(index), owner));
        }

        public void Show(string title, string text)
        {
            HandleShow<bool>(action => MNPlatform.Inst.MessageBoxHelper.Show(title, text, () => action(false), null));
        }

        /// <summary>
        /// Blocks until the dialog calls back, so it must be called from a thread other than the
        /// one BeginInvoke runs its actions on; otherwise the dialog never opens and WaitOne never
        /// returns.
        /// </summary>
        private T HandleShow<T>(Action<Action<T>> action)
        {
            // The AutoResetEvent starts unsignalled, and the dialog's callback stores the result
            // before setting it.
            System.Threading.EventWaitHandle waitHandle = new System.Threading.AutoResetEvent(false);
            T result = default(T);
            bool progressShown = HandleProgressView();

            MNPlatform.Inst.BeginInvoke.Invoke(() =>
            {
                action(x =>
                {
                    result = x;
                    waitHandle.Set();
                });
            });

            waitHandle.WaitOne();
            // For example, with progress visible, HandleProgressView hides it and returns true,
            // the dialog runs, and visibility is set back to true here; with progress hidden, it
            // stays hidden.
            if (progressShown)
            {
                IsProgressVisible = true;
            }
            return result;
        }

        private bool HandleProgressView()
        {
            bool progressShown = false;
            if (IsProgressVisible)
            {
                IsProgressVisible = false;
                progressShown = true;
            }
            return progressShown;
        }

        public void CheckConfigurationIsProper(bool isOfflineAdminEnabled)
        {
            //Empty
        }

        public override void Destroy()
        {
            base.Destroy();
            ProgressVisibilityChanged = null;
            // This goes through the property, so a non-null message is cleared by a dispatched
            // action that may run after Destroy returns.
            ProgressMessage = null;
        }
    }
}
