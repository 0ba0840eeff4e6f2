/*
 * Lets the keyboard toggle a boolean editor.
 */
using AldeLin.ViewModelController;

namespace AldeLin.Card.ModifyControl
{
    public class BooleanEditorController : ControllerBase
    {
        private IBooleanEditorView _View;
        public BooleanEditorController(IBooleanEditorView view, bool isChecked, string text)
            : base(view)
        {
            _View = view;
            _View.Init(isChecked, text);
        }

        /// <summary>
        /// Up, Down and both extra-action global shortcuts each flip IsChecked and report the key
        /// as handled; every other key, or a key with no global shortcut, goes to the base
        /// controller.
        /// </summary>
        public override bool OnKeyUp(int key)
        {
            var gsc = SessionManager.Instance.ShortcutSettingsManager.GetGlobal(key);
            if (gsc.HasValue)
            {
                if (gsc.Value == Shortcut.GlobalShortcut.Up ||
                    gsc.Value == Shortcut.GlobalShortcut.Down ||
                    gsc.Value == Shortcut.GlobalShortcut.FirstExtraAction ||
                    gsc.Value == Shortcut.GlobalShortcut.SecondExtraAction)
                {
					// Writing through the view's property raises its change notification, so the
					// control shows the new state.
					_View.IsChecked = !_View.IsChecked;
                    return true;
                }
            }
            return base.OnKeyUp(key);
        }

      
    }
}
