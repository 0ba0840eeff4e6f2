/*
 * Declares the shortcut dialog, initialised with a title, four shortcut lists and a card flag. It
 * reports the item chosen for adding or removing.
 */
using System;
using System.Collections.Generic;
namespace AldeLin.Shortcut
{
    public interface IShortcutView: IViewBase
    {
        void Init(string localTitle,
                  List<ShortcutItem> globalShortcuts,
                  List<ShortcutItem> listShortcuts,
                  List<ShortcutItem> cardShortcuts,
                  List<ShortcutItem> cardGlobalShortcut, 
                  bool isCard);

        void SetAddOrRemoveShortcutClicked(Action<ShortcutItem> shortcutAction);
    }
}
