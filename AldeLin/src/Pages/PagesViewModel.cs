/*
 * Holds the bindable state behind a paged view: an observable list of page views, the selected
 * index, page width, a scrolling title and connection indicator flags. User actions are not
 * handled here but forwarded through delegates: navigation buttons pass a button id string to the
 * toolbar delegate from the constructor, while close, menu, back key, selection and orientation
 * each call a delegate stored by its own Set method. These delegates are invoked without null
 * checks, so the owner must register them before the matching action can fire. Adding, closing and
 * selecting pages move SelectedIndex and report page count and scroll requests back through the
 * constructor delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

using System.ComponentModel;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using AldeLin.ViewModelController;
using AldeLin.Resources;
using AldeLin.Controls.ScrollText;

namespace AldeLin.Pages
{
    public class PagesViewModel : ProgressViewModelBase, IPagesView, IMainMenu
    {
        private Action<int, bool> _ScrollToPage;
        private Action<int> _PageCountChanged;
        private Action<int> _DelSelChanged;
        private Action<MNRect> _MenuClicked;

        int _PageWidth;

        /// <summary>
        /// Changed only by the constructor and ResizePages; AddPage copies the current value onto
        /// each new page.
        /// </summary>
        public int PageWidth
        {
            get { return _PageWidth; }
            private set { _PageWidth = value; RaisePropertyChanged("PageWidth"); }
        }
        
        /// <summary>
        /// Set to "icon.png" by the constructor; separate from the per-page image path passed to
        /// AddPage.
        /// </summary>
        public string PageImagePath { get; set; }

        ObservableCollection<IPageView> _Items;
        int _SelectedIndex;
        Func<int, bool> _BackDel;

        bool _IsOffline;
        bool _IsBGSyncInProgress;
        bool _IsBGSyncError;
        bool _IsBGSyncWarning;
        Action<MNOrientation> _OrientationChangedDel;

        public bool IsMainMenuVisible
        {
            get { return true; }
        }

        public bool IsCloseButtonVisible
        {
            get { return true; }
        }

        public ObservableCollection<IPageView> Items
        {
            get { return _Items; }
            set { _Items = value; RaisePropertyChanged("Items"); }
        }

        public int SelectedIndex
        {
            get { return _SelectedIndex; }
            // The selection delegate is called on every assignment, even when the value is
            // unchanged, so SetSelectionChanged must run before AddPage with scrolling, SelectPage
            // or ClosePage change the selection.
            set { _SelectedIndex = value; RaisePropertyChanged("SelectedIndex"); _DelSelChanged(_SelectedIndex); }
        }

        public RelayCommand<CancelEventArgs> BackKeyPressCommand { get; set; }

        void OnBackKeyPressCommand(CancelEventArgs e)
        {
            // The owner's delegate gets the current page index; returning true cancels the
            // platform's default back navigation.
            e.Cancel = _BackDel(SelectedIndex);
        }

        public void OnOrientationChanged(MNOrientation orientation)
        {
            _OrientationChangedDel(orientation);
        }

        public bool IsOffline
        {
            get { return _IsOffline; }
            set { _IsOffline = value; RaisePropertyChanged("IsOffline"); }
        }

        public bool IsBGSyncInProgress
        {
            get { return _IsBGSyncInProgress; }
            set { _IsBGSyncInProgress = value; RaisePropertyChanged("IsBGSyncInProgress"); }
        }

        public bool IsBGSyncError
        {
            get { return _IsBGSyncError; }
            set { _IsBGSyncError = value; RaisePropertyChanged("IsBGSyncError"); }
        }

        public bool IsBGSyncWarning
        {
            get { return _IsBGSyncWarning; }
            set { _IsBGSyncWarning = value; RaisePropertyChanged("IsBGSyncWarning"); }
        }

        ScrollTextViewModel _Title;
        public ScrollTextViewModel Title
        {
            get { return _Title; }
            set { _Title = value; RaisePropertyChanged("Title"); }
        }

        public RelayCommand CloseCommand { get; set; }
        public RelayCommand FirstCommand { get; set; }
        public RelayCommand PrevCommand { get; set; }
        public RelayCommand NextCommand { get; set; }
        public RelayCommand LastCommand { get; set; }

        public string LogoPath { get; set; }

        Action<string> _ToolBarCommand;
        Action _CloseDel;

        List<MNMenuItem> _ToolBarItems = new List<MNMenuItem>();

        /// <summary>
        /// scrollToPage receives a page index and a wait flag; pageCountChanged receives the page
        /// count after pages are added or closed.
        /// </summary>
        public PagesViewModel(string title, int pageWidth, Action<string> delToolBarCommand, Action<int, bool> scrollToPage, Action<int> pageCountChanged)
        {
            _ToolBarCommand = delToolBarCommand;
            FirstCommand = new RelayCommand(OnFirstCommandClicked);
            PrevCommand = new RelayCommand(OnPrevCommandClicked);
            NextCommand = new RelayCommand(OnNextCommandClicked);
            LastCommand = new RelayCommand(OnLastCommandClicked);

            Items = new ObservableCollection<IPageView>();
            BackKeyPressCommand = new RelayCommand<CancelEventArgs>(OnBackKeyPressCommand);

            MenuCommand = new RelayCommand(OnMenuCommand);
            Title = new ScrollTextViewModel { Text = title };
            PageWidth = pageWidth;

            CloseCommand = new RelayCommand(OnCloseCommand);
            _ScrollToPage = scrollToPage;
            _PageCountChanged = pageCountChanged;

            PageImagePath = "icon.png";

            // Assigned through the fields, so no change notification is raised during
            // construction.
            _IsOffline = false;
            _IsBGSyncInProgress = false;
            _IsBGSyncError = false;
            _IsBGSyncWarning = false;
        }

        public void SetIsOffline(bool isOffline)
        {
            IsOffline = isOffline;
        }

        /// <summary>
        /// InProgress, Error and Warning each turn on exactly their own flag and clear the other
        /// two; any other state clears all three, e.g. Error gives InProgress false, Error true,
        /// Warning false.
        /// </summary>
        public void SetConnectionState(ConnDisplayedState state)
        {
            if (state == ConnDisplayedState.InProgress)
            {
                IsBGSyncInProgress = true;
                IsBGSyncError = false;
                IsBGSyncWarning = false;
            }
            else if (state == ConnDisplayedState.Error)
            {
                IsBGSyncInProgress = false;
                IsBGSyncError = true;
                IsBGSyncWarning = false;
            }
            else if (state == ConnDisplayedState.Warning)
            {
                IsBGSyncInProgress = false;
                IsBGSyncError = false;
                IsBGSyncWarning = true;
            }
            else
            {
                IsBGSyncInProgress = false;
                IsBGSyncError = false;
                IsBGSyncWarning = false;
            }
        }

        /// <summary>
        /// Navigation buttons do not change the selection here; the owner's toolbar delegate
        /// decides what the button id does.
        /// </summary>
        void OnLastCommandClicked()
        {
            _ToolBarCommand("NAV_PANEL_BUTTON_ID_LAST");
        }

        void OnNextCommandClicked()
        {
            _ToolBarCommand("NAV_PANEL_BUTTON_ID_NEXT");
        }

        void OnPrevCommandClicked()
        {
            _ToolBarCommand("NAV_PANEL_BUTTON_ID_PREV");
        }

        void OnFirstCommandClicked()
        {
            _ToolBarCommand("NAV_PANEL_BUTTON_ID_FIRST");
        }

        public void SetCloseClicked(Action del)
        {
            _CloseDel = del;
        }

        void OnCloseCommand()
        {
            _CloseDel();
        }

        public void AddPage(PageControllerBase controller, string title, string imagePath, bool withScroll)
        {
            // The controller's view must implement IPageView, otherwise this cast throws
            // InvalidCastException.
            var view = (IPageView)controller.View;
            view.SetTitle(title);
            view.PageWidth = _PageWidth;
            view.PageImagePath = imagePath;

            Items.Add(view);
            // Raised in addition to the collection's own change event.
            RaisePropertyChanged("Items");

            _PageCountChanged(Items.Count());

            if (withScroll)
            {
                // The new page is the last one, so with three pages the selection becomes index 2
                // before scrolling to it.
                SelectedIndex = Items.Count() - 1;
                ScrollToPageByIndex(SelectedIndex);
            }

        }

        /// <summary>
        /// Pages are copied, cleared and re-added in the same order so bound list controls rebuild
        /// their items with the new width instead of keeping old sizes.
        /// </summary>
        public void ResizePages(int pageWidth)
        {
            PageWidth = pageWidth;

            var items = Items.ToList();
            Items.Clear();
            RaisePropertyChanged("Items");

            for (int loop = 0; loop < items.Count; loop++)
            {
                var item = items[loop];
                item.PageWidth = pageWidth;
                Items.Add(item);
            }

            RaisePropertyChanged("Items");
        }



        public void SetPageTitle(int index, string title)
        {
            // The index is not checked; a value outside the list throws
            // ArgumentOutOfRangeException.
            Items[index].SetTitle(title);
        }

        public void SelectPage(int index)
        {
            SelectedIndex = index;
            ScrollToPageByIndex(SelectedIndex);
        }

        public void SetSelectionChanged(Action<int> delSelChanged)
        {
            _DelSelChanged = delSelChanged;
        }

        /// <summary>
        /// Removes the page at index and every page after it, last first, calling Destroy on each
        /// before removal. With five pages and index 2, pages 4, 3 and 2 go, pages 0 and 1 stay and
        /// the selection becomes 1. If index is at or past the count, nothing is removed and
        /// nothing is notified.
        /// </summary>
        public void ClosePage(int index)
        {
            bool scrollAfter = false;

            for (int loop = Items.Count - 1; loop >= index; loop--)
            {
                scrollAfter = true;

                Items[loop].Destroy();
                Items.RemoveAt(loop);
            }

            if (scrollAfter == false)
                return;

            RaisePropertyChanged("Items");

            // When index is 0 every page was removed, and the method returns without changing the
            // selection or calling the page count delegate.
            if (index == 0)
                return;
            
            // Compared before the assignment: scrolling is requested only when the selection
            // actually moves to the previous page.
            var scrollAfterClose = SelectedIndex != (index - 1);
            SelectedIndex = index - 1;
            _PageCountChanged(Items.Count);

            if (scrollAfterClose)
                ScrollToPageByIndex(SelectedIndex);
        }

        public void SetToolBarItems(IList<MNMenuItem> items)
        {
        }

        public void ModifyToolBarItem(MNMenuItem item)
        {
        }

        public RelayCommand MenuCommand { get; set; }
        /// <summary>
        /// The parameterless command path passes a null rectangle to the menu delegate.
        /// </summary>
        void OnMenuCommand() { OnMenuCommand(null); }

        /// <summary>
        /// The rectangle is forwarded unchanged; SetMainMenuClicked must have been called first.
        /// </summary>
        public void OnMenuCommand(MNRect rect)
        {
            _MenuClicked(rect);
        }

        public void SetMainMenuClicked(Action<MNRect> menuClicked)
        {
            _MenuClicked = menuClicked;
        }

        public void SetBackKeyClicked(Func<int, bool> backDel)
        {
            _BackDel = backDel;
        }

        public int ItemsCount
        {
            // Throws NullReferenceException after Destroy, since Destroy sets Items to null.
            get { return Items.Count; }
        }

        public void SetOrientationChanged(Action<MNOrientation> orientationChangedDel)
        {
            _OrientationChangedDel = orientationChangedDel;
        }

        /// <summary>
        /// wait defaults to false and is passed through to the owner's scroll delegate, which
        /// decides what waiting means.
        /// </summary>
        public void ScrollToPageByIndex(int index, bool wait = false)
        {
            _ScrollToPage(index, wait);
        }

        /// <summary>
        /// The base class is cleaned up first, then delegates and bindable properties are dropped;
        /// Items and Title are cleared through their setters, so bindings are notified with null.
        /// Afterwards, members that invoke these delegates or read Items throw
        /// NullReferenceException.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();

            _DelSelChanged = null;
            _ToolBarItems = null;
            _MenuClicked = null;

            Items = null;
            Title = null;
            BackKeyPressCommand = null;
            MenuCommand = null;
            _BackDel = null;
            CloseCommand = null;
            _CloseDel = null;
            _OrientationChangedDel = null;

            _ScrollToPage = null;
            _PageCountChanged = null;
        }

        
    }
}
