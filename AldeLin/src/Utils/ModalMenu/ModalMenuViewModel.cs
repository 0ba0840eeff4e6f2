/*
 * Drives a popup menu: it keeps a copy of the items, a callback for the chosen item and a screen
 * rectangle. An item is chosen in one of two ways: MenuButtonCommand looks it up by Id, or
 * MoveFocus moves the focus and PressedMenuItem confirms the focused item. Focus lives in the
 * IsFocused flags on the items themselves, and the first item flagged counts as focused. Destroy
 * drops the items, the command and the callback.
 */
namespace AldeLin.Utils.ModalMenu
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using GalaSoft.MvvmLight.Command;

    using AldeLin.Common.ViewModelController;
    using AldeLin.ViewModelController;

    public class ModalMenuViewModel : MNViewModelBase, IViewBase
    {
        private List<MNMenuItem> _MenuItems;
        private Action<MNMenuItem> _MenuButtonPressed;

        public List<MNMenuItem> MenuItems
        {
            get
            {
                return _MenuItems;
            }

            set
            {
                _MenuItems = value;
            }
        }

        public MNRect PositionRect { get; private set; }

        /// <summary>
        /// Menu button command.
        /// </summary>
        public RelayCommand<string> MenuButtonCommand { get; set; }

        /// <summary>
        /// Issues the menu action for the pressed menu button.
        /// </summary>
        /// <param name="id">Id of the pressed menu item</param>
        private void OnMenuButtonCommand(string id)
        {
            if (_MenuButtonPressed != null && _MenuItems != null)
            {
                // First throws InvalidOperationException when no item has the given Id; when
                // several items share an Id, the first wins.
                _MenuButtonPressed(_MenuItems.First(m => m.Id == id));
            }
        }

        public ModalMenuViewModel(IList<MNMenuItem> menuItems, Action<MNMenuItem> menuButtonPressed, MNRect positionRect, bool shortcutEnabled)
        {
            // ToList copies the sequence, so later changes to the caller's list do not change the
            // menu; the items themselves are shared, so focus flags are set on the caller's
            // objects. A null menuItems throws ArgumentNullException.
            _MenuItems = menuItems.ToList();

            MenuButtonCommand = new RelayCommand<string>(this.OnMenuButtonCommand);

            _MenuButtonPressed = menuButtonPressed;

            PositionRect = positionRect;

            if (shortcutEnabled)
            {
                // With shortcuts on, the first item starts focused; an empty item list throws
                // ArgumentOutOfRangeException here.
                MenuItems[0].IsFocused = true;
            }
        }

        /// <summary>
        /// Returns the first item with IsFocused set, or null when none is flagged.
        /// </summary>
        private MNMenuItem GetFocusedMenu()
        {
            foreach (var item in this.MenuItems)
            {
                if (item.IsFocused)
                {
                    return item;
                }
            }

            return null;
        }

        public bool PressedMenuItem()
        {
            // When no item is focused the callback receives null; the result is true in every
            // case.
            _MenuButtonPressed(GetFocusedMenu());

            return true;
        }

        public void MoveFocus(bool up)
        {
            MNMenuItem focused = GetFocusedMenu();

            if (up)
            {
                // Example with three items focused at index 1: moving up clears index 1 and
                // focuses index 0; at index 0 the flag is cleared and set again, so focus stays
                // put. When nothing is focused, no item matches and nothing changes.
                for (int i = 0; i < MenuItems.Count; i++)
                {
                    var item = MenuItems[i];
                    if (focused == item)
                    {
                        item.IsFocused = false;
                        if (i > 0)
                        {
                            MenuItems[i - 1].IsFocused = true;
                        }
                        else
                        {
                            MenuItems[0].IsFocused = true;
                        }
                    }
                }
            }
            else
            {
                // Example with three items focused at index 2: moving down clears and re-sets
                // index 2, so focus stays on the last item; the loop continues past the match but
                // compares against the original item, so focus advances only one step.
                for (int i = 0; i < MenuItems.Count; i++)
                {
                    var item = MenuItems[i];
                    if (focused == item)
                    {
                        item.IsFocused = false;
                        if (i < MenuItems.Count - 1)
                        {
                            MenuItems[i + 1].IsFocused = true;
                        }
                        else
                        {
                            MenuItems[MenuItems.Count - 1].IsFocused = true;
                        }
                    }
                }
            }
        }

        public override void Destroy()
        {
            base.Destroy();
            // MenuItems is null from here on, so MoveFocus, PressedMenuItem and the focus lookup
            // would throw if called after Destroy.
            _MenuItems = null;
            MenuButtonCommand = null;
            _MenuButtonPressed = null;
        }
    }
}
