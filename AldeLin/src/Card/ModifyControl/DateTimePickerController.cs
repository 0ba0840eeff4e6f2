/*
 * Hands date and time settings and the "current" and "clear" callbacks to the view, then maps the
 * Current and Clear global shortcuts onto those callbacks.
 */
using System;
using GalaSoft.MvvmLight.Command;
using AldeLin.Common.ViewModelController;
using AldeLin.ViewModelController;
using AldeLin.Utils;
using AldeLin.Shortcut;

namespace AldeLin.Card.ModifyControl
{
    public class DateTimePickerController : ControllerBase
    {
        IDateTimePickerControlView _View;
        Action _Current;
        Action _Clear;
        public DateTimePickerController(IDateTimePickerControlView view, bool showDate, bool showTime, Nullable<DateTime> date, Nullable<DateTime> time, Action current, Action clear)
            : base(view)
        {
            _View = view;
            _Current = current;
            _Clear = clear;
            _View.Init(showDate, showTime, date, time, current, clear);
        }

        public override bool OnKeyUp(int key)
        {
            // When neither shortcuts nor close-on-Enter/Esc are enabled, the key is reported
            // unhandled and the base controller is not consulted.
            if (!(SessionManager.Instance.ShortcutSettingsManager.ShortcutEnabled || SessionManager.Instance.ShortcutSettingsManager.CloseWindowOnEnterEscEnabled))
                return false;
            var gsc = SessionManager.Instance.ShortcutSettingsManager.GetGlobal(key);
            if (gsc.HasValue)
            {
				if (gsc.Value == Shortcut.GlobalShortcut.Current)
				{
					_Current();
					return true;
				}
				else if (gsc.Value == Shortcut.GlobalShortcut.Clear)
				{
						// With no clear callback the key is not consumed and falls through to the
						// base handling.
						if (_Clear != null)
						{
							_Clear();
							return true;
						}
				}
            }
            return base.OnKeyUp(key);
        }

        /// <summary>
        /// Dropping the callbacks releases whatever they capture before the base controller is
        /// destroyed.
        /// </summary>
        public override void Destroy()
        {
            _Current = null;
            _Clear = null;
            base.Destroy();
        }
    }
}
