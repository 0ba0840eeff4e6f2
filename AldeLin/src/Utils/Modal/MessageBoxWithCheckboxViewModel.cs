/*
 * Backs a message box that shows a title, a question and a checkbox. Title, question and checkbox
 * text are set once in the constructor and are read-only, so only the checkbox state can change
 * later, and each change raises a notification so a bound view updates.
 */
namespace AldeLin.Utils.Modal
{
    using GalaSoft.MvvmLight;

    using AldeLin.Common.ViewModelController;

    public class MessageBoxWithCheckboxViewModel : MNViewModelBase, IViewBase
    {
        private string _Title;
        private string _Question;
        private string _CheckBoxText;
        private bool _IsChecked;

        public string Title
        {
            get { return this._Title; }
        }

        public string Question
        {
            get
            {
                return this._Question;
            }
        }

        public string CheckBoxText
        {
            get
            {
                return this._CheckBoxText;
            }
        }

        public bool IsChecked
        {
            get
            {
                return this._IsChecked;
            }

            set
            {
                // There is no equality check, so the notification fires even when the same value
                // is set again.
                _IsChecked = value;

                this.RaisePropertyChanged("IsChecked");
            }
        }

        public MessageBoxWithCheckboxViewModel(string title, string question, string checkBoxText, bool isChecked)
        {
            this._Title = title;
            this._Question = question;
            this._CheckBoxText = checkBoxText;
            // Assigned to the field directly, so construction raises no change notification.
            this._IsChecked = isChecked;
        }

        public override void Destroy()
        {
            base.Destroy();
        }
    }
}
