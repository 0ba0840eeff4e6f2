/*
 * Controls a page that shows lists and cards as tabs: it holds the page, its view and its favorite
 * state, and routes main-menu clicks. Favorite, help, shortcut and about-page ids are handled here
 * and any other id goes to the action listener. The favorite state moves between No, Add and
 * Remove: adding asks for a name in a modal dialog and switches to Remove, while removing deletes
 * the stored favorite, switches back to Add and closes the page through the subclass's Close. The
 * class also opens the flow filter dialog, hands its result to the abstract OnFlowFiltersApplied,
 * and uploads flow filter items. After Destroy the view reference is gone and the methods that
 * forward to it return at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight.Messaging;
using AldeLin.Barcode;
using AldeLin.Card;
using AldeLin.Favorite;
using AldeLin.List.Filter;
using AldeLin.ListAndCard.ActionProcessing;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Resources.Strings;
using AldeLin.Shortcut;
using AldeLin.Utils;
using AldeLin.Utils.Modal;
using AldeLin.ViewModelController;
using AldeLin.Controls;

namespace AldeLin.ListAndCard
{
	/*
     * Controller of the view that has lists and cards as tabs.
     */
    public abstract class ListAndCardControllerBase : PageControllerBase
    {
		/// <summary>
		/// Which favorite entry the main menu offers: No shows none, Add offers saving the page,
		/// Remove offers deleting the favorite the page matches.
		/// </summary>
		public enum FavoriteMenu { No, Add, Remove };

        // The interface to this class's view
		private IListAndCardViewBase _View;

		// The action listener of this class
		private IListAndCardActionListener _ActionListener;

		public Page Page { get; protected set; }

		/// <summary>
		/// Current favorite menu state, changed by the add and remove handlers, SignAsNoFavorite
		/// and SetHasFavoriteMenuIfNeeded.
		/// </summary>
		protected FavoriteMenu _HasFavoriteMenu;
		virtual public String TagName { get { return _TagName; } }
		public FavoriteId FavoriteId { get { return _FavoriteId; } }
		/// <summary>
		/// Id of the stored favorite this page matches; replaced after a successful add and set to
		/// null by remove, SignAsNoFavorite and Destroy.
		/// </summary>
		private FavoriteId _FavoriteId;

		protected IProgressView _ProgressView;
		// If it is a hierarchy item then this is the parent otherwise null.
		public ChangeLogHierarchyItem ParentHierarchyItem { get { return _ParentHierarchyItem; } }
		protected ChangeLogHierarchyItem _ParentHierarchyItem;

		protected IBarcodeFocusSetter _BarcodeFocusSetter;

		public bool OpenedByDefaultDrillDown { get; protected set; }

		/// <summary>
		/// Set only by Destroy; checked by the methods that call _View, which Destroy sets to null.
		/// </summary>
		private bool _Destroyed = false;
		protected string _TagName;
		protected int _PageIndex;
		protected bool _HasBarcodeFocus;

		/// <summary>
		/// Stores every argument as given; the optional ones default to no parent hierarchy item,
		/// no barcode focus setter and not opened by default drill-down.
		/// </summary>
		public	ListAndCardControllerBase(IListAndCardViewBase view, FavoriteMenu hasFavoriteMenu, FavoriteId favoriteId, Page page, String tagName, int pageIndex, IListAndCardActionListener actionListener, ChangeLogHierarchyItem parentHierarchyItem = null, IBarcodeFocusSetter barcodeFocusSetter = null, bool openedByDefaultDrillDown = false)
			: base(view)
        {
			_View = view;
			_HasFavoriteMenu = hasFavoriteMenu;
			_FavoriteId = favoriteId;
			Page = page;
			_TagName = tagName;
			_PageIndex = pageIndex;
			_ActionListener = actionListener;
			_ParentHierarchyItem = parentHierarchyItem;
			_BarcodeFocusSetter = barcodeFocusSetter;
            OpenedByDefaultDrillDown = openedByDefaultDrillDown;
        }

		/// <summary>
		/// Supplies the page, its kind and the current filter criteria that a new favorite stores;
		/// called only after OK is clicked with a non-blank name.
		/// </summary>
		protected abstract void GetFavoriteInfo(out Page page, out bool isReport, out bool isList, out IList<ListFilterCriteria> filterCriterias);

        // Window is closed
		protected abstract void Close();

		public abstract PageInfo GetPageInfo(int index);

		/// <summary>
		/// Acts on the stored state rather than on the clicked id, so both menu ids reach this one
		/// method; in state No nothing happens.
		/// </summary>
		private void OnAddOrRemoveFavoriteClicked()
		{
			if (_HasFavoriteMenu == FavoriteMenu.Add)
			{
                AskNewFavoriteName(GetTitle());
			}
			else if (_HasFavoriteMenu == FavoriteMenu.Remove)
			{
				// We should clear filters because removing favorites from
				// a saved filter would lead to incorrect results.
				ClearFilters();
				// The removal is saved right away, and the state is reset before Close runs.
				var favoritesManager = SessionManager.Instance.FavoritesManager;
				favoritesManager.Remove(_FavoriteId);
				favoritesManager.Save();
				_HasFavoriteMenu = FavoriteMenu.Add;
				_FavoriteId = null;

				// As this page does no longer exist in either all pages or favorites,
				// It must be closed
				Close();
			}
		}

        /// <summary>
        /// Each retry opens a new dialog from the warning's callback: a blank or whitespace-only
        /// name reopens it empty, a duplicate name reopens it with the trimmed name the user typed.
        /// </summary>
        private void AskNewFavoriteName(String defaultName)
        {
            IInputView model = MNPlatform.Inst.ViewFactory.CreateInputView();
            model.Init(defaultName, Strings.NEW_FAVORITE_TEXT, false);
            ControllerWithViewBase controllerWithView = new ControllerWithViewBase(model);
            Action okClicked = () =>
            {
                if (!string.IsNullOrEmpty(model.Value) && !string.IsNullOrEmpty(model.Value.Trim()))
                {
                    Page page;
                    bool isReport;
                    bool isList;
                    IList<ListFilterCriteria> filterCriterias;
                    GetFavoriteInfo(out page, out isReport, out isList, out filterCriterias);
                    try
                    {
                        // List takes priority over report and card is the fallback, so isList
                        // false with isReport true gives Report; the trimmed name and the current
                        // offline page type are stored with it.
                        _FavoriteId = SessionManager.Instance.FavoritesManager.Add(model.Value.Trim(), page, isList ? FavoriteItem.FavoriteType.List : (isReport ? FavoriteItem.FavoriteType.Report : FavoriteItem.FavoriteType.Card), filterCriterias, ConnectionStateManager.Inst.PageOfflineType);
                    }
                    catch (FavoriteExistsException)
                    {
                        MNPlatform.Inst.MessageBoxHelper.ShowWarning(Strings.ERROR_FAVORITE_ALREADY_EXISTS,
                            () => { AskNewFavoriteName(model.Value.Trim()); });
                        // Add threw before the assignment, so _FavoriteId and the menu state keep
                        // their earlier values.
                        return;
                    }

                    // The state changes and the favorites are saved before the subclass hook gets
                    // the stored item looked up by the new id.
                    _HasFavoriteMenu = FavoriteMenu.Remove;
                    SessionManager.Instance.FavoritesManager.Save();
                    this.OnAddedToFavorites(SessionManager.Instance.FavoritesManager.Get(_FavoriteId));
                }
                else
                {
                    MNPlatform.Inst.MessageBoxHelper.ShowWarning(Strings.ERROR_FAVORITE_EMPTY_NAME,
                        () => { AskNewFavoriteName(""); });
                }
            };

            MNPlatform.Inst.ModalDialogHandler.ShowModalDialog(
                Strings.TITLE_NEW_FAVORITE,
                controllerWithView,
                ModalDialogButtonListHelper.GetOKCancelButtons(okClicked),
                ModalDialogSize.Normal,
                ModalDialogStyle.AldeLinBlue,
                null,
                false);
        }
		
		/// <summary>
		/// Sets Add even when the state was No, so the page then offers an Add entry.
		/// </summary>
		protected void SignAsNoFavorite()
		{
			_HasFavoriteMenu = FavoriteMenu.Add;
			_FavoriteId = null;
		}

		protected void OnToolBarClicked(String id, MNRect rect)
		{
            // Passes null for yesAnswered; what null means is decided by the subclass override.
            OnToolBarClicked(id, rect, null);
		}
        public abstract void OnToolBarClicked(String id, MNRect rect, Nullable<Boolean> yesAnswered);
		
		/// <summary>
		/// Depth-first search in list order: each item's own Id is checked before its group's
		/// Items, so a matching group is returned itself and the first match wins; null when
		/// nothing matches at any depth.
		/// </summary>
		protected MNMenuItem FindToolbarItem(IList<MNMenuItem> toolbarItems, string id)
		{
			foreach ( MNMenuItem mnToolbarItem in toolbarItems )
			{
				if (mnToolbarItem.Id == id)
				{
					return mnToolbarItem;
				}

				if (mnToolbarItem is MNMenuItemGroup)
				{
					MNMenuItem searchedItem = FindToolbarItem(((MNMenuItemGroup)mnToolbarItem).Items, id);

					if (searchedItem != null)
					{
						return searchedItem;
					}
				}
			}
			return null;
		}

		internal void CloseToolbarIfOpened()
		{
			if (_Destroyed)
			{
				return;
			}

			_View.CloseToolbarIfOpened();
		}

        /// <summary>
        /// On platforms that show the full menu on the page, only the common items are returned;
        /// otherwise help, about, the favorite entry if there is one, and the shortcut entry if
        /// enabled, in that order.
        /// </summary>
        public override System.Collections.Generic.List<MNMenuItem> GetMainMenuItems()
        {
            System.Collections.Generic.List<MNMenuItem> menuItems = new System.Collections.Generic.List<MNMenuItem>();
            if (MNPlatform.Inst.PlatformBehavior.FullMenuOnPage) {
                menuItems.AddRange(GetCommonMenuItems());
                return menuItems;
            }

            menuItems.Add(new MNMenuItem("MENU_HELP", Strings.MENU_HELP));
            menuItems.Add(new MNMenuItem("MENU_ABOUT_THIS_PAGE", Strings.ABOUT_THIS_PAGE));

            var addOrRemove = GetFavoriteMenuItem();
            if (addOrRemove != null)
                menuItems.Add(addOrRemove);

            if (IsShortcutEnabled)
            {
                menuItems.Add(new MNMenuItem("MENU_SHORTCUT", Strings.MENU_SHORTCUT));
            }

            return menuItems;
        }

        protected override MNMenuItem GetFavoriteMenuItem()
		{
            if (_HasFavoriteMenu == FavoriteMenu.Add)
            {
                return new MNMenuItem("MENU_ADD_FAVORITE", Strings.MENU_ADD_FAVORITE);
            }
            else if (_HasFavoriteMenu == FavoriteMenu.Remove)
            {
                return new MNMenuItem("MENU_REMOVE_FAVORITE", Strings.MENU_REMOVE_FAVORITE);
            }
            else
            {
                // No menu
                return null;
            }
		}

		public override void OnMainMenuItemClicked(string id)
		{
			// The ids handled here are checked first; only unmatched ids reach the action
			// listener.
			if (id == "MENU_REMOVE_FAVORITE" || id == "MENU_ADD_FAVORITE")
			{
				OnAddOrRemoveFavoriteClicked();
                return;
			}

            if (id == "MENU_HELP")
            {
                ShowHelp(_HelpType);
                return;
            }

			if (id == "MENU_SHORTCUT")
			{
                // Any help type other than List is treated as a card shortcut page.
                ShortcutPageType pageType = _HelpType == Help.HelpType.List ? ShortcutPageType.List : ShortcutPageType.Card;
                ShowShortcut(pageType, Page);
                return;
			}

            if (id == "MENU_ABOUT_THIS_PAGE")
            {
                ShowAboutThisPage(Page);
                return;
            }

            _ActionListener.OnMainMenuItemClicked(id);
        }

		/// <summary>
		/// Only lifts No to Add; a Remove state is kept, so a page that already is a favorite is
		/// not offered for adding again.
		/// </summary>
		protected void SetHasFavoriteMenuIfNeeded()
		{
			if (_HasFavoriteMenu == FavoriteMenu.No)
			{
				_HasFavoriteMenu = FavoriteMenu.Add;
			}
		}

		protected virtual void OnAddedToFavorites(FavoriteItem favorite)
		{
		}

		protected virtual void ClearFilters()
		{
		}

		public override void OnSelected()
        {
			if (_Destroyed)
			{
				return;
			}

			_View.OnSelected();
        }

		public override void OnDeselected()
        {
			if (_Destroyed)
			{
				return;
			}

			_View.OnDeselected();
        }

		/// <summary>
		/// Filter items come from the first page only, and a failure building them, including an
		/// empty pages array, is logged and shown as an error with no dialog opened.
		/// </summary>
		protected void ShowFlowFiltersDialog(object owner, Page[] pages, List<FilterCriteria> listPredefinedFilters = null)
		{
			IFilterView plainView = MNPlatform.Inst.ViewFactory.CreateFilterView();
			// Declared before the delegates so they capture the variable that is assigned further
			// down.
			FilterController controller = null;

			// Assigned only when ShowModalDialog returns; the close delegate reads it when
			// invoked, not when created.
			ICloseableDialog filterDialog = null;
	        List<FilterItem> filterItems;
	        try {
                filterItems = GetFlowFilterItems(pages.First());
	        }
	        catch (Exception ex) {
	            Trace.LogError(ex);
	            ErrorHelper.ShowError(ex, null);
	            return;
	        }

            controller = new FilterController(plainView, filterItems,
                filterItems.Where(fi => fi.Filter.FieldValue.HasValue).Select(fi => fi.Field.Name).ToList(),
                false,
                delegate(bool applied) {
                    // Applied values are saved for all pages, and the changed items go to the
                    // subclass.
                    OnFlowFiltersApplied(FilterHelper.SaveFlowFilters(pages, controller.GetResultAll()));
                },
                delegate(bool closeList) {
                    // Close dialog
                    filterDialog.CloseDialog();

                    // Destroy controller
                    controller.Destroy();
                }, Page, null, null, false, null, null, false, false,
                listPredefinedFilters);

            filterDialog = MNPlatform.Inst.ModalDialogHandler.ShowModalDialog(
				owner,
				Strings.FLOW_FILTER,
				controller,
				controller.GetButtons(),
				ModalDialogSize.FullHeight,
                ModalDialogStyle.AldeLinBlue,
                delegate (bool byButton)
                {
                    // This callback destroys the controller only when the dialog was closed
                    // without a button.
                    if (!byButton)
                    {
                        // Close button (X-button) on the top right is clicked
                        controller.Destroy();
                    }
                },
                false);
        }

		/// <summary>
		/// Virtual so subclasses can build the flow filter items differently; by default
		/// FilterHelper builds them from the page.
		/// </summary>
		protected virtual List<FilterItem> GetFlowFilterItems(Page page)
		{
            return FilterHelper.GetFlowFilterItems(page);
        }

		protected abstract void OnFlowFiltersApplied(IList<FlowFilterItem> changedFlowFilterItems);

		protected void ShowInfoAfterFlowFiltersApplied()
        {
            ShowInfoAfterFlowFiltersApplied(null);
		}

		protected void ShowInfoAfterFlowFiltersApplied(Action finished)
		{
            // A stored YES means the user earlier ticked the do-not-show-again box, so finished
            // runs with no warning.
            AnswerStored answerStored = DontAskOrRememberHelper.LoadSetting(DontAskOrRememberHelper.Id.DisplayFlowFiterRefreshWarning);
            if ( answerStored == AnswerStored.YES )
            {
                ActionHelper.Call(finished);
                return;
            }

            MNPlatform.Inst.MessageBoxHelper.ShowWarningWithCheckBox(
                Strings.QUESTION_REFRESH_AFTER_FLOW_FILTER_UPLOAD,
                Strings.ATTENTION_DO_NOT_SHOW_AGAIN,
                isChecked =>
                {
                    // The setting is written only when the box is ticked; finished runs whether or
                    // not it is.
                    if (isChecked)
                    {
                        DontAskOrRememberHelper.SaveSetting(DontAskOrRememberHelper.Id.DisplayFlowFiterRefreshWarning, isChecked);
                    }

                    ActionHelper.Call(finished);
                });
		}

		/// <summary>
		/// Items are handled one at a time, each uploaded through the SOAP caller and then written
		/// to the local database; an exception from an upload ends the loop and leaves the later
		/// items untouched.
		/// </summary>
		protected void UploadFlowFilterItems(IProgressView progressView, IList<FlowFilterItem> flowFilterItems)
		{
            progressView.ProgressMessage = Strings.PLEASE_WAIT;
            foreach (FlowFilterItem flowFilterItem in flowFilterItems)
			{
				SessionManager.Instance.SOAPCaller.UploadFlowFilterItem(flowFilterItem.PageName, flowFilterItem.FieldName, flowFilterItem.RealValue, flowFilterItem.VisibleValue);

				// Set modified time to null for now, it will be updated after downloading all filters
				flowFilterItem.ModifiedTime = null;
				SessionManager.Instance.DatabaseManager.UpdateFlowFilters(new[] { flowFilterItem });
            }
        }

        protected void PlaySound(bool success)
        {
            var settings = SessionManager.Instance.SettingsByLogin;
            // Sound plays only when the per-login setting is true; the setting counts as false
            // when it is not stored.
            if (settings.LoadSettingBool("PlaySoundOnModification", false))
            {
                MNPlatform.Inst.PlaySound(success);
            }
        }

		/// <summary>
		/// Runs the base Destroy first, then drops the view, page, favorite id and barcode focus
		/// setter; the action listener and parent hierarchy item stay referenced.
		/// </summary>
		public override void Destroy()
        {
			base.Destroy();

			_View = null;
			Page = null;

			_FavoriteId = null;
			_BarcodeFocusSetter = null;

			_Destroyed = true;
		}
	}
}
