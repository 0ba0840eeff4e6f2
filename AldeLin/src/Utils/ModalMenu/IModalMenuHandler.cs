using System.Collections.Generic;
using AldeLin.ViewModelController;

namespace AldeLin.Utils.ModalMenu
{
    /// <summary>
    /// Shows a modal menu and lets the platform route key presses to it while open.
    /// </summary>
    public interface IModalMenuHandler
    {
        /// <summary>
        /// Method that display modal menu on the provided:
        /// ViewModelController.MNRect rect
        /// Parameters:
        /// a 'IList(MNMenuItem)' menu items
        /// the Action called with the pressed menu button, 'Action <string> menu button pressed action'
        /// 'Owner' of RootFrame
        /// ViewModelController.MNRect rect
        /// </summary>
        /// <param name="menuItems"></param>
        /// <param name="menuButtonPressed"></param>
        /// <param name="owner"></param>
        /// <param name="rect"></param>
        void Show(IList<MNMenuItem> menuItems, System.Action<string> menuButtonPressed, object owner, MNRect rect);
        /// <summary>
        /// Returns true when the menu handled the key, so the caller should not handle it again.
        /// </summary>
        bool OnKeyDown(int key);
        bool OnKeyUp(int key);
        /// <summary>
        /// Closes the menu without calling the pressed-button action.
        /// </summary>
        void Close();
    }
}
