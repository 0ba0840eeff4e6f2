/*
 * Manages a row of pages: the home page sits at index 0, and list, card and synchronization pages
 * are appended to its right, with list index and view page index kept in step. The constructor
 * wires view events, connection-state handlers and the barcode listener. Child controllers then
 * call back here to select, open, replace or close pages, and heavier work goes through one shared
 * PageActionStarter whose results return through OnPageActionProcessed. That result path closes or
 * updates pages from the right, adds new pages left to right through continuation callbacks, then
 * shows toasts, errors, message boxes and the first follow-up action. Page focus and barcode focus
 * are tracked separately, each as a current index plus a last index the user chose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Card;
using AldeLin.Database;
using AldeLin.Favorite;
using AldeLin.Home;
using AldeLin.List;
using AldeLin.ListAndCard;
using AldeLin.ListAndCard.ActionProcessing;
using AldeLin.Offline;
using AldeLin.Resources.Strings;
using AldeLin.Shortcut;
using AldeLin.State;
using AldeLin.Synchronization;
using AldeLin.Utils;
using AldeLin.Utils.BackgroundWorkHelper;
using AldeLin.Utils.Modal;
using AldeLin.ViewModelController;
using AldeLin.WebService;
using AldeLin.WebService.Exceptions;
using AldeLin.WebService.Parser;
using AldeLin.Barcode;
using AldeLin.Login;
using AldeLin.Model.Configuration;

namespace AldeLin.Pages
{
    using Card = AldeLin.Card.Card;
    /// <summary>
    /// Acts as the listener for every child page. The home, list, card and synchronization
    /// controllers get this instance in their constructors and call back into it, so all selection,
    /// focus and page-index bookkeeping happens in this one class.
    /// </summary>
    public sealed class PagesController : ControllerBase, IHomeActionListener, IListActionListener,
        ICardActionListener, IListAndCardActionListener, ISynchActionListener, IMenuActionListener, IPageActionResultListener, IBarcodeFocusSetter, IBarcodeListener
    {
        /// <summary>
        /// The paged container view. Destroy sets it to null, so no method may run against it after
        /// Destroy.
        /// </summary>
        private IPagesView _View;
        /// <summary>
        /// Opaque navigation frame. It is handed to card controllers and passed to GoBack when the
        /// session is closed.
        /// </summary>
        private readonly object _Frame;
        /// <summary>
        /// Position in this list equals the page index in the view, because AddPage appends to both
        /// and RemoveController trims from the same index that the view closes. The same list
        /// instance is passed to PageActionStarter.
        /// </summary>
        private List<PageControllerBase> _Controllers = new List<PageControllerBase>();
        private PageActionStarter _PageActionStarter;
        /// <summary>
        /// Rightmost selected page. When PagesCount is above one, the visible window runs from
        /// _SelectedIndex - PagesCount + 1 up to _SelectedIndex.
        /// </summary>
        private int _SelectedIndex;
        /// <summary>
        /// True while an online/offline switch is running. OnKeyDown and OnKeyUp return false
        /// during that time.
        /// </summary>
        private bool IsSwitchOnlineOfflineInProgress
        {
            get
            {
                return (_IsGoOnlineInProgress || _IsGoOfflineInProgress);
            }
        }
        /// <summary>
        /// Set by GoOnlineOrOffline before it closes pages. It is cleared when closing is refused
        /// or after the switch result has been handled. ClosePage reads it to tell a closing
        /// synchronization page that a go-online is under way.
        /// </summary>
        private bool _IsGoOnlineInProgress;
        private bool _IsGoOfflineInProgress;
        /// <summary>
        /// Page that currently holds page focus. It starts at 0 for the home page, and -1 means no
        /// page holds it.
        /// </summary>
        private int _CurrentFocusedPageIndex;
        /// <summary>
        /// Page the user last focused. MovePageFocusIfNeeded returns focus here once the page is
        /// visible again, and resets it to -1 when it lies past the end of the list.
        /// </summary>
        private int _LastUserSetFocusedPageIndex;
        /// <summary>
        /// While true, OnPageSelected does not move barcode or page focus. ClosePage and
        /// AddProcessedPage set it around the view calls that change selection, because they place
        /// focus themselves.
        /// </summary>
        private bool _PageChangedByUser;
        /// <summary>
        /// Barcode page the user chose, or -1 for none. MoveBarcodeFocusIfNeeded goes back to it
        /// when it is visible and can take barcode focus.
        /// </summary>
        private int _LastUserSetBarcodeFocusPageIndex = -1;
        /// <summary>
        /// Page that currently receives scans, or -1. The barcode handlers pass scans on only when
        /// this is above 0, so the home page never gets them.
        /// </summary>
        private int _CurrentBarcodeFocusPageIndex = -1;

        /// <summary>
        /// Returns the live list itself, so callers see every page added or removed later.
        /// </summary>
        public List<PageControllerBase> Controllers
        {
            get { return (_Controllers); }
        }

        /// <summary>
        /// Restores list contents at start-up by default.
        /// </summary>
        public PagesController(IPagesView view, object frame, AppState appState)
            : this(view, frame, appState, true)
        {
        }

        /// <summary>
        /// PageActionStarter is created before AddHome and RestorePages because RestorePages works
        /// through it. The home page is added first so it takes index 0, and restored pages follow
        /// it. Connection handlers are registered only after the pages exist, so the first
        /// DisplayConnectionState call reaches every page view.
        /// </summary>
        public PagesController(IPagesView view, object frame, AppState appState, bool loadListAtRestore)
            : base(view)
        {
            _View = view;
            _Frame = frame;
            // One page is visible at a time until a caller sets PagesCount.
            PagesCount = 1;

            // Registers with the modal dialog handler. Destroy clears this link.
            MNPlatform.Inst.ModalDialogHandler.PagesController = this;
            _View.SetSelectionChanged(OnPageSelected);
            _View.SetBackKeyClicked(OnBackKeySelected);
            _View.SetMainMenuClicked(OnMainMenuClicked);
            _View.SetCloseClicked(OnCloseClicked);
            _View.SetOrientationChanged(OnOrientationChanged);

            _PageActionStarter = new PageActionStarter(_Controllers, this, this._View);

            // Tells the home controller whether it is being rebuilt from saved state.
            AddHome(appState != null);

            if (appState != null)
            {
                RestorePages(appState, loadListAtRestore);
            }

            ConnectionStateManager.Inst.RegisterConnDisplayedStateChangeEventHandler(OnConnectionDisplayedStateChanged);
            ConnectionStateManager.Inst.RegisterConnStateChangeEventHandler(OnConnectionStateChanged);
            // Shows the current state at once instead of waiting for the first change event.
            DisplayConnectionState(ConnectionStateManager.Inst.DisplayedState);

            // Sends scans from any source to this controller, which forwards them to the page
            // holding barcode focus.
            BarcodeManager.SetBarcodeListener(this);
        }

        /// <summary>
        /// The dialog re-show and the camera scan handling are queued with BeginInvoke, so they run
        /// after this method returns. Every page is told about the navigation first. Background
        /// synchronization and connection monitoring are then restarted.
        /// </summary>
        public void OnNavigatedToAgain(MNNavigationMode mode)
        {
            MNPlatform.Inst.BeginInvoke(new Action(() =>
                {
                    MNPlatform.Inst.ModalDialogHandler.ReShow();

                    if (BarcodeManager.IsInitialized && BarcodeManager.Mode == BarcodeScannerMode.Camera)
                    {
                        BarcodeManager.CameraReaderInstance.HandleScan();
                    }
                }));

            foreach (var p in _Controllers)
            {
                p.OnNavigatedToAgain(mode);
            }

            BackgroundSynchronizerHelper.Start();
            ConnectionStateMonitorHelper.Start();
        }

        /// <summary>
        /// Builds the home page from a new home view and appends it. In the constructor this makes
        /// it page 0.
        /// </summary>
        public void AddHome(bool isRestored)
        {
            IHomeView view = MNPlatform.Inst.ViewFactory.CreateHomeView();
            HomeController home = new HomeController(view, this, _View, isRestored);
            AddPage(home);
        }

        private void AddPage(PageControllerBase controller)
        {
            AddPage(controller, true);
        }

        /// <summary>
        /// Appends the controller and its view page at the same position. With scrolling on, page
        /// focus moves to the new last page with justOpened set, and barcode focus is searched for
        /// from that page leftwards. With scrolling off, neither focus moves and the caller selects
        /// a page itself.
        /// </summary>
        private void AddPage(PageControllerBase controller, bool withScroll)
        {
            _Controllers.Add(controller);
            _View.AddPage(controller, controller.GetTitle(), controller.GetPageImagePath(), withScroll);

            if (withScroll)
            {
                MovePageFocus(_Controllers.Count - 1, true);

                if (BarcodeManager.IsFocusVisible)
                {
                    TrySetUserBarcodeFocusToAPreviousPage(_Controllers.Count - 1);
                }
            }
        }

        /// <summary>
        /// The view calls this with the new selected index. A negative index means no selection and
        /// is ignored. Open toolbars on list and card pages are closed before the selection
        /// changes.
        /// </summary>
        private void OnPageSelected(int index)
        {
            Trace.LogInfo("PagesController::OnPageSelected:  called " + index);

            if (index < 0)
            {
                return;
            }

            CloseToolbars();

            // On WP only one page counts as selected, so only the old page is deselected and the
            // new one selected.
            if (MNPlatform.Inst.PlatformType == MNPlatformType.WP)
            {
                // The page selected before may already have been removed, so it is deselected only
                // while that index still exists.
                if (_Controllers.Count > _SelectedIndex)
                {
                    _Controllers[_SelectedIndex].OnDeselected();
                }

                _Controllers[index].OnSelected();
            }
            else
            {
                // Every page inside the visible window is selected and every other page
                // deselected. For example, with PagesCount 2 and index 3, pages 2 and 3 get
                // OnSelected while pages 0, 1 and 4 get OnDeselected.
                for (int i = 0; i < _Controllers.Count; i++)
                {
                    if (i <= index && i >= index - PagesCount + 1)
                    {
                        _Controllers[i].OnSelected();
                    }
                    else
                    {
                        _Controllers[i].OnDeselected();
                    }
                }
            }

            // Focus is recomputed only when the selection really moved and the change did not come
            // from ClosePage or AddProcessedPage. Barcode focus is placed first, then page focus.
            bool selectionChanged = (index != _SelectedIndex);
            _SelectedIndex = index;

            if (selectionChanged && !_PageChangedByUser)
            {
                MoveBarcodeFocusIfNeeded();
                MovePageFocusIfNeeded();
            }
        }

        /// <summary>
        /// Number of pages shown side by side. OnPageSelected, SelectPage and GetVisiblePageIndices
        /// all derive the visible window from it.
        /// </summary>
        public int PagesCount { get; set; }

        public int SelectedIndex
        {
            get { return (_SelectedIndex); }
        }

        /// <summary>
        /// Only page 1 is checked. When it is a list or card page whose tag matches the list tag of
        /// the requested page, it is selected, and returning true tells the home controller not to
        /// open the page again.
        /// </summary>
        bool IHomeActionListener.OnMainPageSelecting(Page page)
        {
            if (_Controllers.Count > 1 && _Controllers[1] is ListAndCardControllerBase && 
                (_Controllers[1] as ListAndCardControllerBase).TagName == TagNameHelper.GetListTagNameByPage(page))
            {
                SelectPage(1);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Searches all list and card pages by page name. The first match is selected and true is
        /// returned.
        /// </summary>
        bool IHomeActionListener.OnReportsSelecting(Page page)
        {
            foreach (var controller in _Controllers.Where(ctrl => ctrl is ListAndCardControllerBase).Cast<ListAndCardControllerBase>())
            {
                if (page.Name == controller.Page.Name)
                {
                    SelectPage(controller);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Like OnReportsSelecting, but only card pages are searched.
        /// </summary>
        bool IHomeActionListener.OnReportSelecting(Page page)
        {
            foreach (var controller in _Controllers.Where(ctrl => ctrl is CardController).Cast<CardController>())
            {
                if (page.Name == controller.Page.Name)
                {
                    SelectPage(controller);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Casting both sides to object forces a reference comparison, so only the very same
        /// FavoriteId instance matches, even if FavoriteId defines its own equality.
        /// </summary>
        bool IHomeActionListener.OnFavoriteSelecting(FavoriteId favoriteId)
        {
            foreach (var controller in _Controllers.Where(ctrl => ctrl is ListAndCardControllerBase).Cast<ListAndCardControllerBase>())
            {
                if ((object)favoriteId == (object)controller.FavoriteId) 
                {
                    SelectPage(controller);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The page is added before the item-count check, so the check runs on a page that is
        /// already shown. In both branches finished is called once. finished moves
        /// AddAndFinishProcessedPages on to the next index, so that chain stalls until
        /// CheckListItemCountLimit calls back.
        /// </summary>
        private void AddListPage(ListController listController, bool withScroll, bool checkCountLimit, Action finished)
        {
            if (checkCountLimit)
            {
                AddPage(listController, withScroll);
                listController.CheckListItemCountLimit(null, reached =>
                    {
                        finished();
                    });
            }
            else
            {
                AddPage(listController, withScroll);
                finished();
            }
        }

        /// <summary>
        /// Selects the card page already open for this list item and returns true. Returns false
        /// when no page has that card tag.
        /// </summary>
        bool IListActionListener.OnListItemSelecting(Page cardPage, ListItem listItem)
        {
            int index = GetPageIndex(TagNameHelper.GetCardTagNameByListItem(cardPage, listItem));
            if (index > -1)
            {
                SelectPage(index);
                return true;
            }

            return false;
        }

        IList<Card> IListActionListener.GetParentCards(string tagName, ChangeLogHierarchyItem hierarchyItem)
        {
            return GetParentCards(tagName, hierarchyItem);
        }

        /// <summary>
        /// An unknown tag gives index -1. In that case the loop in the overload below starts at -2
        /// and never runs, so the result is empty.
        /// </summary>
        private IList<Card> GetParentCards(string tagName, ChangeLogHierarchyItem hierarchyItem)
        {
            int index = GetPageIndex(tagName);
            return (GetParentCards(index, hierarchyItem));
        }

        /// <summary>
        /// Walks left from the page before pageIndex down to page 1, skipping home, and collects
        /// the card of each card page, nearest first. It stops once it has as many cards as there
        /// are parent ids. The ids are used only for their count, not matched. Example: pages
        /// [home, card A, list, card B, list], pageIndex 4 and two ids give [B, A].
        /// </summary>
        private IList<Card> GetParentCards(int pageIndex, ChangeLogHierarchyItem hierarchyItem)
        {
            List<Card> parentCards = new List<Card>();

            var parentCardIds = HierarchyItemHelper.GetParentCards(hierarchyItem);
            if (parentCardIds.Count == 0)
            {
                return (parentCards);
            }

            for (int i = pageIndex - 1; i >= 1; i--)
            {
                if (_Controllers[i] is CardController)
                {
                    var card = (_Controllers[i] as CardController).GetCard();
                    parentCards.Add(card);

                    if (parentCards.Count >= parentCardIds.Count)
                    {
                        return parentCards;
                    }
                }
            }

            return parentCards;
        }

        public void OnModifyToolBarItem(MNMenuItem item)
        {
            _View.ModifyToolBarItem(item);
        }
  
        /// <summary>
        /// Always returns true, so the back key is always consumed. While a modal dialog is showing
        /// or background work runs, the key does nothing.
        /// </summary>
        public bool OnBackKeySelected(int index)
        {
            if (MNPlatform.Inst.ModalDialogHandler.IsModalDialogShowing)
            {
                return true;
            }

            if (BackgroundWorkStarter.IsInProgress)
            {
                return true;
            }

            // With more than one page and a page other than home selected, the page at the given
            // index is closed through the starter. On the home page, back key asks whether to log
            // out.
            if (_View.ItemsCount > 1 && _View.SelectedIndex != 0)
            {
                CreatePageActionStarter().Close(index, false, null);

                return true;
            }

            OnCloseClicked();

            return true;
        }

        /// <summary>
        /// Asks whether to log out. Only the first button, the log-out text, goes on to Logout.
        /// Cancel and any other index return without action.
        /// </summary>
        private void OnCloseClicked()
        {
            var messageBoxHelper = MNPlatform.Inst.MessageBoxHelper;
            messageBoxHelper.ShowQuestionWithButtons(Strings.LOG_OUT_MESSAGE_TITLE, Strings.LOG_OUT_MESSAGE, new ModalDialogButton[]
                { 
                    new ModalDialogButtonText(Strings.LOG_OUT_TEXT, null),
                    new ModalDialogButtonText(ModalDialogButtonType.Cancel),
                },
            (index, isChecked) =>
                {
                    if (index != 0)
                    {
                        return;
                    }

                    Logout();
                }
            );
        }

        /// <summary>
        /// Pages are closed from index 1 on WPF and from index 0 elsewhere. On WPF, CloseAll later
        /// closes page 0 through the view. If the closing is refused, nothing else happens.
        /// </summary>
        private void Logout()
        {
            CreatePageActionStarter().CloseFast(MNPlatform.Inst.PlatformType == MNPlatformType.WPF ? 1 : 0, closed =>
                {
                    if (!closed)
                    {
                        return;
                    }

                    // The synchronizer is stopped without waiting. A server logout is requested
                    // from it when no online call is possible. WaitOne with a zero timeout only
                    // tests the returned event.
                    var readyEvent = BackgroundSynchronizer.Instance.Stop(wait: false,
                        logoutNeeded: !ConnectionStateManager.Inst.IsOnlineCallPossible);
                    // If the synchronizer has not finished yet, a background worker blocks on the
                    // event. The worker's completion callback then calls CloseAll, whatever
                    // exception it reports. Otherwise CloseAll runs at once.
                    if (!MNPlatform.Inst.WaitOne(readyEvent, 0))
                    {
                        BackgroundWorkStarter.Start(_View, progressView => BackgroundSyncCancelThread(progressView, readyEvent), OnBackgroundSyncCancelled);

                        return;
                    }

                    CloseAll();
                });
        }

        /// <summary>
        /// The server session is logged out only outside offline mode. State saving is unregistered
        /// on platforms that save state, so no state is stored for the closed session. Then the
        /// monitor is stopped and the app navigates back from the frame.
        /// </summary>
        private void CloseAll()
        {
            if(ConnectionStateManager.Inst.CurrentConnectionMode != CurrentConnectionMode.Offline)
            {
                SessionManager.Instance.LogoutHandler.StartAsync();
            }

            if (MNPlatform.Inst.PlatformBehavior.SaveRestoreState)
            {
                StateRestoreHelper.Instance.UnregisterPagesController();
            }

            ConnectionStateMonitor.Instance.Stop();

            if (MNPlatform.Inst.PlatformType == MNPlatformType.WPF)
            {
                _View.ClosePage(0);
            }

            MNPlatform.Inst.GoBack(_Frame);
        }

        /// <summary>
        /// Runs on the background worker and blocks it until the synchronizer signals that it has
        /// stopped.
        /// </summary>
        private void BackgroundSyncCancelThread(IProgressView progressView, System.Threading.ManualResetEvent readyEvent)
        {
            progressView.ProgressMessage = Strings.PLEASE_WAIT;
            readyEvent.WaitOne();
        }

        private void OnBackgroundSyncCancelled(Exception ex)
        {
            CloseAll();
        }

        /// <summary>
        /// Destroys and removes every controller from index to the end. Going from the last one
        /// backwards means RemoveAt never shifts an item still to be visited. Example: with 5 pages
        /// and index 2, pages 4, 3 and 2 are removed in that order.
        /// </summary>
        private void RemoveController(int index)
        {
            for (int i = _Controllers.Count - 1; i >= index; i--)
            {
                _Controllers[i].Destroy();
                _Controllers.RemoveAt(i);
            }
        }

        /// <summary>
        /// Closes the page at index and every page after it. Closing a synchronization page while
        /// offline starts a logout, unless background sync is running, a go-online is in progress,
        /// or an online call is possible. If a go-online is in progress, the sync page is told
        /// instead.
        /// </summary>
        private void ClosePage(int index)
        {
            Trace.LogInfo("PagesController::ClosePage: called " + index);

            if (_Controllers.Count > index && _Controllers[index] is SynchronizationController && ConnectionStateManager.Inst.IsOffline)
            {
                if (BackgroundSynchronizer.Instance.State != BSState.RunningInProgress && !_IsGoOnlineInProgress && !ConnectionStateManager.Inst.IsOnlineCallPossible)
                {
                    SessionManager.Instance.LogoutHandler.StartAsync();
                }

                if (_IsGoOnlineInProgress)
                {
                    (_Controllers[index] as SynchronizationController).SetGoOnlineInProgress();
                }
            }

            // The view page is closed before the controllers are destroyed, so a selection event
            // raised by the view still finds them in the list. The try/finally resets the flag
            // even if the view throws.
            _PageChangedByUser = true;
            try
            {
                _View.ClosePage(index);
            }
            finally
            {
                _PageChangedByUser = false;
            }

            RemoveController(index);

            // Focus goes to the page left of the closed one. Closing page 3 focuses page 2.
            // MovePageFocus clamps the index if that page is gone too.
            MovePageFocus(index - 1);

            MoveBarcodeFocusIfNeeded();

            // Forces a collection once the closed page controllers are released.
            GC.Collect();
        }

        /// <summary>
        /// Closes the first list or card page with this tag, together with every page to its right.
        /// An unknown tag does nothing.
        /// </summary>
        private void ClosePage(string tagName)
        {
            var controller = _Controllers
                .Where(ctrl => ctrl is ListAndCardControllerBase).Cast<ListAndCardControllerBase>()
                .Where(ctrl => ctrl.TagName == tagName)
                .FirstOrDefault();
            if (controller == null)
            {
                return;
            }

            ClosePage(_Controllers.IndexOf(controller));
        }

        /// <summary>
        /// Nothing happens until the user has focused a page. If that page is in the visible
        /// window, focus returns to it. If the window has moved past it to the right, the leftmost
        /// visible page is focused. If it lies right of the window, the rightmost visible page is
        /// focused. Example: PagesCount 3, selected 4, window 2..4 and user page 1 give focus to
        /// page 2.
        /// </summary>
        private void MovePageFocusIfNeeded()
        {
            int first;
            int last;
            GetVisiblePageIndices(out first, out last);
            Trace.LogInfo("PagesController::MovePageFocusIfNeeded:  first index = " + first + ", last index = " + last);

            Utils.Trace.LogInfo("focuespage" + _LastUserSetFocusedPageIndex);
            if (_LastUserSetFocusedPageIndex >= 0)
            {
                if (first <= _LastUserSetFocusedPageIndex && _LastUserSetFocusedPageIndex <= last)
                {
                    if (_CurrentFocusedPageIndex != _LastUserSetFocusedPageIndex)
                    {
                        if (_CurrentFocusedPageIndex >= 0)
                        {
                            _Controllers[_CurrentFocusedPageIndex].RemovePageFocus();
                        }

                        _CurrentFocusedPageIndex = _LastUserSetFocusedPageIndex;
                        _Controllers[_CurrentFocusedPageIndex].SetPageFocus();
                    }

                    return;
                }
                else
                {
                    if (first > _LastUserSetFocusedPageIndex)
                    {
                        for (int i = first; i <= last; i++)
                        {
                            // TrySetPageFocus returns true on every call, so the first index tried
                            // takes focus. That page also takes barcode focus when it can hold it
                            // and does not already have it.
                            if (TrySetPageFocus(i))
                            {
                                if (_Controllers[i].CanBarcodeFocus && _CurrentBarcodeFocusPageIndex != i)
                                {
                                    if (_CurrentBarcodeFocusPageIndex >= 0 && _CurrentBarcodeFocusPageIndex < _Controllers.Count)
                                    {
                                        _Controllers[_CurrentBarcodeFocusPageIndex].RemoveBarcodeFocus();
                                    }
                                    _Controllers[i].SetBarcodeFocus();
                                }

                                return;
                            }
                        }
                    }
                    else
                    {
                        for (int i = last; i >= first; i--)
                        {
                            if (TrySetPageFocus(i))
                            {
                                // Moving left, barcode focus is moved only when the current
                                // barcode page is outside the visible window, so a visible barcode
                                // target is kept.
                                if ((_CurrentBarcodeFocusPageIndex > last || _CurrentBarcodeFocusPageIndex < first) &&
                                    _Controllers[i].CanBarcodeFocus && _CurrentBarcodeFocusPageIndex != i)
                                {
                                    if (_CurrentBarcodeFocusPageIndex >= 0 && _CurrentBarcodeFocusPageIndex < _Controllers.Count)
                                    {
                                        _Controllers[_CurrentBarcodeFocusPageIndex].RemoveBarcodeFocus();
                                    }
                                    _Controllers[i].SetBarcodeFocus();
                                }

                                return;
                            }
                        }
                    }
                }

                // Reached only when the window is empty and neither loop ran. Focus is cleared,
                // and a user target past the last page is dropped.
                _CurrentFocusedPageIndex = -1;

                if (_LastUserSetFocusedPageIndex > _Controllers.Count - 1)
                {
                    _LastUserSetFocusedPageIndex = -1;
                }
            }
        }

        /// <summary>
        /// Removes page focus from the current page when its index is still in range, then gives
        /// focus to index. It never fails and always returns true.
        /// </summary>
        private bool TrySetPageFocus(int index)
        {
            if (_CurrentFocusedPageIndex >= 0 && _CurrentFocusedPageIndex < _Controllers.Count)
            {
                _Controllers[_CurrentFocusedPageIndex].RemovePageFocus();
            }

            _CurrentFocusedPageIndex = index;
            _Controllers[index].SetPageFocus();

            return true;
        }

        /// <summary>
        /// Pages already in the visible window are not selected again. Example: with PagesCount 2
        /// and _SelectedIndex 3, indices 2 and 3 return at once, while 1 or 4 are passed to the
        /// view.
        /// </summary>
        private void SelectPage(int index)
        {
            if (index >= _SelectedIndex - PagesCount + 1 && index <= _SelectedIndex)
            {
                return;
            }

            _View.SelectPage(index);
        }

        private void SelectPage(PageControllerBase controller)
        {
            SelectPage(_Controllers.IndexOf(controller));
        }

        /// <summary>
        /// Starts at 1 because only list and card pages carry tag names. Returns the first match,
        /// or -1 when there is none.
        /// </summary>
        private int GetPageIndex(string tagName)
        {
            for (int index = 1; index < _Controllers.Count; index++)
            {
                PageControllerBase controller = _Controllers[index];
                if (controller is ListAndCardControllerBase)
                {
                    ListAndCardControllerBase controller2 = (ListAndCardControllerBase)controller;
                    if (controller2.TagName == tagName)
                    {
                        return index;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns null for home and synchronization pages, and the tag for list and card pages.
        /// The list indexer throws for an index out of range.
        /// </summary>
        private string GetPageTagName(int index)
        {
            PageControllerBase controller = _Controllers[index];
            if (!(controller is ListAndCardControllerBase))
            {
                return null;
            }

            ListAndCardControllerBase controller2 = (ListAndCardControllerBase)controller;
            return controller2.TagName;

        }

        /// <summary>
        /// Selects the flow-field list page already open for this card item and returns true.
        /// Returns false so the caller opens a new one.
        /// </summary>
        bool ICardActionListener.OnFlowFieldListSelecting(Page listPage, Card card, CardItem item)
        {
            int index = GetPageIndex(TagNameHelper.GetListTagNameByPageAndCardItem(listPage, card, item));
            if (index > -1)
            {
                SelectPage(index);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Selects the open list or card page with the related tag and returns true. Returns false
        /// when none is open.
        /// </summary>
        bool ICardActionListener.OnCardOpening(string relatedTagName)
        {
            int index = GetPageIndex(relatedTagName);
            if (index > -1)
            {
                SelectPage(index);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Closes page 2 and everything to its right, leaving home and page 1 open.
        /// </summary>
        void ICardActionListener.OnSyncRepairClose()
        {
            ClosePage(2);
        }

        IList<Card> ICardActionListener.GetParentCards(string tagName, ChangeLogHierarchyItem hierarchyItem)
        {
            return GetParentCards(tagName, hierarchyItem);
        }

        /// <summary>
        /// On platforms with a full page menu, the items come from the selected page. Otherwise the
        /// common items are used. The chosen id is passed to OnMainMenuItemClicked.
        /// </summary>
        public void OnMainMenuClicked(MNRect rect)
        {
            List<MNMenuItem> menuItemList;
            if (MNPlatform.Inst.PlatformBehavior.FullMenuOnPage)
            {
                menuItemList = _Controllers[_SelectedIndex].GetMainMenuItems();
            }
            else
            {
                menuItemList = GetCommonMenuItems();
            }

            MNPlatform.Inst.ModalMenuHandler.Show(menuItemList, s => OnMainMenuItemClicked(s), null, rect);
        }

        /// <summary>
        /// The fixed global ids are handled here. Any other id is passed to the selected page, so
        /// page-specific menu items reach their own controller.
        /// </summary>
        private void OnMainMenuItemClicked(string id)
        {
            if (id == "MENU_SYNC")
            {
                ShowSynchronization();

                return;
            }

            if (id == "MENU_GO_OFFLINE" || id == "MENU_GO_ONLINE")
            {
                GoOnlineOrOffline();

                return;
            }

            if (id == "MENU_ABOUT")
            {
                ShowAbout();

                return;
            }

            if (id == "MENU_ATTENTION")
            {
                ShowInformation(null);

                return;
            }

            if (id == "MENU_LOGOUT")
            {
                OnCloseClicked();

                return;
            }

            if (id == "SETTINGS")
            {
                ShowSetting();

                return;
            }

            if (id == "MENU_SHORTCUT")
            {
                ShowShortcut(ShortcutPageType.Global, null);

                return;
            }

            _Controllers[_SelectedIndex].OnMainMenuItemClicked(id);
        }

        /// <summary>
        /// The first callback reloads home without a sync check and closes pages from index 1. Only
        /// when that closing succeeds does it run the action it was given, if any. The second
        /// callback logs out.
        /// </summary>
        private void ShowSetting()
        {
            ShowSetting(a =>
            {
                ReloadHome(false);

                CreatePageActionStarter().Close(1, false, closed =>
                    {
                        if (!closed)
                        {
                            return;
                        }

                        if (a != null)
                        {
                            a();
                        }
                    });
            }, () =>
            {
                Logout();
            });
        }

        void IHomeActionListener.OnShowSynchronization()
        {
            ShowSynchronization();
        }

        /// <summary>
        /// If page 1 is already the synchronization page, it is just selected. Otherwise pages from
        /// 1 onwards are closed, and only after that succeeds are the pending change log items
        /// loaded on a background worker.
        /// </summary>
        private void ShowSynchronization()
        {
            if (_Controllers.Count > 1 && _Controllers[1] is SynchronizationController)
            {
                SelectPage(1);
                return;
            }

            CreatePageActionStarter().Close(1, false, closed =>
                {
                    if (!closed)
                    {
                        return;
                    }

                    BackgroundWorkStarter.StartWithRet(_View, 
                        p => LoadChangeLogItems(p),
                        (ex, changeLogItems) => OnChangeLogItemsLoaded(ex, changeLogItems));
                });
        }

        /// <summary>
        /// Runs on the background worker and loads only change log items still waiting for upload.
        /// </summary>
        private IList<VisibleChangeLogItem> LoadChangeLogItems(IProgressView progressView)
        {
            progressView.ProgressMessage = Strings.PLEASE_WAIT;

            return new ChangeLogItemLoader().LoadChangeLogItems(UploadNeededType.UploadedNeededPendingOnly);
        }

        /// <summary>
        /// On a load error the error is shown and no page opens. Otherwise page 1 is closed again
        /// before the new sync page is appended, so the sync page lands at index 1 even if pages
        /// were opened while loading.
        /// </summary>
        private void OnChangeLogItemsLoaded(Exception ex, IList<VisibleChangeLogItem> changeLogItems)
        {
            if (ex != null)
            {
                ErrorHelper.ShowError(ex, null);
                return;
            }

            ISynchronizationView view = MNPlatform.Inst.ViewFactory.CreateSynchronizationView();
            SynchronizationController controller = new SynchronizationController(view, _View, changeLogItems, true, this, true);

            ClosePage(1);
            AddPage(controller);
        }

        void ISynchActionListener.OnSyncRefreshFinished()
        {
            // Home is reloaded with the sync check once a synchronization refresh has ended.
            ReloadHome(true);
        }

        void ISynchActionListener.OnSyncClosed()
        {
            // Closes the synchronization page at index 1 and every page after it.
            ClosePage(1);
        }

        void ISynchActionListener.OnSyncCloseReopened()
        {
            // Keeps the synchronization page and closes the pages opened from it, from index 2 on.
            ClosePage(2);
        }

        void ISynchActionListener.OnSyncShowSetting()
        {
            ShowSetting();
        }

        void ISynchActionListener.OnSyncLogout()
        {
            Logout();
        }

        /// <summary>
        /// Page 0 is always the home controller here, so the cast holds while the session is open.
        /// </summary>
        private void ReloadHome(bool checkForSyncNeeded)
        {
            HomeController homeController = (HomeController)_Controllers[0];
            homeController.OnGoOfflineOrOnline(checkForSyncNeeded);
        }

        /// <summary>
        /// The direction follows from the current state: offline means going online and the
        /// reverse. Both flags are set before pages close, so key handling stops at once.
        /// </summary>
        private void GoOnlineOrOffline()
        {
            _IsGoOnlineInProgress = ConnectionStateManager.Inst.IsOffline;
            _IsGoOfflineInProgress = !ConnectionStateManager.Inst.IsOffline;

            CreatePageActionStarter().CloseFast(1, closed =>
                {
                    // When the pages refuse to close, the switch is cancelled and the flags are
                    // cleared.
                    if (!closed)
                    {
                        _IsGoOnlineInProgress = false;
                        _IsGoOfflineInProgress = false;
                        return;
                    }

                    // IsOffline is read again when the worker starts. True is passed as online, so
                    // an offline session asks to go online. The finally clears the flags even if
                    // the result handler throws.
                    BackgroundWorkStarter.StartWithRet(_View, 
                        p => SwitchOnlineOffline(ConnectionStateManager.Inst.IsOffline),
                        (ex, pages) =>
                        {
                            try
                            {
                                OnSwitchOnlineOfflineFinished(ex, pages);
                            }
                            finally
                            {
                                _IsGoOnlineInProgress = false;
                                _IsGoOfflineInProgress = false;
                            }
                        });
                });
        }

        /// <summary>
        /// Runs on the background worker, with online as the target mode. The synchronizer is
        /// stopped and waited for, and it is asked to log out while an online call is possible. The
        /// monitor and GPS are stopped before the login for the target mode.
        /// </summary>
        private IList<Page> SwitchOnlineOffline(bool online)
        {
            _View.ProgressMessage = Strings.PLEASE_WAIT;

            IList<Page> pages = null;
            BackgroundSynchronizer.Instance.Stop(wait: true,
                logoutNeeded: ConnectionStateManager.Inst.IsOnlineCallPossible);
            ConnectionStateMonitor.Instance.Stop();

            if (MNPlatform.Inst.PlatformBehavior.IsGPSSupported)
            {
                SessionManager.Instance.GPSTrackingManager.Stop();
            }

            _View.ProgressMessage = Strings.LOGIN_AUTHENTICATION;

            LoginInfo li = new LoginInfo(online ? LoginGoal.GoOnline : LoginGoal.GoOffline, online ? CurrentConnectionMode.Online : CurrentConnectionMode.Offline, true, SessionManager.Instance.GeneralSetting.ConnectionMode);
            try
            {
                bool isOnlineLoginSuccesful;
                CurrentConnectionMode loginResultMode;
                pages = new ConfigurationDownloader(_View, SessionManager.Instance.LoginConfiguration, SessionManager.Instance.O365AuthResult)
                    .Login(li, out loginResultMode, out isOnlineLoginSuccesful);

                // Null pages after a successful online login leave the session as it is and return
                // null, so the result handler only re-initialises favourite events. Null pages
                // after a failed online login rebuild the session from the stored schema of the
                // target mode.
                if (pages == null)
                {
                    if (isOnlineLoginSuccesful == false)
                    {
                        pages = RecreateSessionManagerIfSwitchOnlineOfflineFailed(online);
                    }
                }
                else
                {
                    // A new configuration came back. The session is rebuilt around it, keeping
                    // user info, general settings, database type and authentication result, and
                    // the target mode is saved.
                    DatabaseType activeDbType = DatabaseManagerCommon.GetActiveLiveDbType();
                    var o365AuthResult = SessionManager.Instance.O365AuthResult;

                    SessionManager.Recreate(new Configuration(pages), SessionManager.Instance.SettingsByLogin.GetUserInfo(), SessionManager.Instance.SettingsByLogin.LoadGeneralSetting(), activeDbType, o365AuthResult, true);

                    SaveCurrentConnectionMode(online);
                }

                // The script engine is set up only when going offline on platforms that support
                // it.
                if (!online && MNPlatform.Inst.PlatformBehavior.IsJSSupported)
                {
                    SessionManager.Instance.JavaScriptExecutor.InitEngine(pages, ConnectionStateManager.Inst.CurrentConnectionMode, false);
                }
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);

                bool recreateSessionManagerForOffline;
                // A ConfigLoadedException saves offline mode and rebuilds from the offline schema.
                // Any other error rebuilds for the mode being left. Example: a failed go-online
                // passes false and restores the offline schema.
                if (ex is ConfigLoadedException)
                {
                    SaveCurrentConnectionMode(false);
                    recreateSessionManagerForOffline = false;
                }
                else
                {
                    recreateSessionManagerForOffline = !online;
                }

                // Errors while rebuilding are only logged. The original exception is rethrown so
                // the result handler shows it.
                try
                {
                    RecreateSessionManagerIfSwitchOnlineOfflineFailed(recreateSessionManagerForOffline);
                }
                catch (Exception ex2)
                {
                    Trace.LogError(ex2);
                }

                throw;
            }
            finally
            {
                // Unregistering before registering keeps the display handler attached once after
                // the session rebuild. Synchronizer, monitor and GPS restart on success and on
                // failure alike.
                ConnectionStateManager.Inst.UnregisterConnDisplayedStateChangeEventHandler(OnConnectionDisplayedStateChanged);
                ConnectionStateManager.Inst.RegisterConnDisplayedStateChangeEventHandler(OnConnectionDisplayedStateChanged);

                BackgroundSynchronizerHelper.Start();
                ConnectionStateMonitorHelper.Start();

                if (MNPlatform.Inst.PlatformBehavior.IsGPSSupported)
                {
                    SessionManager.Instance.GPSTrackingManager.Start(jsPresent: false);
                }
            }

            return pages;
        }

        /// <summary>
        /// Sets the mode on the connection state manager, then stores the value read back from it
        /// as an integer setting.
        /// </summary>
        private static void SaveCurrentConnectionMode(bool online)
        {
            ConnectionStateManager.Inst.SetCurrentConnectionMode(online ? CurrentConnectionMode.Online : CurrentConnectionMode.Offline);
            SessionManager.Instance.SettingsByLogin.SaveSetting("CurrentConnectionMode", (int)ConnectionStateManager.Inst.CurrentConnectionMode);
        }

        /// <summary>
        /// Rebuilds the session from the schema stored locally for the given mode, keeping the
        /// current user info, settings, database type and authentication result. Returns the pages
        /// of that schema.
        /// </summary>
        private static IList<Page> RecreateSessionManagerIfSwitchOnlineOfflineFailed(bool online)
        {
            Configuration oldConfiguration = new Configuration(new SchemaHandler().Load(online ? CurrentConnectionMode.Online : CurrentConnectionMode.Offline));
            var oldUserInfo = SessionManager.Instance.SettingsByLogin.GetUserInfo();
            DatabaseType activeDbType = DatabaseManagerCommon.GetActiveLiveDbType();

            var o365AuthResult = SessionManager.Instance.O365AuthResult;
 
            SessionManager.Recreate(oldConfiguration, oldUserInfo, SessionManager.Instance.SettingsByLogin.LoadGeneralSetting(), activeDbType, o365AuthResult, true);
            return oldConfiguration.Pages;
        }

        /// <summary>
        /// A changed login mode asks the user and logs out on yes. ConfigLoadedException shows its
        /// inner message and switches pages after the warning is closed. Other errors are shown
        /// plainly. On success, new pages reset the page row, while null pages only re-initialise
        /// favourite events on home.
        /// </summary>
        private void OnSwitchOnlineOfflineFinished(Exception ex, IList<Page> pages)
        {
            if (ex != null)
            {
                if(ex is ConfigurationDownloader.LoginModeChangedException)
                {
                    MNPlatform.Inst.MessageBoxHelper.ShowYesNoQuestion(Strings.WARNING_TITLE, Strings.ERROR_LOGIN_MODE_CHANGED, x =>
                        {
                            if (x)
                            {
                                Logout();
                            }
                        }, null);
                }
                else if (ex is ConfigLoadedException)
                {
                    MNPlatform.Inst.MessageBoxHelper.ShowWarning(ex.InnerException.Message, () => SwitchOnlineOfflinPages());
                }
                else
                {
                    ErrorHelper.ShowError(ex, null);
                }

                return;
            }

            if (pages != null)
            {
                SwitchOnlineOfflinPages();
            }
            else
            {
                HomeController homeController = (HomeController)_Controllers[0];
                homeController.InitFavoritesManagerEvents();
            }
        }

        /// <summary>
        /// Closes every page but home, shows the new connection state and reloads home with the
        /// sync check.
        /// </summary>
        private void SwitchOnlineOfflinPages()
        {
            ClosePage(1);
            DisplayConnectionState(ConnectionStateManager.Inst.DisplayedState);

            HomeController homeController = (HomeController)_Controllers[0];
            homeController.OnGoOfflineOrOnline(true);
        }

        /// <summary>
        /// Closes any open toolbar on list and card pages. OnPageSelected calls it before each
        /// selection change.
        /// </summary>
        public void CloseToolbars()
        {
            foreach (var controller in _Controllers.Where(ctrl => ctrl is ListAndCardControllerBase).Cast<ListAndCardControllerBase>())
            {
                controller.CloseToolbarIfOpened();
            }
        }

        /// <summary>
        /// Every page is told about the new orientation before the modal dialog handler.
        /// </summary>
        private void OnOrientationChanged(MNOrientation orientation)
        {
            foreach (var controller in _Controllers)
            {
                controller.OnOrientationChanged(orientation);
            }

            MNPlatform.Inst.ModalDialogHandler.OnOrientationChanged(orientation);
        }

        /// <summary>
        /// Page states are keyed by page index, and home is not stored. Only one synchronization
        /// state is kept, so a later sync page would replace an earlier one.
        /// </summary>
        public PagesState GetState()
        {
            PagesState state = new PagesState();

            state.SelectedIndex = _SelectedIndex;

            for (int i = 1; i < _Controllers.Count; i++)
            {
                if (_Controllers[i] is ListController)
                {
                    state.Lists[i] = (_Controllers[i] as ListController).GetState();
                }
                else if (_Controllers[i] is CardController)
                {
                    state.Cards[i] = (_Controllers[i] as CardController).GetState();
                }
                else if (_Controllers[i] is SynchronizationController)
                {
                    state.SynchronizationState = (_Controllers[i] as SynchronizationController).GetState();
                }
            }

            return state;
        }

        /// <summary>
        /// Rebuilds the saved pages through the shared starter. Its results come back through
        /// OnPageActionProcessed like any other page action.
        /// </summary>
        private void RestorePages(AppState state, bool loadListAtRestore)
        {
            CreatePageActionStarter().RestorePages(state.Pages, loadListAtRestore);
        }

        public void OnResize(int pageWidth)
        {
            _View.ResizePages(pageWidth);
        }
        
        /// <summary>
        /// The offline flag is shown only for manual offline mode. In automatic online/offline mode
        /// pages never show as offline. Each page controller's View is cast to IPageView, and the
        /// cast throws for any other view type.
        /// </summary>
        private void DisplayConnectionState(ConnDisplayedState state)
        {
            bool isOffline = ConnectionStateManager.Inst.IsOffline && !ConnectionStateManager.Inst.IsAutoOnlineOfflineMode;
            _View.SetIsOffline(isOffline);
            _View.SetConnectionState(state);

            foreach (var pageController in _Controllers)
            {
                IPageView pageView = (IPageView)pageController.View;
                pageView.SetIsOffline(isOffline);
                pageView.SetConnectionState(state);
            }
        }

        void IMenuActionListener.OnMainMenuItemClicked(string menuItemID)
        {
            OnMainMenuItemClicked(menuItemID);
        }

        void IMenuActionListener.OnCloseClicked()
        {
            OnCloseClicked();
        }

        void IListAndCardActionListener.OnRefreshFinished()
        {
            ReloadHome(true);
        }

        private void OnConnectionDisplayedStateChanged(ConnDisplayedState state)
        {
            DisplayConnectionState(state);
        }

        /// <summary>
        /// When the connection returns in automatic mode and offline changes are not yet
        /// synchronized, background synchronization starts at once.
        /// </summary>
        private void OnConnectionStateChanged(bool online)
        {
            if (online && ConnectionStateManager.Inst.IsAutoOnlineOfflineMode &&
                ConnectionStateManager.Inst.OfflineChangeStatus != OfflineChangeLogStatus.Synchronized)
            {
                BackgroundSynchronizer.Instance.StartNow();
            }
        }

        PageActionStarter IListAndCardActionListener.CreatePageActionStarter()
        {
            return CreatePageActionStarter();
        }

        PageActionStarter IHomeActionListener.CreatePageActionStarter()
        {
            return CreatePageActionStarter();
        }

        PageActionStarter ISynchActionListener.CreatePageActionStarter()
        {
            return CreatePageActionStarter();
        }

        /// <summary>
        /// Returns the single starter built in the constructor, so every listener shares the same
        /// instance.
        /// </summary>
        private PageActionStarter CreatePageActionStarter()
        {
            return _PageActionStarter;
        }

        /// <summary>
        /// allPageInfos is indexed by page position. Each entry is the ordered list of states that
        /// page went through, and the last one is final. Pages are first closed or updated, then
        /// added. Any exception thrown while doing so is logged and shown, not passed on.
        /// </summary>
        public void OnPageActionProcessed(Exception ex, IList<IList<PageInfo>> allPageInfos, PageActionResult res)
        {
            try
            {
                CloseAndUpdateProcessedPages(allPageInfos, res, ex);
                AddAndFinishProcessedPages(ex, allPageInfos, res, 0);
            }
            catch (Exception ex2)
            {
                Trace.LogError(ex2);
                ErrorHelper.ShowError(ex2, null);
            }
        }

        /// <summary>
        /// Runs from the last page down to page 1, so home is never touched. Only pages with a
        /// single state or a final Closed state are handled here. Multi-step pages that end open
        /// are left for the adding pass.
        /// </summary>
        private void CloseAndUpdateProcessedPages(IList<IList<PageInfo>> allPageInfos, PageActionResult res, Exception ex)
        {
            if (allPageInfos == null)
            {
                return;
            }

            for (int i = allPageInfos.Count - 1; i >= 1; i--)
            {
                var pageInfos = allPageInfos[i];
                var finalPageInfo = pageInfos.Last();

                if (pageInfos.Count() == 1 || finalPageInfo.ModificationType == PageModificationType.Closed)
                {
                    // A modified page is updated in place. A closed page is also just updated
                    // while a modal dialog is showing, so the page behind the dialog stays open.
                    if (finalPageInfo.ModificationType == PageModificationType.Modified ||
                    (finalPageInfo.ModificationType == PageModificationType.Closed &&
                    MNPlatform.Inst.ModalDialogHandler.IsAlreadyShowing(null)))
                    {
                        if (finalPageInfo is ListPageInfo)
                        {
                            var controller = (ListController)_Controllers[i];
                            var listPageInfo = (ListPageInfo)finalPageInfo;
                            controller.UpdateListItems(listPageInfo.ListItems, listPageInfo.Filter, listPageInfo.IsFilterChanged);
                            continue;
                        }
                        else if (finalPageInfo is CardPageInfo)
                        {
                            var controller = (CardController)_Controllers[i];
                            var cardPageInfo = (CardPageInfo)finalPageInfo;

                            // This must be computed before UpdateCard replaces the controller's
                            // card with the new one.
                            var delayedCardCreationFinished = IsDelayedCardCreationFinished(controller, cardPageInfo);

                            UpdateCard(controller, cardPageInfo, res, ex);

                            if (delayedCardCreationFinished)
                            {
                                MovePageFocus(cardPageInfo.Index);

                                if (BarcodeManager.IsFocusVisible)
                                {
                                    TrySetBarcodeFocus(cardPageInfo.Index);
                                }
                            }

                            continue;
                        }
                    }

                    // Closing page i also removes the pages to its right. The list left of it may
                    // now be last, and then loses its selection.
                    if (finalPageInfo.ModificationType == PageModificationType.Closed)
                    {
                        ClosePage(i);
                        RemoveSelectionIfNeeded(i - 1);
                    }
                }
            }
        }

        /// <summary>
        /// Walks page positions from i upwards through a continuation, so each next step starts
        /// only after the page before it has been added. Past the end, or with no page infos,
        /// FinishPageProcessing runs. A single state adds a page only when it is Added. Any other
        /// state goes straight to the next index.
        /// </summary>
        private void AddAndFinishProcessedPages(Exception ex, IList<IList<PageInfo>> allPageInfos, PageActionResult res, int i)
        {
            if (allPageInfos == null || i > allPageInfos.Count - 1)
            {
                FinishPageProcessing(ex, allPageInfos, res);
                return;
            }

            IList<PageInfo> pageInfos = allPageInfos[i];
            Action action = () =>
                {
                    AddAndFinishProcessedPages(ex, allPageInfos, res, i + 1);
                };

            if (pageInfos.Count() == 1)
            {
                if (pageInfos[0].ModificationType != PageModificationType.Added)
                {
                    action();
                    return;
                }

                AddProcessedPage(pageInfos[0], allPageInfos, action);
            }
            else
            {
                var lastInfo = (ListAndCardPageInfo)pageInfos.Last();
                if (lastInfo.ModificationType != PageModificationType.Added)
                {
                    action();
                    return;
                }
                
                // A page is reused instead of closed when the info asks for replacement or the
                // open type allows opening on the same page. Reuse also needs a page at index i of
                // the same kind.
                var allowOpenOnSamePage = lastInfo.OpenType.HasValue && lastInfo.OpenType.Value == FlowFieldListOpenType.WithScrollOrReplace;
                bool replace = lastInfo.IsReplaceNeeded || allowOpenOnSamePage;
                if (replace && _Controllers.Count > i)
                {
                    if (_Controllers[i] is ListController && lastInfo is ListPageInfo)
                    {
                        var controller = (ListController)_Controllers[i];
                        var listInfo = (ListPageInfo)lastInfo;
                        // A list is replaced only when its tag differs. The same list is kept as
                        // it is.
                        if (controller.TagName != lastInfo.TagName)
                        {
                            controller.ReplaceList(listInfo.Page, listInfo.ListItems, listInfo.TagName, GetParentCards(i, listInfo.HierarchyItem).FirstOrDefault(), listInfo.HierarchyItem, listInfo.HierarchyItem, listInfo.Filter, listInfo.IsDefaultDrillDown);
                        }

                        if (allowOpenOnSamePage)
                        {
                            SelectPage(i);
                        }

                        action();
                        return;
                    }
                    else if (_Controllers[i] is CardController && lastInfo is CardPageInfo)
                    {
                        var controller = (CardController)_Controllers[i];
                        var cardInfo = (CardPageInfo)lastInfo;

                        bool delayedCardCreationFinished = false;
                        // A card with the same tag that was not just created is updated in place.
                        // Otherwise the card is replaced, which always counts as finished creation
                        // and triggers the focus move.
                        if (controller.TagName == lastInfo.TagName && !cardInfo.JustCreated)
                        {
                            delayedCardCreationFinished = IsDelayedCardCreationFinished(controller, cardInfo);
                            UpdateCard(controller, cardInfo, res, ex);
                        }
                        else
                        {
                            controller.ReplaceCard(cardInfo.Card, cardInfo.TagName, cardInfo.JustCreated, cardInfo.FieldControl, cardInfo.IsDefaultDrillDown);
                            delayedCardCreationFinished = true;
                        }

                        if (delayedCardCreationFinished)
                        {
                            MovePageFocus(cardInfo.Index, true);

                            if (BarcodeManager.IsFocusVisible)
                            {
                                TrySetBarcodeFocus(cardInfo.Index);
                            }
                        }

                        if (allowOpenOnSamePage)
                        {
                            SelectPage(i);
                        }

                        action();
                        return;
                    }
                }

                // When no matching page can be reused, page i and everything right of it are
                // closed and the new page is built in its place.
                ClosePage(i);
                AddProcessedPage(lastInfo, allPageInfos, action);
            }
        }

        /// <summary>
        /// A list followed by an open card moves its selection to that card. A closed page right of
        /// a list notifies that list, and the scan stops after the first such case. The i - 1 guard
        /// skips the call when the list page no longer exists.
        /// </summary>
        private void FinishPageProcessing(Exception ex, IList<IList<PageInfo>> allPageInfos, PageActionResult res)
        {
            if (allPageInfos != null)
            {
                for (int i = 1; i < allPageInfos.Count; i++)
                {
                    if (allPageInfos[i].Last() is ListPageInfo &&
                        allPageInfos[i].Last().ModificationType != PageModificationType.Closed &&
                        allPageInfos.Count > i + 1 &&
                        allPageInfos[i + 1].Last() is CardPageInfo &&
                        allPageInfos[i + 1].Last().ModificationType != PageModificationType.Closed)
                    {
                        var cardInfo = (CardPageInfo)allPageInfos[i + 1].Last();
                        ((ListController)_Controllers[i]).MoveSelection(cardInfo.Card);
                    }

                    if (allPageInfos[i].Last().ModificationType == PageModificationType.Closed &&
                        allPageInfos[i - 1].Last() is ListPageInfo)
                    {
                        if (i - 1 < _Controllers.Count())
                        {
                            ((ListController)_Controllers[i - 1]).OnNextPagesClosed();
                            break;
                        }
                    }
                }
            }

            // On WPF, the first forced toast ends the loop, so no later toast is shown.
            foreach (var item in res.ToastMessages)
            {
                if (item.ForceToShow)
                {
                    MNPlatform.Inst.ToastHelper.ShowWithForce(item.Text);
                    if (MNPlatform.Inst.PlatformType == MNPlatformType.WPF)
                    {
                        break;
                    }
                }
                else
                {
                    MNPlatform.Inst.ToastHelper.Show(item.Text);
                }
            }

            {
                // The sound plays only when the user setting is on. Success and failure play
                // different sounds.
                var soundItem = res.Items.Where(i => i is SoundNotificationResultItem).FirstOrDefault() as SoundNotificationResultItem;
                if (soundItem != null && SessionManager.Instance.SettingsByLogin.LoadSettingBool("PlaySoundOnModification", false))
                {
                    MNPlatform.Inst.PlaySound(soundItem.IsSuccess);
                }


                // A handled card-modified error is silent. An error the offline logic handles is
                // not shown again. An unreachable favourite is removed and saved after the user
                // closes the error. A synchronization reopening error first reverts the sync page
                // at index 1 and is then shown.
                if (ex != null)
                {
                    if (ex is CardModifiedException && ((CardModifiedException)ex).Handled)
                    {
                        return;
                    }

                    if (OfflineLogicExecutor.HandleOfflineLogicError(ex))
                    {
                        return;
                    }

                    if (ex is FavoriteCardNoReachableException)
                    {
                        MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.ERROR_FAVORITE_NOT_REACHABLE, () =>
                        {
                            SessionManager.Instance.FavoritesManager.Remove(((FavoriteCardNoReachableException)ex).Id);
                            SessionManager.Instance.FavoritesManager.Save();
                        });

                        return;
                    }

                    if (ex is SynchronizationReopeningException)
                    {
                        ((SynchronizationController)_Controllers[1]).HandleReopeningRevert((SynchronizationReopeningException)ex);
                    }

                    ErrorHelper.ShowError(ex, null);

                    return;
                }

                // Result message boxes are shown one after another. Only then is the first action
                // item run, and it is skipped while a modal dialog is showing.
                ShowPageActionResultMessageBoxes(res.MessagesBoxes.ToList(), 0,
                () =>
                {
                    var firstItem = res.FirstActionItem;
                    if (firstItem == null)
                    {
                        return;
                    }

                    if (MNPlatform.Inst.ModalDialogHandler.IsAlreadyShowing(null))
                    {
                        return;
                    }

                    // Only the first action item is handled. Each later branch finds its card page
                    // by the index in the item's CardPageInfo and does nothing when that card was
                    // closed.
                    if (firstItem is FileToDisplayResultItem)
                    {
                        var displayItem = (FileToDisplayResultItem)firstItem;

                        switch (displayItem.Type)
                        {
                            case FileToDisplayType.Pdf:
                                MNPlatform.Inst.ExtraActionHelper.ShowPdfOrExcel(displayItem.Path, true, displayItem.IsGenerated);
                                break;

                            case FileToDisplayType.Excel:
                                MNPlatform.Inst.ExtraActionHelper.ShowPdfOrExcel(displayItem.Path, false, displayItem.IsGenerated);
                                break;

                            case FileToDisplayType.Html:
                                MNPlatform.Inst.ExtraActionHelper.ShowHtml(displayItem.Path, displayItem.IsGenerated);
                                break;

                            case FileToDisplayType.Picture:
                                MNPlatform.Inst.ExtraActionHelper.DisplayPicture(displayItem.Title, displayItem.Path, displayItem.IsGenerated);
                                break;
                        }

                        return;
                    }

                    if (firstItem is FileToUploadResultItem)
                    {
                        var uploadItem = (FileToUploadResultItem)firstItem;
                        if (uploadItem.CardPageInfo.ModificationType != PageModificationType.Closed)
                        {
                            ((CardController)_Controllers[uploadItem.CardPageInfo.Index]).UploadBlob(uploadItem.Field, uploadItem.ByCamera);
                        }

                        return;
                    }

                    if (firstItem is FileToSaveResultItem)
                    {
                        var saveItem = (FileToSaveResultItem)firstItem;
                        if (saveItem.CardPageInfo.ModificationType != PageModificationType.Closed)
                        {
                            ((CardController)_Controllers[saveItem.CardPageInfo.Index]).SaveBlob(saveItem.Content, saveItem.Name);
                        }

                        return;
                    }

                    if (firstItem is ZplPrintingResultItem)
                    {
                        var printItem = (ZplPrintingResultItem)firstItem;
                        if (printItem.CardPageInfo.ModificationType != PageModificationType.Closed)
                        {
                            SessionManager.Instance.PrinterManager.Print(printItem.Path, printItem.PrinterName);
                        }

                        return;
                    }

                    if (firstItem is FCEditFieldResultItem)
                    {
                        var resItem = (FCEditFieldResultItem)firstItem;
                        if (resItem.CardPageInfo.ModificationType == PageModificationType.Closed)
                        {
                            return;
                        }

                        // Fields shown in the menu run as toolbar items. Other fields run as
                        // clicks on their card item.
                        var cardItem = resItem.CardPageInfo.Card.GetCardItemByField(resItem.Field);
                        if (resItem.Field.IsDisplayInMenu)
                        {
                            ((CardController)_Controllers[resItem.CardPageInfo.Index]).ExecuteToolbarItem(cardItem);
                        }
                        else
                        {
                            ((CardController)_Controllers[resItem.CardPageInfo.Index]).OnItemClicked(cardItem, null, true);
                        }

                        return;
                    }

                    if (firstItem is FCMessageBoxResultItem)
                    {
                        var fcMsgBoxResult = (FCMessageBoxResultItem)firstItem;
                        if (fcMsgBoxResult.CardPageInfo.ModificationType == PageModificationType.Closed)
                        {
                            return;
                        }

                        // The pressed button index is mapped back to its button type, and that is
                        // passed with the message box id to the card that raised the box.
                        MNPlatform.Inst.MessageBoxHelper.ShowQuestionWithButtons(FieldsControlParser.GetMessageBoxId(fcMsgBoxResult.FCMsgBox), fcMsgBoxResult.FCMsgBox.Caption, fcMsgBoxResult.FCMsgBox.Text, fcMsgBoxResult.Buttons.ToArray(),
                            (buttonIndex, selected) =>
                                {
                                    Model.Configuration.FCMessageBoxButton buttonType = PageActionFieldControl.GetButtonType(fcMsgBoxResult.Buttons[buttonIndex]);
                                    ((CardController)_Controllers[fcMsgBoxResult.CardPageInfo.Index]).OnCardItemEditedByFCMessageBox(
                                        FieldsControlParser.GetMessageBoxId(fcMsgBoxResult.FCMsgBox), 
                                        FieldsControlParser.GetMessageBoxButtonId(buttonType));
                                });
                        return;
                    }

                    if (firstItem is LookupListResultItem)
                    {
                        var resItem = (LookupListResultItem)firstItem;
                        var cardPageInfo = resItem.CardPageInfo;
                        if (cardPageInfo.ModificationType == PageModificationType.Closed)
                        {
                            return;
                        }

                        var lookupListResult = resItem.LookupListResult;

                        ((CardController)_Controllers[cardPageInfo.Index]).ShowLookupListEditor(
                            lookupListResult.Page,
                            lookupListResult.CardItem, lookupListResult.ListItems, lookupListResult.Filter,
                            lookupListResult.FilterHierarchyItem, lookupListResult.OnRelatedPage, lookupListResult.ForceDownload);
                    }
                });
            }
        }

        /// <summary>
        /// Recursion runs through each box's close callback. Example: with two boxes, box 0 is
        /// shown, its close shows box 1, and its close calls finished. With an empty list, finished
        /// runs at once.
        /// </summary>
        private static void ShowPageActionResultMessageBoxes(IList<MessageBoxResultItem> msgBoxes, int msgBoxIndex, 
            Action finished)
        {
            if (msgBoxIndex > msgBoxes.Count - 1)
            {
                finished();
                return;
            }

            MNPlatform.Inst.MessageBoxHelper.Show(msgBoxes[msgBoxIndex].Title, msgBoxes[msgBoxIndex].Text, 
                () => ShowPageActionResultMessageBoxes(msgBoxes, msgBoxIndex + 1, finished));
        }

        /// <summary>
        /// Deleted files, uploaded files and workflow changes are filtered to this card's page
        /// index. Any error turns on the card's error flag. A field the card wants edited next is
        /// added to the result items.
        /// </summary>
        private void UpdateCard(CardController cardController, CardPageInfo cardPageInfo, PageActionResult res, Exception ex)
        {
            Field fcEditField = cardController.UpdateCard(cardPageInfo.Card, cardPageInfo.TagName, cardPageInfo.FieldControl, 
                cardPageInfo.HasFavoriteMenu, cardPageInfo.EditedByBarcodeScan,
                res.DeletedFiles.Where(df => df.CardPageInfo.Index == cardPageInfo.Index).Select(df => df.Field).ToList(), 
                res.UploadedFiles.Where(df => df.CardPageInfo.Index == cardPageInfo.Index).ToList(),
                ex != null, 
                res.WorkflowManipulations.Where(i => i.CardPageInfo.Index == cardPageInfo.Index).ToList());

            if (fcEditField != null)
            {
                res.Items.Add(new FCEditFieldResultItem(cardPageInfo, fcEditField));
            }
        }

        /// <summary>
        /// Builds the controller for a new list, card or sync page at the index it will take, which
        /// is the current count. List pages end by calling finished through AddListPage. Card and
        /// sync pages call finished at the end.
        /// </summary>
        private void AddProcessedPage(PageInfo currentPageInfo, IList<IList<PageInfo>> allPageInfos, Action finished)
        {
            if (currentPageInfo is ListPageInfo)
            {
                ListPageInfo listPageInfo = (ListPageInfo)currentPageInfo;

                // A list under a hierarchy item takes its parent card from the last state of the
                // page before it. Its tag is built from that card item, not from the page alone.
                Card lastCard = listPageInfo.HierarchyItem == null ? null :
                    ((CardPageInfo)allPageInfos[currentPageInfo.Index - 1].Last()).Card;

                // NoScroll adds the page without scrolling and selects the page before it, so the
                // parent stays in view.
                bool withRightScroll = listPageInfo.OpenType.HasValue && listPageInfo.OpenType.Value == FlowFieldListOpenType.NoScroll;

                var listController = new ListController(
                    MNPlatform.Inst.ViewFactory.CreateListView(currentPageInfo.Index), _View, listPageInfo.Page,
                    listPageInfo.HierarchyItem == null ? TagNameHelper.GetListTagNameByPage(listPageInfo.Page) :
                        TagNameHelper.GetListTagNameByPageAndCardItem(listPageInfo.Page, lastCard,
                        lastCard.GetCardItemByField(listPageInfo.HierarchyItem.FieldName)), _Controllers.Count(),
                        listPageInfo.ListItems, listPageInfo.Filter, listPageInfo.HierarchyItem,
                        listPageInfo.HierarchyItem, false, listPageInfo.HasFavoriteMenu, listPageInfo.FavoriteId, lastCard, this, listPageInfo.ReadOnly, this, 
                        listPageInfo.ParentFieldCaption, listPageInfo.IsDefaultDrillDown);

                _PageChangedByUser = true;
                try
                {
                    // Read-only lists skip the item-count limit check.
                    AddListPage(listController, !withRightScroll, !listPageInfo.ReadOnly, finished);

                    if (withRightScroll)
                    {
                        SelectPage(listPageInfo.Index - 1);
                    }
                    else if (BarcodeManager.IsFocusVisible)
                    {
                        TrySetUserBarcodeFocusToAPreviousPage(listPageInfo.Index);
                    }
                }
                finally
                {
                    _PageChangedByUser = false;
                }

                return;
            }
            else if (currentPageInfo is CardPageInfo)
            {
                CardPageInfo cardPageInfo = (CardPageInfo)currentPageInfo;

                ICardView cardView = MNPlatform.Inst.ViewFactory.CreateCardView(currentPageInfo.Index);
                string tagName = cardPageInfo.TagName ?? TagNameHelper.GetCardTagNameByCard(cardPageInfo.Card);

                bool withRightScroll = cardPageInfo.OpenType.HasValue && cardPageInfo.OpenType.Value == FlowFieldListOpenType.NoScroll;

                CardController cardController;

                // Failed-sync parent cards, failed-sync cards and normal cards use different
                // constructors. The failed-sync card takes the synchronization page at index 1.
                if (cardPageInfo.Type == CardControllerType.SyncFailedParent)
                {
                    cardController = new CardController(cardView, _Frame, _View, tagName, _Controllers.Count, cardPageInfo.Card, 
                        cardPageInfo.HierarchyItem, this, true);
                }
                else if (cardPageInfo.Type == CardControllerType.SyncFailed)
                {
                    cardController = new CardController(cardView, _Frame, _View, tagName, _Controllers.Count, cardPageInfo.Card,
                        cardPageInfo.FailedChangeLogItem, this, (SynchronizationController)_Controllers[1], cardPageInfo.PredefinedFilters, true);
                }
                else
                {
                    cardController = new CardController(cardView, _Frame, _View, tagName, _Controllers.Count, cardPageInfo.Card,
                        cardPageInfo.HierarchyItem, cardPageInfo.Type == CardControllerType.Report, cardPageInfo.HasFavoriteMenu, cardPageInfo.FavoriteId, this, 
                        cardPageInfo.IsNavigationPossible, false, cardPageInfo.JustCreated, cardPageInfo.SelectedCacheableImageIndex,
                        cardPageInfo.WorkFlowFieldStates, cardPageInfo.WorkFlowCurrentStage, cardPageInfo.WorkFlowPreviousClickedCount, 
                        cardPageInfo.WorkFlowStageRestarted, this, cardPageInfo.IsDefaultDrillDown);
                }

                _PageChangedByUser = true;
                try
                {
                    AddPage(cardController, !withRightScroll);

                    if (withRightScroll)
                    {
                        SelectPage(cardPageInfo.Index - 1);
                    }
                    else if (BarcodeManager.IsFocusVisible)
                    {
                        TrySetUserBarcodeFocusToAPreviousPage(cardPageInfo.Index);
                    }
                }
                finally
                {
                    _PageChangedByUser = false;
                }
            }
            else  if (currentPageInfo is SyncPageInfo)
            {
                SyncPageInfo syncPageInfo = (SyncPageInfo)currentPageInfo;

                ISynchronizationView synchView = MNPlatform.Inst.ViewFactory.CreateSynchronizationView();
                SynchronizationController synchController = new SynchronizationController(synchView, 
                    _View, syncPageInfo.ChangeLogItems, syncPageInfo.IsPendingOnlySet, this, syncPageInfo.IsPendingOnlySet);

                AddPage(synchController);
            }

            finished();
        }

        /// <summary>
        /// True when the shown card was still in delayed creation and the incoming card no longer
        /// is. For example, old in delayed creation and new not gives true. Callers then move page
        /// and barcode focus to that card.
        /// </summary>
        private static bool IsDelayedCardCreationFinished(CardController cardController, CardPageInfo cardPageInfo)
        {
            return (cardController.GetCard().IsInDelayedCreationPhase() && !cardPageInfo.Card.IsInDelayedCreationPhase());
        }

        void IBarcodeListener.OnBarcodeScannedByCamera(string barcode)
        {
            if (_CurrentBarcodeFocusPageIndex > 0)
            {
                _Controllers[_CurrentBarcodeFocusPageIndex].OnBarcodeScannedByCamera(barcode);
            }
        }

        void IBarcodeListener.OnBarcodeScannedByDevice(string barcode, string originalCharacters)
        {
            if (_CurrentBarcodeFocusPageIndex > 0)
            {
                _Controllers[_CurrentBarcodeFocusPageIndex].OnBarcodeScannedByDevice(barcode, originalCharacters);
            }
        }

        /// <summary>
        /// With one page visible, both ends are the selected index. If the window would start past
        /// 0, it ends at the selection. Otherwise it starts at 0. Example: PagesCount 3 and
        /// selected 1 give 1 - 3 + 1 = -1, so the window is 0..2 with 5 pages, or 0..1 with 2.
        /// </summary>
        private void GetVisiblePageIndices(out int first, out int last)
        {
            if (PagesCount == 1)
            {
                first = _SelectedIndex;
                last = _SelectedIndex;

                return;
            }

            if (_SelectedIndex - PagesCount + 1 > 0)
            {
                first = _SelectedIndex - PagesCount + 1;
                last = _SelectedIndex;
            }
            else
            {
                first = 0;
                last = Math.Min(_Controllers.Count, PagesCount) - 1;
            }
        }

        private bool TrySetBarcodeFocus(int index)
        {
            return TrySetBarcodeFocus(index, false);
        }

        /// <summary>
        /// Returns false and leaves barcode focus unchanged when the page cannot hold it. The
        /// user-chosen barcode index is not changed here.
        /// </summary>
        private bool TrySetBarcodeFocus(int index, bool justOpened)
        {
            if (_Controllers[index].CanBarcodeFocus)
            {
                if (_CurrentBarcodeFocusPageIndex >= 0 && _CurrentBarcodeFocusPageIndex < _Controllers.Count)
                {
                    _Controllers[_CurrentBarcodeFocusPageIndex].RemoveBarcodeFocus();
                }

                _CurrentBarcodeFocusPageIndex = index;
                _Controllers[index].SetBarcodeFocus(justOpened);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Works like MovePageFocusIfNeeded, but the user's page counts only if it can take barcode
        /// focus, and pages that cannot are skipped. When the window has no page that can take it,
        /// current barcode focus is cleared.
        /// </summary>
        private void MoveBarcodeFocusIfNeeded()
        {
            if (!BarcodeManager.IsFocusVisible)
            {
                return;
            }

            int first;
            int last;
            GetVisiblePageIndices(out first, out last);
            Trace.LogInfo("PagesController::MoveBarcodeFocusIfNeeded:  first index = " + first + ", last index = " + last);

            if (_LastUserSetBarcodeFocusPageIndex >= 0)
            {
                if (first <= _LastUserSetBarcodeFocusPageIndex && _LastUserSetBarcodeFocusPageIndex <= last && 
                    _Controllers[_LastUserSetBarcodeFocusPageIndex].CanBarcodeFocus)
                {
                    if (_CurrentBarcodeFocusPageIndex != _LastUserSetBarcodeFocusPageIndex)
                    {
                        if (_CurrentBarcodeFocusPageIndex >= 0)
                        {
                            _Controllers[_CurrentBarcodeFocusPageIndex].RemoveBarcodeFocus();
                        }

                        _CurrentBarcodeFocusPageIndex = _LastUserSetBarcodeFocusPageIndex;
                        _Controllers[_CurrentBarcodeFocusPageIndex].SetBarcodeFocus();
                    }

                    return;
                }
                else
                {
                    if (first > _LastUserSetBarcodeFocusPageIndex)
                    {
                        for (int i = first; i <= last; i++)
                        {
                            if (TrySetBarcodeFocus(i))
                            {
                                return;
                            }
                        }
                    }
                    else
                    {
                        for (int i = last; i >= first; i--)
                        {
                            if (TrySetBarcodeFocus(i))
                            {
                                return;
                            }
                        }
                    }
                }

                _CurrentBarcodeFocusPageIndex = -1;

                if (_LastUserSetBarcodeFocusPageIndex > _Controllers.Count - 1)
                {
                    _LastUserSetBarcodeFocusPageIndex = -1;
                }
            }
        }

        void ICardActionListener.OnPageFocusSelected(int index)
        {
            MovePageFocus(index);
        }

        void IListActionListener.OnPageFocusSelected(int index)
        {
            MovePageFocus(index);
        }

        void IHomeActionListener.OnPageFocusSelected(int index)
        {
            MovePageFocus(index);
        }

        private void MovePageFocus(int index)
        {
            MovePageFocus(index, false);
        }

        /// <summary>
        /// Does nothing with no pages or when the page already has focus. An index past the end is
        /// clamped, so 5 with three pages becomes 2. The page becomes the user's focus target, is
        /// scrolled into view and also tries to take barcode focus.
        /// </summary>
        private void MovePageFocus(int index, bool justOpened)
        {
            if (_Controllers.Count == 0 || index == _CurrentFocusedPageIndex)
            {
                return;
            }

            if (_Controllers.Count - 1 < index)
            {
                index = _Controllers.Count - 1;
            }

            _LastUserSetFocusedPageIndex = index;

            if (_Controllers.Count > _CurrentFocusedPageIndex)
            {
                _Controllers[_CurrentFocusedPageIndex].RemovePageFocus();
            }

            _Controllers[index].SetPageFocus();

            SelectPage(_Controllers[index]);
            TrySetBarcodeFocus(index, justOpened);

            _CurrentFocusedPageIndex = index;
        }

        /// <summary>
        /// An empty tag only clears the current barcode index. RemoveAndMoveFocus from a page that
        /// is not the current holder is ignored. SetWithFocus takes focus from the holder, and both
        /// set types record the page as current and user choice. Remaining requests recompute
        /// focus.
        /// </summary>
        void IBarcodeFocusSetter.SetBarcodeFocus(string tagName, BarcodeFocusSetType type)
        {
            if (string.IsNullOrEmpty(tagName))
            {
                _CurrentBarcodeFocusPageIndex = -1;
                return;
            }

            int index = GetPageIndex(tagName);
            if (type == BarcodeFocusSetType.RemoveAndMoveFocus && index > 0 && _CurrentBarcodeFocusPageIndex != index)
            {
                return;
            }

            if (type == BarcodeFocusSetType.SetWithFocus && _CurrentBarcodeFocusPageIndex != -1)
            {
                _Controllers[_CurrentBarcodeFocusPageIndex].RemoveBarcodeFocus();
            }

            if (type == BarcodeFocusSetType.SetWithoutFocus || type == BarcodeFocusSetType.SetWithFocus)
            {
                _CurrentBarcodeFocusPageIndex = index;
                _LastUserSetBarcodeFocusPageIndex = index;

                if (type == BarcodeFocusSetType.SetWithFocus)
                {
                    _Controllers[index].SetBarcodeFocus();
                }
                return;
            }

            MoveBarcodeFocusIfNeeded();
        }

        /// <summary>
        /// Searches from index leftwards down to page 1. The first page that can take barcode focus
        /// becomes both current and user target. If no page qualifies, both indices become -1.
        /// </summary>
        private void TrySetUserBarcodeFocusToAPreviousPage(int index)
        {
            if (!BarcodeManager.IsFocusVisible)
            {
                return;
            }

            bool set = false;

            for (int i = index; i > 0; i--)
            {
                if (_Controllers[i].CanBarcodeFocus)
                {
                    // That page already holds barcode focus as the user's choice, so nothing is
                    // changed.
                    if (_CurrentBarcodeFocusPageIndex == i && _LastUserSetBarcodeFocusPageIndex == i)
                    {
                        return;
                    }

                    if (_CurrentBarcodeFocusPageIndex >= 0 && _CurrentBarcodeFocusPageIndex < _Controllers.Count)
                    {
                        _Controllers[_CurrentBarcodeFocusPageIndex].RemoveBarcodeFocus();
                    }

                    _CurrentBarcodeFocusPageIndex = i;
                    _LastUserSetBarcodeFocusPageIndex = i;
                    _Controllers[i].SetBarcodeFocus();
                    set = true;

                    break;
                }
            }

            if (!set)
            {
                _CurrentBarcodeFocusPageIndex = -1;
                _LastUserSetBarcodeFocusPageIndex = -1;
            }
        }

        /// <summary>
        /// Nothing is handled during an online/offline switch or with shortcuts off. An open menu
        /// gets the key first. The left and right page shortcuts are swallowed on key down and
        /// acted on at key up. Every other key goes to the focused page.
        /// </summary>
        public override bool OnKeyDown(int key)
        {
            if (IsSwitchOnlineOfflineInProgress || !SessionManager.Instance.ShortcutSettingsManager.ShortcutEnabled)
            {
                return false;
            }

            if (MNPlatform.Inst.ModalMenuHandler.OnKeyDown(key))
            {
                return true;
            }

            var global = SessionManager.Instance.ShortcutSettingsManager.GetGlobal(key);
            if (global != null)
            {
                if (global == GlobalShortcut.Right)
                {
                    return true;
                }

                if (global == GlobalShortcut.Left)
                {
                    return true;
                }
            }

            return _Controllers[_CurrentFocusedPageIndex].OnKeyDown(key);
        }

        public override bool OnKeyUp(int key)
        {
            // Keys are handled when shortcuts are on or Enter/Esc closing is enabled. While a
            // picture import or file dialog is open, the key is swallowed.
            if (IsSwitchOnlineOfflineInProgress || (!SessionManager.Instance.ShortcutSettingsManager.ShortcutEnabled && !SessionManager.Instance.ShortcutSettingsManager.CloseWindowOnEnterEscEnabled))
            {
                return false;
            }

            if (MNPlatform.Inst.PictureImportHandler.IsDialogVisible || MNPlatform.Inst.FileOpenSaveHandler.IsDialogVisible)
            {
                return true;
            }

            if (MNPlatform.Inst.PlatformType == MNPlatformType.WPF)
            {
                return base.OnKeyUp(key);
            }

            if (MNPlatform.Inst.ModalMenuHandler.OnKeyUp(key))
            {
                return true;
            }

            // With only Enter/Esc closing enabled, the key goes straight to the focused page,
            // skipping global shortcuts.
            if (!SessionManager.Instance.ShortcutSettingsManager.ShortcutEnabled && SessionManager.Instance.ShortcutSettingsManager.CloseWindowOnEnterEscEnabled)
            {
                return _Controllers[_CurrentFocusedPageIndex].OnKeyUp(key);
            }

            var global = SessionManager.Instance.ShortcutSettingsManager.GetGlobal(key);
            if (global != null)
            {
                // Right moves page focus one page right and stops at the last page. Left moves one
                // page left and stops at home. Both keys are always consumed.
                if (global == GlobalShortcut.Right)
                {
                    if (_CurrentFocusedPageIndex >= _Controllers.Count - 1)
                    {
                        return true;
                    }

                    MovePageFocus(_CurrentFocusedPageIndex + 1);
                    return true;
                }

                if (global == GlobalShortcut.Left)
                {
                    if (_CurrentFocusedPageIndex == 0)
                    {
                        return true;
                    }

                    MovePageFocus(_CurrentFocusedPageIndex - 1);
                    return true;
                }
            }

            return _Controllers[_CurrentFocusedPageIndex].OnKeyUp(key);
        }

        /// <summary>
        /// Acts only when the page at index is now the last one and is a list. The list scrolls to
        /// its item and clears the selection, since the card opened from it is gone.
        /// </summary>
        private void RemoveSelectionIfNeeded(int index)
        {
            if (_Controllers.Last() == _Controllers[index] && _Controllers[index] is ListController)
            {
                ((ListController)_Controllers[index]).ScrollToListItem();
                ((ListController)_Controllers[index]).RemoveSelection();
            }
        }

        /// <summary>
        /// Closing page 0 destroys every page, home included. The modal and barcode links are
        /// cleared and the view is destroyed. Handlers are unregistered before the connection state
        /// manager instance is destroyed. The session and the shared starter are released after
        /// that.
        /// </summary>
        public override void Destroy()
        {
            Trace.LogInfo("PagesController::Destroy: called");

            base.Destroy();

            ClosePage(0);

            MNPlatform.Inst.ModalDialogHandler.PagesController = null;

            BarcodeManager.SetBarcodeListener(null);

            _View.Destroy();
            _View = null;

            if (MNPlatform.Inst.PlatformBehavior.IsGPSSupported)
            {
                SessionManager.Instance.GPSTrackingManager.Stop();
            }

            BackgroundSynchronizer.Destroy();

            ConnectionStateManager.Inst.UnregisterConnStateChangeEventHandler(OnConnectionStateChanged);
            ConnectionStateManager.Inst.UnregisterConnDisplayedStateChangeEventHandler(OnConnectionDisplayedStateChanged);

            ConnectionStateManager.DestroyInstance();

            SessionManager.Destroy();

            _PageActionStarter.Destroy();

            GC.Collect();
        }
    }
}
