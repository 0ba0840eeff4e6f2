/*
 * Controller for a screen that waits for a single key. It shows the shortcut name on the view and
 * passes the key code of each key release to the supplied callback.
 */
using System;
using AldeLin.Common.ViewModelController;
using AldeLin.ViewModelController;
using AldeLin.Utils;
using GalaSoft.MvvmLight;
namespace AldeLin.Settings
{
    public class ButtonPressController : ControllerBase
    {
        private IButtonPressView _View = null;
        private Action<int> _KeySelected = null;

        public ButtonPressController(IButtonPressView view, String shortcutName, Action<int> keySelected)
            : base(view)
        {
            this._View = view;
            this._View.SetShortcutName(shortcutName);
            this._KeySelected = keySelected;
        }

        protected override bool OnKeyEventOccured(MNKeyEventData keyEventData)
        {
            if (keyEventData.EventType == MNKeyEventType.KeyUp)
            {
                if (this._KeySelected != null)
                {
                    this._KeySelected(keyEventData.KeyCode);
                }
                // Every KeyUp counts as handled, even when no callback is set; all other event
                // types return false.
                return true;
            }
            return false;
        }

        public override void Destroy()
        {
            base.Destroy();
            // Cleared after the base cleanup so that later key releases reach no callback.
            _KeySelected = null;
        }
    }
}
