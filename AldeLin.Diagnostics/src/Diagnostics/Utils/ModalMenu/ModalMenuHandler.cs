/*
 * Implements IModalMenuHandler with Show and both key handlers throwing NotImplementedException.
 * Close returns without doing anything, so a close request never fails.
 */
using System.Collections.Generic;

using AldeLin.ViewModelController;


namespace AldeLin.Diagnostics.Utils.ModalMenu
{
    class ModalMenuHandler : global::AldeLin.Utils.ModalMenu.IModalMenuHandler
    {
        public void Show(IList<MNMenuItem> menuItems, System.Action<string> menuButtonPressed, object owner, MNRect rect)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Key events routed here throw.
        /// </summary>
        public bool OnKeyDown(int key)
        {
            throw new System.NotImplementedException();
        }

        public bool OnKeyUp(int key)
        {
            throw new System.NotImplementedException();
        }

        public void Close()
        {
        }
    }
}	
