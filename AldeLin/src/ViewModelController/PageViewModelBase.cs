/*
 * Base view model for a page that adds title, border, main menu, close button and context menus on
 * top of the toolbar and progress behaviour it inherits. Behaviour is injected as delegates
 * through the Set methods, and MenuCommand, CloseCommand and the menu handlers call those
 * delegates. The delegates must therefore be set before the matching command or menu fires. Menus
 * are shown through MNPlatform.Inst.ModalMenuHandler, and the selected id is passed back to the
 * stored delegate. Destroy clears every delegate and command and fires Destroyed once.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using AldeLin.Common.ViewModelController;
using AldeLin.Controls.ScrollText;
using AldeLin.Pages;
using AldeLin.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AldeLin.ViewModelController
{
    public abstract class PageViewModelBase : ToolbarViewModelBase, IMainMenu
    {
        public abstract bool IsMainMenuVisible { get; }
        public abstract bool IsCloseButtonVisible { get; }

        public RelayCommand MenuCommand { get; set; }

        private Func<List<MNMenuItem>> _MainMenuClicked;
        private Action<string> _MainMenuItemClicked;

        /// <summary>
        /// PageWidth is raised on every set, even when the value is unchanged.
        /// </summary>
        public int PageWidth
        {
            get { return _PageWidth; }
            set
            {
                _PageWidth = value;
                RaisePropertyChanged("PageWidth");
            }
        }

        private Action _OnLoadedDelegate;
        protected Action<string, MNRect, bool?> _DelToolBarClicked;
        public Action Destroyed = null;
        private int _PageWidth;

        private ScrollTextViewModel _Title;

        /// <summary>
        /// Null until SetTitle is first called, and OnSelected and OnDeselected skip their work
        /// while it is null.
        /// </summary>
        public virtual ScrollTextViewModel Title
        {
            get { return _Title; }
        }

        public void SetTitle(string title)
        {
            // A new ScrollTextViewModel replaces the old one rather than changing its Text, so the
            // view rebinds through the Title notification.
            _Title = new ScrollTextViewModel()
            {
                Text = title
            };
            RaisePropertyChanged("Title");
        }

        public void SetIsOffline(bool offline)
        {
        }

        public void SetConnectionState(ConnDisplayedState state)
        {
        }

        private MNColor _PageBorder;
        public MNColor PageBorder
        {
            get
            {
                // Lazily defaults to light blue, and setting null brings the default back on the
                // next read.
                if (_PageBorder == null) _PageBorder = new MNColor(MNColorType.LightBlue);
                return _PageBorder;
            }
            set
            {
                _PageBorder = value;
                RaisePropertyChanged("PageBorder");
            }
        }

        public RelayCommand CloseCommand { get; set; }

        public string PageImagePath { get; set; }

        public bool IsOffline { get { return false; } }

        public bool IsBGSyncInProgress { get { return false; } }

        public bool IsBGSyncError { get { return false; } }

        public bool IsBGSyncWarning { get { return false; } }

        /// <summary>
        /// The toolbar base constructor has already created ToolbarViewModel before these commands
        /// are built.
        /// </summary>
        public PageViewModelBase()
        {
            MenuCommand = new RelayCommand(OnMenuCommand);
            CloseCommand = new RelayCommand(OnCloseCommand);
        }

        public void SetMainMenuClicked(Func<List<MNMenuItem>> mainMenuClicked)
        {
            _MainMenuClicked = mainMenuClicked;
        }

        public void SetMainMenuItemClicked(Action<string> mainMenuItemClicked)
        {
            _MainMenuItemClicked = mainMenuItemClicked;
        }

        /// <summary>
        /// Asks the stored provider for the current items each time the menu opens, then routes the
        /// chosen item to the main-menu item delegate; a null rect is passed when the menu is
        /// opened through MenuCommand.
        /// </summary>
        public void OnMenuCommand(MNRect rect)
        {
            List<MNMenuItem> menuItems = _MainMenuClicked();

            MNPlatform.Inst.ModalMenuHandler.Show(menuItems, (selectedMenuItem) =>
            {
                _MainMenuItemClicked(selectedMenuItem);
            }, null, rect);
        }

        /// <summary>
        /// Parameterless overload bound to MenuCommand.
        /// </summary>
        private void OnMenuCommand()
        {
            OnMenuCommand(null);
        }

        private Action _CloseDel;
        public void SetCloseClicked(Action del)
        {
            _CloseDel = del;
        }

        private void OnCloseCommand()
        {
            _CloseDel();
        }

        /// <summary>
        /// The title scrolls only while the page is selected.
        /// </summary>
        public virtual void OnSelected()
        {
            if (Title == null) return;
            Title.IsScrolling = true;
        }

        public virtual void OnDeselected()
        {
            if (Title == null) return;
            Title.IsScrolling = false;
        }

        public void ShowToolbarContextMenu(IList<MNMenuItem> items, MNRect rect, object owner)
        {
            //Make a deep copy of the supplied list
            List<MNMenuItem> deepCopy = new List<MNMenuItem>();
            foreach (MNMenuItem item in items)
            {
                // Only Id and Title are copied, so the shown menu is independent of the caller's
                // list.
                deepCopy.Add(new MNMenuItem(item.Id, item.Title));
            }

            MNPlatform.Inst.ModalMenuHandler.Show(deepCopy, (selectedMenuItem) =>
            {
                // The selection goes to the toolbar-click delegate along with the anchor rect and
                // a null third argument.
                _DelToolBarClicked(selectedMenuItem, rect, null);
            }, owner, rect);
        }

        public void ShowContextMenu(IList<MNMenuItem> items, MNRect rect, Action<string> menuSelectedCallback, object owner)
        {
            MNPlatform.Inst.ModalMenuHandler.Show(items, (selectedMenuItem) =>
            {
                menuSelectedCallback(selectedMenuItem);
            }, owner, rect);
        }

        public void SetToolBarItems(IList<MNMenuItem> items)
        {
            // Replaces the whole item list with one PageToolbarItemViewModel per menu item.
            ToolbarViewModel.Items = items.Select(i => new PageToolbarItemViewModel(i)).ToList();
        }

        public void SetToolBarClicked(Action<string, MNRect, bool?> del)
        {
            _DelToolBarClicked = del;
        }

        public void SetOnLoadedDelegate(Action onLoadedDel)
        {
            _OnLoadedDelegate = onLoadedDel;
        }

        public virtual void OnLoaded()
        {
            // Loading does nothing when no delegate has been set.
            if (_OnLoadedDelegate != null) _OnLoadedDelegate();
        }

        public override void Destroy()
        {
            // The base classes are destroyed first, which also destroys the toolbar.
            base.Destroy();
            MenuCommand = null;
            _MainMenuClicked = null;
            _MainMenuItemClicked = null;
            CloseCommand = null;
            _CloseDel = null;
            // Scrolling is stopped before the title is dropped, so the old title object no longer
            // scrolls.
            if (_Title != null) _Title.IsScrolling = false;
            _Title = null;
            _DelToolBarClicked = null;
            _OnLoadedDelegate = null;

            if (Destroyed != null)
            {
                // Destroyed is invoked and then cleared, so a second Destroy call does not fire it
                // again.
                Destroyed();
                Destroyed = null;
            }
        }
    }
}
