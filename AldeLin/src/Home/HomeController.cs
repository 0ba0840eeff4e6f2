/*
 * Builds the home screen's grouped list of pages and favorites and turns clicks, key presses and
 * favorite changes into view updates or page navigation. RefreshGroups reads the configured main
 * pages and the stored favorites into HomeGroupItem lists and pushes them to the IHomeView, which
 * calls back through the delegates registered in Init. The controller remembers the focused
 * position as a group index and a row index; clicks and Win8 arrow keys update that position, and
 * the view draws it. On first load the controller starts the barcode scanner and may offer
 * synchronization when offline changes are pending. Destroy detaches the favorites listeners and
 * releases the scanner.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using AldeLin.Model.Configuration;
using AldeLin.Pages;
using AldeLin.Resources.Strings;
using AldeLin.Utils;
using AldeLin.ViewModelController;
using AldeLin.Barcode;
using AldeLin.Favorite;
using AldeLin.Shortcut;

namespace AldeLin.Home
{
    /// <summary>
    /// Page controller for the home list; it owns the group data and navigation decisions, while
    /// the view only displays groups and reports user actions back.
    /// </summary>
    public class HomeController : PageControllerBase
    {
        private IHomeView _View;
        private IHomeActionListener _ActionListener;
        private IPagesView _ParentView;
        /// <summary>
        /// True when the page was restored; while set, CheckSynchronizationNeeded returns early and
        /// OnLoaded skips its first-load work. OnGoOfflineOrOnline clears it.
        /// </summary>
        private bool _IsRestored;
        /// <summary>
        /// Set once the first OnLoaded pass has finished, so later OnLoaded calls return at once.
        /// </summary>
        private bool _Loaded;
        /// <summary>
        /// The groups last sent to the view, in display order; SetIndexOnClickedItem and
        /// MoveRowFocus index into this list.
        /// </summary>
        private List<HomeGroupItem> _Groups;
        /// <summary>
        /// Group half of the focused position; the row half, _FocusedRowIndex, is used alongside it
        /// throughout.
        /// </summary>
        private int _FocusedGroupIndex;

        public HomeController(IHomeView view, IHomeActionListener actionListener, IPagesView parentView, bool isRestored)
            : base(view)
        {
            this.Init(view, actionListener, parentView, isRestored);
        }

        private void Init(IHomeView view, IHomeActionListener actionListener, IPagesView parentView, bool isRestored)
        {
            this._View = view;
            this._ActionListener = actionListener;
            this._ParentView = parentView;
            this._IsRestored = isRestored;

            // The view reports clicks, group open/close and load through these delegates, so they
            // must be set before the view can raise any of them.
            this._View.SetItemClicked(this.OnItemClicked);
            this._View.SetGroupViewOpenedClosed(this.OnGroupViewOpenedClosed);
            this._View.SetOnLoadedDelegate(this.OnLoaded);

            this.RefreshGroups(false);
        }

        /// <summary>
        /// Passing true only rebuilds the view's items, as the favorite callbacks need; passing
        /// false also restores or clears row focus and re-registers the favorites listeners.
        /// </summary>
        private void RefreshGroups(bool isForShortcuts)
        {
            var groups = new List<HomeGroupItem>();
            var categories = new Dictionary<string, HomeGroupItem>();

            // The All group receives a copy of every main page whether or not the page has a
            // category.
            var allGroup = new HomeGroupItem { Title = Strings.MAIN_CATEGORY_ALL };
            foreach (var page in SessionManager.Instance.Configuration.GetMainPages(ConnectionStateManager.Inst.CurrentConnectionMode))
            {
                // Card and offline-card pages get the new-item prefix before their localized name
                // unless the page sets HideMainTitleNewPrefix.
                var item = new HomeItem(
                    page.Name,
                    (!page.HideMainTitleNewPrefix && (page.Type == PageType.Card || page.Type == PageType.OfflineCard)) ? string.Format("{0} {1}", Strings.HOME_MENU_ITEM_PREFIX_FOR_CARD, page.LocalizedName) : page.LocalizedName,
                    MNPlatform.Inst.FileHelper.GetPageImagePath(page));

                if (!string.IsNullOrEmpty(page.CategoryLocalizedName))
                {
                    HomeGroupItem group;
                    // Category groups are created on first sight and appended to groups in that
                    // order. For example, pages A (Sales), B (no category) and C (Sales) give
                    // [Sales{A, C}], and the All group is appended after it.
                    if (categories.ContainsKey(page.CategoryLocalizedName))
                    {
                        group = categories[page.CategoryLocalizedName];
                    }
                    else
                    {
                        group = new HomeGroupItem();
                        group.Title = page.CategoryLocalizedName;
                        categories[page.CategoryLocalizedName] = group;
                        groups.Add(group);
                    }

                    // A page name appears at most once per category group, even if the
                    // configuration lists it twice.
                    if (group.FirstOrDefault(x => x.PageName == item.PageName) == null)
                    {
                        group.Add(item);
                    }
                }

                if (allGroup.FirstOrDefault(x => x.PageName == item.PageName) == null)
                {
                    // The All group gets a clone, so the same page is a different object in its
                    // category group and in All. Identity comparisons such as
                    // SetIndexOnClickedItem and IsFocused then resolve to one position.
                    allGroup.Add(item.Clone());
                }
            }

            groups.Add(allGroup);

            var favGroup = this.CreateFavoriteGroup();
            foreach (var favorite in SessionManager.Instance.FavoritesManager.GetAll(ConnectionStateManager.Inst.PageOfflineType))
            {
                var page = SessionManager.Instance.Configuration.GetPageByName(favorite.PageName);

                var item = new HomeItem(
                    favorite.PageName,
                    favorite.Name,
                    MNPlatform.Inst.FileHelper.GetPageImagePath(page),
                    favorite.Id);

                favGroup.Add(item);
            }

            // The favorites group goes first, and only when it has items. The example above
            // becomes [Favorites, Sales, All]. HomeViewModel.RemoveItem depends on favorites being
            // at index 0.
            if (favGroup.Count > 0)
            {
                groups.Insert(0, favGroup);
            }

            this._Groups = groups;
            // The view must know the shortcut mode before it receives the items.
            this._View.IsShortcutEnabled = this.IsShortcutEnabled;
            this._View.SetItems(groups);

            if (isForShortcuts)
            {
                return;
            }

            // After a rebuild, the stored position is focused again when shortcuts are on.
            // HomeViewModel.SetRowFocus falls back to the first row if the old position no longer
            // exists.
            if (this.IsShortcutEnabled)
            {
                this._View.SetRowFocus(this._FocusedGroupIndex, this._FocusedRowIndex);
            }
            else
            {
                this.RemovePageFocus();
            }

            this.InitFavoritesManagerEvents();
        }

        public void InitFavoritesManagerEvents()
        {
            // Every RefreshGroups(false) reaches here, so the handlers are detached before being
            // attached again instead of only being added.
            SessionManager.Instance.FavoritesManager.RemoveFavoriteAddedListener(this.OnFavoriteAdded);
            SessionManager.Instance.FavoritesManager.RemoveFavoriteRemovedListener(this.OnFavoriteRemoved);
            SessionManager.Instance.FavoritesManager.AddFavoriteAddedListener(this.OnFavoriteAdded);
            SessionManager.Instance.FavoritesManager.AddFavoriteRemovedListener(this.OnFavoriteRemoved);
        }

        public override string GetTitle()
        {
            return Strings.HOME_TITLE;
        }

        private void OnItemClicked(HomeItem item)
        {
            this.OnItemClicked(item, true);
        }

        /// <summary>
        /// Clicks from the view and the Ok key pass true for isListRefreshNeeded; it only affects
        /// the plain list case. Each branch first lets the action listener claim the selection. A
        /// true result from an On...Selecting call means the listener handled it, and no page is
        /// opened.
        /// </summary>
        private void OnItemClicked(HomeItem item, bool isListRefreshNeeded)
        {
            // Records the clicked position so that row focus and arrow navigation continue from
            // this item.
            this.SetIndexOnClickedItem(item);
            this._View.SelectedItem = item;
            if (this.IsShortcutEnabled)
            {
                this._ActionListener.OnPageFocusSelected(0);
            }

            // A non-null FavoriteId marks an item from the favorites group; such items open the
            // saved favorite, not the page itself.
            if (item.FavoriteId != null)
            {
                if (this._ActionListener.OnFavoriteSelecting(item.FavoriteId))
                {
                    return;
                }

                this._ActionListener.CreatePageActionStarter().OpenFavorite(item.FavoriteId);
            }
            else
            {
                var page = SessionManager.Instance.Configuration.GetPageByName(item.PageName);
                // Card pages either open an existing card or start a new one, depending on the
                // page's MainMenuAction.
                if (page.Type == PageType.Card || page.Type == PageType.OfflineCard)
                {
                    if (page.MainMenuAction == MainMenuAction.Open)
                    {
                        this._ActionListener.CreatePageActionStarter().OpenCard(page);
                    }
                    else
                    {
                        this._ActionListener.CreatePageActionStarter().Create(null, page);
                    }
                }
                else if (page.IsReportPage)
                {
                    // IsReportPage is checked before the Report type, so a page that is both opens
                    // the report list, not a report card.
                    if (this._ActionListener.OnReportsSelecting(page))
                    {
                        return;
                    }

                    this._ActionListener.CreatePageActionStarter().OpenReportList(page);
                }
                else if (page.Type == PageType.Report)
                {
                    if (this._ActionListener.OnReportSelecting(page))
                    {
                        return;
                    }

                    this._ActionListener.CreatePageActionStarter().OpenReportCard(page);
                }
                else
                {
                    if (this._ActionListener.OnMainPageSelecting(page))
                    {
                        return;
                    }

                    this._ActionListener.CreatePageActionStarter().OpenList(page, isListRefreshNeeded);
                }
            }
        }

        /// <summary>
        /// Inserts the new favorite into the view at its position in the favorites manager's list,
        /// then rebuilds all groups without touching focus. For example, with favorites [F1, F2,
        /// F3] and F2 new, the view gets AddItem(group, 0, 1).
        /// </summary>
        private void OnFavoriteAdded(FavoriteItem favorite)
        {
            var favGroup = this.CreateFavoriteGroup();

            var page = SessionManager.Instance.Configuration.GetPageByName(favorite.PageName);
            var item = new HomeItem(favorite.PageName, favorite.Name, MNPlatform.Inst.FileHelper.GetPageImagePath(page), favorite.Id);

            favGroup.Add(item);

            // The index counts every favorite of the current offline type, so it equals the item's
            // row inside the favorites group.
            var index = 0;
            foreach (var fav in SessionManager.Instance.FavoritesManager.GetAll(ConnectionStateManager.Inst.PageOfflineType))
            {
                if (fav == favorite)
                {
                    this._View.AddItem(favGroup, 0, index);
                }

                index++;
            }

            // The rebuild replaces the patched view items, so _Groups and the view match what
            // RefreshGroups would produce.
            this.RefreshGroups(true);
        }

        private void OnFavoriteRemoved(FavoriteItem favorite)
        {
            this.RemoveFavorite(favorite);
        }

        private void RemoveFavorite(FavoriteItem favorite)
        {
            // The view looks items up by group title and item title, so a one-item favorites group
            // holding only the favorite's name is enough for RemoveItem to find it.
            var favGroup = this.CreateFavoriteGroup();

            HomeItem item = new HomeItem(favorite.Name);

            favGroup.Add(item);

            this._View.RemoveItem(favGroup);

            this.RefreshGroups(true);
        }

        private HomeGroupItem CreateFavoriteGroup()
        {
            return new HomeGroupItem { Title = Strings.MAIN_CATEGORY_FAVORITES };
        }

        /// <summary>
        /// Clearing _IsRestored lets CheckSynchronizationNeeded run after a connection change.
        /// goOnline is passed as true so the check is not skipped just because the page already
        /// loaded.
        /// </summary>
        public void OnGoOfflineOrOnline(bool checkForSyncNeeded)
        {
            this._IsRestored = false;
            this.RefreshGroups(false);

            if (checkForSyncNeeded)
            {
                this.CheckSynchronizationNeeded(this._Loaded, true);
            }
        }

        private void OnLoaded()
        {
            // Only the first OnLoaded pass does any work.
            if (this._Loaded)
            {
                return;
            }

            BarcodeHelper.InitializeScanner();

            // Skip OnLoad code after Resume/Restored
            if (this._IsRestored)
            {
                this._Loaded = true;
                return;
            }

            var isDemoAttentionAccepted = SessionManager.Instance.SettingsByLogin.LoadSettingBool("DemoAttentionAccepted");
            // Always false here because of the guard above, so the deferred check runs as a
            // first-load check.
            var isLoaded = this._Loaded;
            Action showSynchronization = () =>
                {
                    // BeginInvoke defers the synchronization check until the current dispatch has
                    // finished, instead of running it inside the load handler.
                    MNPlatform.Inst.BeginInvoke(() => this.CheckSynchronizationNeeded(isLoaded, false));
                };

            // On a demo server, the information screen is shown first until its notice has been
            // accepted, and the synchronization check runs as its continuation. Otherwise the
            // check runs straight away.
            if (this.IsConnectedToDemoServer()
                && !isDemoAttentionAccepted
                && !this._IsRestored
                && MNPlatform.Inst.PlatformBehavior.ShowInformationAutomatically)
            {
                this.ShowInformation(showSynchronization);
            }
            else
            {
                showSynchronization.Invoke();
            }

            this._Loaded = true;
        }

        /// <summary>
        /// Offers synchronization only when online, not restored, and offline changes are pending.
        /// A repeated non-connection call (loaded true, goOnline false) does nothing.
        /// </summary>
        private void CheckSynchronizationNeeded(bool loaded, bool goOnline)
        {
            if (ConnectionStateManager.Inst.IsOffline || this._IsRestored || (!goOnline && loaded))
            {
                return;
            }

            if (!SessionManager.Instance.DatabaseManager.ArePendingOfflineChanges())
            {
                return;
            }

            // A stored NO suppresses the offer. NOT_SET asks the user. Any other stored answer
            // opens synchronization without asking.
            var setting = DontAskOrRememberHelper.LoadSetting(DontAskOrRememberHelper.Id.ShowSyncIfThereAreOfflineChanges);
            if (setting == AnswerStored.NO)
            {
                return;
            }

            if (setting == AnswerStored.NOT_SET)
            {
                MNPlatform.Inst.MessageBoxHelper.ShowQuestionWithCheckbox(
                    Strings.WARNING_TITLE,
                    Strings.SHOW_SYNC_FORM_IF_THERE_IS_OFFLINE_CHANGES,
                    Strings.QUESTION_DIALOG_REMEMBER,
                    false,
                    (ok, isChecked) =>
                    {
                        // The answer is saved only when the remember checkbox was ticked, so later
                        // checks follow it without asking.
                        if (isChecked)
                        {
                            DontAskOrRememberHelper.SaveSetting(DontAskOrRememberHelper.Id.ShowSyncIfThereAreOfflineChanges, ok);
                        }

                        if (ok)
                        {
                            this._ActionListener.OnShowSynchronization();
                        }
                    });
            }
            else
            {
                this._ActionListener.OnShowSynchronization();
            }
        }

        public override List<MNMenuItem> GetMainMenuItems()
        {
            return this.GetCommonMenuItems();
        }

        public override void OnMainMenuItemClicked(string id)
        {
            // The shortcut menu entry is handled here; every other main menu id goes to the action
            // listener.
            if (id == "MENU_SHORTCUT")
            {
                this.ShowShortcut(ShortcutPageType.Global, null);
            }
            else
            {
                this._ActionListener.OnMainMenuItemClicked(id);
            }
        }

        private void OnGroupViewOpenedClosed(bool opened, HomeGroupItem groupItem)
        {
            this._View.SelectGroupHeader(groupItem);
            MNPlatform.Inst.ModalDialogHandler.ShowHideGroupView(opened);
        }

        public override string GetPageImagePath()
        {
            return null;
        }

        /// <summary>
        /// Only Up and Down are handled, and only when shortcuts are enabled. Returning true marks
        /// the key as consumed.
        /// </summary>
        public override bool OnKeyDown(int key)
        {
            if (!this.IsShortcutEnabled)
            {
                return false;
            }

            var globalShortcut = SessionManager.Instance.ShortcutSettingsManager.GetGlobal(key);

            if (globalShortcut != null)
            {
                if (globalShortcut == GlobalShortcut.Up || globalShortcut == GlobalShortcut.Down)
                {
                    // On Win8 the controller moves its own row index; on other platforms the view
                    // moves focus itself.
                    if (MNPlatform.Inst.PlatformType == MNPlatformType.Win8)
                    {
                        this.MoveRowFocus(globalShortcut == GlobalShortcut.Up);
                    }
                    else
                    {
                        this._View.MoveFocus(globalShortcut == GlobalShortcut.Up);
                    }

                    return true;
                }
            }

            return false;
        }

        public override bool OnKeyUp(int key)
        {
            // Cancel works when either shortcuts or close-on-Enter/Esc is enabled. Ok works only
            // when shortcuts are enabled.
            if (!this.IsShortcutEnabled && !this.IsCloseWindowOnEnterEscEnabled)
            {
                return false;
            }

            var globalShortcut = SessionManager.Instance.ShortcutSettingsManager.GetGlobal(key);

            if (globalShortcut != null)
            {
                if (globalShortcut == GlobalShortcut.Cancel)
                {
                    this._ActionListener.OnCloseClicked();
                    return true;
                }

                if (!this.IsShortcutEnabled)
                {
                    return false;
                }

                switch (globalShortcut)
                {
                    case GlobalShortcut.Ok:
                        var item = this._View.SelectedItem;
                        // On Win8 the item to open is read through SelectItem, not from
                        // SelectedItem.
                        if (MNPlatform.Inst.PlatformType == MNPlatformType.Win8)
                        {
                            item = this._View.SelectItem();
                        }

                        if (item != null)
                        {
                            this.OnItemClicked(item);
                        }

                        return true;
                }
            }

            return false;
        }

        protected override void OnCloseClicked()
        {
            this._ActionListener.OnCloseClicked();
        }

        /// <summary>
        /// Matches by reference, so only the exact object shown in a group counts. If nothing
        /// matches, the stored position is left unchanged.
        /// </summary>
        private void SetIndexOnClickedItem(HomeItem homeItemClicked)
        {
            for (int groupIndex = 0; groupIndex < this._Groups.Count; groupIndex++)
            {
                HomeGroupItem group = this._Groups[groupIndex];
                for (int index = 0; index < group.Count; index++)
                {
                    HomeItem item = group[index];
                    if (item == homeItemClicked)
                    {
                        this._FocusedGroupIndex = groupIndex;
                        this._FocusedRowIndex = index;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Moves the focused position one row and crosses group boundaries. With group sizes [3,
        /// 5], Down from (0, 2) goes to (1, 0), and Up from (1, 0) goes back to (0, 2). Up at (0,
        /// 0) stays there, and Down on the last row of the last group stays there.
        /// </summary>
        public void MoveRowFocus(bool up)
        {
            if (this._Groups.Count == 0)
            {
                return;
            }

            // A group with a single row counts as being on its last row, and a single group counts
            // as the last group.
            bool lastRow = this._FocusedRowIndex == this._Groups[this._FocusedGroupIndex].Count - 1 ||
                this._Groups[this._FocusedGroupIndex].Count - 1 == 0;
            bool lastGroup = this._FocusedGroupIndex == this._Groups.Count - 1 || this._Groups.Count - 1 == 0;
            bool firstRow = this._FocusedRowIndex == 0;
            bool firstGroup = this._FocusedGroupIndex == 0;

            if (up)
            {
                if (firstRow)
                {
                    if (firstGroup)
                    {
                        this._FocusedGroupIndex = 0;
                        this._FocusedRowIndex = 0;
                    }
                    else
                    {
                        this._FocusedGroupIndex--;
                        this._FocusedRowIndex = this._Groups[this._FocusedGroupIndex].Count - 1;
                    }
                }
                else
                {
                    this._FocusedRowIndex--;
                }
            }
            else
            {
                if (lastRow)
                {
                    if (!lastGroup)
                    {
                        this._FocusedRowIndex = 0;
                        this._FocusedGroupIndex++;
                    }
                }
                else
                {
                    this._FocusedRowIndex++;
                }
            }

            // The view is updated even when the position did not change.
            this._View.SetRowFocus(this._FocusedGroupIndex, this._FocusedRowIndex);
        }

        public override void SetPageFocus()
        {
            base.SetPageFocus();
            if (this.IsShortcutEnabled)
            {
                this._View.SetRowFocus(this._FocusedGroupIndex, this._FocusedRowIndex);
            }
        }

        public override void RemovePageFocus()
        {
            base.RemovePageFocus();
            this._View.RemoveRowFocus();
        }

        public override void Destroy()
        {
            base.Destroy();

            this._View = null;
            this._ActionListener = null;
            this._ParentView = null;

            SessionManager.Instance.FavoritesManager.RemoveFavoriteAddedListener(this.OnFavoriteAdded);
            SessionManager.Instance.FavoritesManager.RemoveFavoriteRemovedListener(this.OnFavoriteRemoved);

            // Releases the scanner that OnLoaded initialized.
            if (BarcodeManager.IsInitialized)
            {
                BarcodeManager.Deinitialize();
            }
        }
    }

    /// <summary>
    /// A display group: its Title plus its items in order. Equality and hashing use only Title, so
    /// two groups with the same title are equal whatever items they hold.
    /// </summary>
    public class HomeGroupItem : List<HomeItem>
    {
        public string Title { get; set; }

        public override bool Equals(object obj)
        {
            HomeGroupItem groupItem = obj as HomeGroupItem;
            return groupItem != null && Title.Equals(groupItem.Title);
        }

        public override int GetHashCode()
        {
            return Title.GetHashCode();
        }
    }
}
