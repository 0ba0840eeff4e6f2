/*
 * A view model behind a date and time picker. Init sets which parts are visible, the starting
 * values and two callbacks, and creates the four commands the view binds to. The date and time
 * change commands store the picked value and, when both parts are shown, refresh the matching
 * title and raise its change notification. The Now and Clear commands only invoke the callbacks
 * given to Init. Destroy runs the base cleanup first and then drops the commands.
 */
using System;
using GalaSoft.MvvmLight.Command;
using AldeLin.Common.ViewModelController;
using AldeLin.ViewModelController;
using AldeLin.Utils;

namespace AldeLin.Card.ModifyControl
{
    /// <summary>
    /// Carries one picked value. The same type serves both date and time changes, and the handler
    /// that receives it decides which property it fills.
    /// </summary>
    public class DateTimeEventArgs:EventArgs
    {
        public DateTime DateOrTime { get; set; }
    }
    public class DateTimePickerControlViewModel : MNViewModelBase, IDateTimePickerControlView
    {
        /// <summary>
        /// Only Init sets these. The matching properties have no setter and raise no change
        /// notification, so they keep the values Init gave them.
        /// </summary>
        bool _IsDateVisible;
        bool _IsTimeVisible;
        bool _IsClearVisible;

        /// <summary>
        /// Callbacks from Init. PressedClear stays null when Init gets no clear callback.
        /// </summary>
        Action PressedNow;
        Action PressedClear;
        public bool IsDateVisible
        {
            get { return _IsDateVisible; }
        }
        public bool IsTimeVisible
        {
            get { return _IsTimeVisible; }
        }
        public bool IsClearVisible
        {
            get { return _IsClearVisible; }
        }
        public string TimeTitle
        {
            get;
            private set;
        }
        public string DateTitle
        {
            get;
            private set;
        }
        /// <summary>
        /// Setting TimeValue or DateValue raises no change notification, so the view does not see
        /// values that are set in code.
        /// </summary>
        public Nullable<DateTime> TimeValue
        {
            get;
            set;
        }
        public Nullable<DateTime> DateValue
        {
            get;
            set;
        }
        /// <summary>
        /// The commands are created here, so Init must run before they are bound. The Clear button
        /// shows only when a clear callback is given.
        /// </summary>
        public void Init(bool showDate, bool showTime, Nullable<DateTime> date, Nullable<DateTime> time, System.Action current, System.Action clear)
        {
            _IsDateVisible = showDate;
            _IsTimeVisible = showTime;
            DateValueChangedCommand = new RelayCommand<DateTimeEventArgs>(OnDateValueChangedCommand);
            TimeValueChangedCommand = new RelayCommand<DateTimeEventArgs>(OnTimeValueChangedCommand);
            ClearClickedCommand = new RelayCommand(OnClearClickedCommand);
            NowClickedCommand = new RelayCommand(OnNowClickedCommand);
            DateValue = date;
            TimeValue = time;
            PressedNow = current;
            if (clear == null)
            {
                _IsClearVisible = false;
            }
            else
            {
                _IsClearVisible = true;
                PressedClear = clear;
            }
            // The titles are filled only when date and time are both shown.
            if (_IsDateVisible && _IsTimeVisible)
            {
                // A null starting value leaves its title unset, while the other title is still
                // filled.
                if (DateValue != null)
                {
                    SetDateToTitle(DateValue.Value);
                }
                if (TimeValue != null)
                {
                    SetTimeToTitle(TimeValue.Value);
                }
            }
        }

        

        /// <summary>
        /// Uses the current culture's pattern with the invariant provider, so "/" in the pattern is
        /// printed as "/".
        /// </summary>
        private void SetDateToTitle(DateTime date)
        {
            DateTitle = date.ToString(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern, System.Globalization.CultureInfo.InvariantCulture);
        }
        private void SetTimeToTitle(DateTime time)
        {
            // Seconds are dropped from the long time pattern, for example "HH:mm:ss" becomes
            // "HH:mm".
            TimeTitle = time.ToString(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.LongTimePattern.Replace(":ss", ""), System.Globalization.CultureInfo.InvariantCulture);
        }

        public RelayCommand<DateTimeEventArgs> DateValueChangedCommand { get; set; }
        private void OnDateValueChangedCommand(DateTimeEventArgs e)
        {
            DateValue = e.DateOrTime;
            // The value is always stored, but the title is refreshed only in combined date and
            // time mode.
            if (_IsDateVisible && _IsTimeVisible)
            {
                SetDateToTitle(e.DateOrTime);
                RaisePropertyChanged("DateTitle");
            }
        }
        public RelayCommand<DateTimeEventArgs> TimeValueChangedCommand { get; set; }
        private void OnTimeValueChangedCommand(DateTimeEventArgs e)
        {
            // TimeValue gets the whole DateTime from the event, and the date part is kept along
            // with it.
            TimeValue = e.DateOrTime;
            if (_IsDateVisible && _IsTimeVisible)
            {
                SetTimeToTitle(e.DateOrTime);
                RaisePropertyChanged("TimeTitle");
            }
        }
        public RelayCommand ClearClickedCommand
        {
            get;
            set;
        }
        private void OnClearClickedCommand()
        {
            // PressedClear is set only when Init received a clear callback, and in that case
            // _IsClearVisible is true.
            PressedClear();
        }
        public RelayCommand NowClickedCommand { get; set; }
        private void OnNowClickedCommand()
        {
            // Runs the current callback from Init. This view model does not change DateValue or
            // TimeValue here.
            PressedNow();
        }

        public override void Destroy()
        {
            base.Destroy();
            // Clearing the commands releases their delegates, which point back at this view
            // model's handlers.
            DateValueChangedCommand = null;
            TimeValueChangedCommand = null;
            ClearClickedCommand = null;
            NowClickedCommand = null;
        }
    }
}
