/*
 * Base view model that adds controller key forwarding and teardown to MvvmLight's ViewModelBase.
 * ControllerBase registers its handler through SetOnKeyEventOccured, HandleKeyEvent passes each
 * event to it, and Destroy unregisters it. Subclasses that override Destroy call this base
 * version.
 */
using System;
using GalaSoft.MvvmLight;

namespace AldeLin.Common.ViewModelController
{
    public class MNViewModelBase : ViewModelBase, IViewBase
    {
        protected Func<MNKeyEventData, bool> _OnKeyEventOccured;

        public bool IsUIReady
        {
            get
            {
                return true;
            }
        }

        public void SetOnKeyEventOccured(Func<MNKeyEventData, bool> onKeyEventOccured)
        {
            _OnKeyEventOccured = onKeyEventOccured;
        }

        public bool HandleKeyEvent(MNKeyEventData keyEventData) {
            // Returns false when no handler is registered, for example after Destroy.
            return _OnKeyEventOccured != null && _OnKeyEventOccured(keyEventData);
        }

		public virtual  bool HandleAcceptButton()
		{
            // Defaults to true when the setting has never been saved for this login.
            return SessionManager.Instance.SettingsByLogin.LoadSettingBool("CloseWindowOnEnterEsc", true);
            }

		public virtual void Destroy()
		{
			_OnKeyEventOccured = null;
		}
    }
}
