/*
 * Runs a filter dialog. Each field's current text becomes list filter criteria that are either
 * applied or saved under a name, and the dialog wires lookup editors, search-type menus, barcode
 * scans and keyboard navigation into the view. The constructor must build the lookup menus and
 * pick the initial focus before calling the view's Init, because Init receives both; focus is
 * applied after Init. _FocusedField and _CurrentBarcodeFilterItem are shared state: edits, scans
 * and key handling update them and read them back. Results reach the caller only through the two
 * callbacks passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Barcode;
using AldeLin.Card;
using static AldeLin.Card.CardItemModifyHelper;
using AldeLin.Card.FieldValues;
using AldeLin.ListAndCard.ActionProcessing;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Resources.Strings;
using AldeLin.Shortcut;
using AldeLin.State;
using AldeLin.Utils;
using AldeLin.Utils.BackgroundWorkHelper;
using AldeLin.Utils.Modal;
using AldeLin.ViewModelController;

namespace AldeLin.List.Filter
{
	/// <summary>
	/// Registers itself as the card-item listener for lookup and editor results, and as the barcode
	/// listener for camera and device scans aimed at the current barcode item.
	/// </summary>
	public class FilterController : ControllerBase, ICardItemEditedListener, IBarcodeListener
	{
		private IFilterView _View;
		private Page _Page;
		/// <summary>
		/// Extra criteria added unchanged to the view-derived ones, only in GetResultForSaving; may
		/// be null.
		/// </summary>
		private List<ListFilterCriteria> _ConfiguredSingleFilters;
		private ChangeLogHierarchyItem _FilterHierarchyItem;
		private bool _OnRelatedPage;
		private string _FavoriteName;

		/// <summary>
		/// Applied callback; its bool is true from OK and from the nested Apply button, and false
		/// from the nested Save button.
		/// </summary>
		private Action<bool> _FilterAppliedAction;
		/// <summary>
		/// Close callback; its bool is false from OK, true from nested Apply and false from nested
		/// Save. Both callbacks are cleared in Destroy.
		/// </summary>
		private Action<bool> _CloseNeededAction; 
		/// <summary>
		/// Null for an unnamed filter, which shows the OK button and always takes the add path in
		/// SaveFilter. Non-null hides OK and adds a Save button to the nested save dialog.
		/// </summary>
		private string _FilterName;
		private bool _IsDefaultFilter;

		private RelatedBarcodeHelper _RelatedBarcodeHelper;
		/// <summary>
		/// Rectangle and target item recorded before a camera scan, because the camera result
		/// arrives through the listener without either.
		/// </summary>
		private MNRect _BarcodeRect;
		private FilterItem _CurrentBarcodeFilterItem;
		private List<FilterItem> _Items;
		/// <summary>
		/// Field treated as focused by keys, scans and edits; stays null when there are no items or
		/// initial focus was skipped for the platform.
		/// </summary>
		private Field _FocusedField;
		private bool _IsReportFilter;
		private bool _SavingEnabled;
		/// <summary>
		/// Set when the Win8 modal menu consumed a key down, so the matching key up is swallowed as
		/// well and then reset.
		/// </summary>
		private bool _ModalDialogHandled;
		/// <summary>
		/// Predefined filters passed to lookup-list downloads and to the related barcode helper.
		/// </summary>
		private List<FilterCriteria> _ListPredefinedFilters;

		/// <summary>
		/// Filter name null, not default, saving enabled, no callbacks or extra filters.
		/// </summary>
		public FilterController(IFilterView view, List<FilterItem> items, List<string> currentFilterNames, bool isReportFilter, Page page)
			: this(view, items, currentFilterNames, isReportFilter, null, null, page, null, null, false, null, null, false, true, null)
		{
		}

		/// <summary>
		/// Same as the full constructor with no filter name, not default and saving enabled.
		/// </summary>
		public FilterController(IFilterView view, List<FilterItem> items, List<string> currentFilterNames, bool isReportFilter,
			Action<bool> filterAppliedAction, Action<bool> closeNeededAction, Page page,
			List<ListFilterCriteria> configuredSingleFilters, ChangeLogHierarchyItem filterHierarchyItem,
			bool onRelatedPage, string favoriteName, List<FilterCriteria> listPredefinedFilters)
			: this(view, items, currentFilterNames, isReportFilter, filterAppliedAction, closeNeededAction, page,
			configuredSingleFilters, filterHierarchyItem, onRelatedPage, favoriteName, null, false, true, listPredefinedFilters)
		{ }

		public FilterController(IFilterView view, List<FilterItem> items, List<string> currentFilterNames, bool isReportFilter,
			Action<bool> filterAppliedAction, Action<bool> closeNeededAction, Page page,
			List<ListFilterCriteria> configuredSingleFilters, ChangeLogHierarchyItem filterHierarchyItem,
			bool onRelatedPage, string favoriteName, string filterName, bool isDefault, bool savingEnabled,
			List<FilterCriteria> listPredefinedFilters)
			: base(view)
		{
			_View = view;
			_FilterName = filterName;
			_ConfiguredSingleFilters = configuredSingleFilters;
			_FilterHierarchyItem = filterHierarchyItem;
			_OnRelatedPage = onRelatedPage;
			_FavoriteName = favoriteName;
			_Page = page;
			_IsReportFilter = isReportFilter;
			_IsDefaultFilter = isDefault;
			_SavingEnabled = savingEnabled;
 
			_FilterAppliedAction = filterAppliedAction;
			_CloseNeededAction = closeNeededAction;
			_Items = items;
			_ListPredefinedFilters = listPredefinedFilters;

			// Must run before Init, which receives _FocusedField.
			if (IsShortcutEnabled)
				SetInitialFocusField(currentFilterNames);

			// Must run before Init so the items already carry their lookup menus.
			SetLookupMenuItems(items);

			_View.Init(items, currentFilterNames, isReportFilter, onRelatedPage,
			           OnPopupClicked, OnBarcodeClicked, OnFilterTypeClicked, OnTextFieldClicked, OnFilterSelected,
			           _FocusedField, GetBarcodeImageId(false));

			// Runs after Init so the view already holds the fields it is asked to focus.
			SetFocusField();
		}

		public override bool HasTextInput
		{
			get { return true; }
		}

		private void SetFocusField()
		{
			// Focus is only placed programmatically on Win8 with shortcuts enabled.
			if (MNPlatform.Inst.PlatformType != MNPlatformType.Win8 || !IsShortcutEnabled) return;
			if (_FocusedField == null) return;
			_View.SetFocus(_FocusedField);
			// Outside single-focus mode, a focused barcode field also gets the barcode highlight,
			// placed through SetBarcodeFocus on the first item.
			if (_FocusedField.IsBarcode && BarcodeManager.FocusMode != BarcodeFocusMode.SingleFocus)
			{
				SetBarcodeFocus(_Items[0]);
			}
		}

		/// <summary>
		/// Chooses the first item, in _Items order, whose field name is among the current filter
		/// names; otherwise the first item. For items A, B, C and current names [C, B], B is
		/// chosen. Portal and WP skip this, leaving focus null.
		/// </summary>
		private void SetInitialFocusField(List<string> currentFilterNames)
		{
			if (MNPlatform.Inst.PlatformType == MNPlatformType.Portal || MNPlatform.Inst.PlatformType == MNPlatformType.WP) return;
			if (currentFilterNames != null && currentFilterNames.Count > 0)
			{
				foreach (var i in _Items)
				{
					if (currentFilterNames.Contains(i.Field.Name))
					{
						_FocusedField = i.Field;
						break;
					}
				}
			}
			if (_Items.Count > 0 && _FocusedField == null)
			{
				_FocusedField = _Items[0].Field;
			}
		}

		/// <summary>
		/// For fields with valid relations, builds one menu entry per relation, sorted by relation
		/// number. The entry id is that number as text, which OnPopupClicked parses back. Fields
		/// without relations keep their LookupMenuItems untouched.
		/// </summary>
		private void SetLookupMenuItems(List<FilterItem> filterItems)
		{
			foreach (var fd in filterItems)
			{
				var relations = fd.Field.GetValidRelations();
				if (relations.Count == 0)
				{
					continue;
				}

				var menuItems = new List<MNMenuItem>();
				foreach (var rel in relations.OrderBy(r => r.No))
				{
					menuItems.Add(new MNMenuItem(rel.No.ToString(), rel.RelatedPage.LocalizedName));
				}

				fd.LookupMenuItems = menuItems;
			}
		}

		/// <summary>
		/// Same as the overload below, discarding the refresh flag.
		/// </summary>
		public List<ListFilterCriteria> GetResult()
		{
			bool dummy;
			return GetResult(out dummy);
		}
		
		/// <summary>
		/// Keeps only enabled items with a non-empty value. Each value is parsed into a fresh field
		/// value through SetEditable and wrapped as a ConfiguredGrouped criterion carrying the
		/// item's search type.
		/// </summary>
		public List<ListFilterCriteria> GetResult(out bool isListRefreshNeeded)
		{
			var result = new List<ListFilterCriteria>();
			foreach (var item in _View.GetResult(out isListRefreshNeeded).Where(fri => fri.Enabled && !string.IsNullOrEmpty(fri.Value)))
			{
				var fv = FieldValueFactory.Create(item.Field);
				fv.SetEditable(item.Value, true);

				var cf = new ListFilterCriteria(item.Field, fv, item.SearchType, ListFilterType.ConfiguredGrouped, false, false);
				result.Add(cf);
			}

			return result;
		}

		/// <summary>
		/// View-derived criteria come first, followed by the configured single filters, if any.
		/// </summary>
		public List<ListFilterCriteria> GetResultForSaving()
		{
			var result = new List<ListFilterCriteria>(GetResult());
			if (_ConfiguredSingleFilters != null)
			{
				result.AddRange(_ConfiguredSingleFilters);
			}
			return result;
		}

		/// <summary>
		/// Keeps every item, unlike GetResult. Disabled items get a field value straight from the
		/// factory, with no text set, so the full field list and search types survive.
		/// </summary>
		public List<ListFilterCriteria> GetResultAll()
		{
			var result = new List<ListFilterCriteria>();
			foreach (var item in _View.GetResult())
			{
				var fv = FieldValueFactory.Create(item.Field);
				if (item.Enabled)
				{
					fv.SetEditable(item.Value, true);
				}

				var cf = new ListFilterCriteria(item.Field, fv, item.SearchType, ListFilterType.ConfiguredGrouped, false, false);
				result.Add(cf);
			}

			return result;
		}

		/// <summary>
		/// The OK button exists only while _FilterName is null, Save only when saving is enabled,
		/// and Cancel is always last. Each validation lambda returns false, after showing a format
		/// error, while any filter is in an error state.
		/// </summary>
		public List<ModalDialogButton> GetButtons()
		{
			List<ModalDialogButton> buttons = new List<ModalDialogButton>();
			
			if (_FilterName == null)
			{
				buttons.Add(new ModalDialogButtonText(ModalDialogButtonType.OK, () =>
					{
						if (_FilterAppliedAction != null)
							_FilterAppliedAction(true);

						if (_CloseNeededAction != null)
						{
							_CloseNeededAction(false);
						}
					},
					() => { 
						if (_View.IsAnyFilterInErrorState)
						{
							MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.FORMAT_ERROR, null, this);
							return false;
						}
						return true;
					}));
			}

			if (_SavingEnabled)
			{
				// Opens a nested save dialog, then returns false, as the error branch does, so
				// this dialog does not close on its own; the nested Apply or Save buttons finish
				// through the callbacks.
				buttons.Add(new ModalDialogButtonText(Strings.MENU_SAVE, null, () =>
					{
						if (_View.IsAnyFilterInErrorState)
						{
							MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.FORMAT_ERROR, null, this);
							return false;
						}
						
						var saveVm = MNPlatform.Inst.ViewFactory.CreateFilterSaveView();
						var saveController = new FilterSaveController(saveVm, _FilterName, _IsDefaultFilter);
						MNPlatform.Inst.ModalDialogHandler.ShowModalDialog(this, Strings.TITLE_FILTER_SAVING, saveController, GetSaveDialogButtons(() =>
							{
								// Nested Apply: on a successful save, applies and closes with
								// true.
								if (!SaveFilter(saveVm.Name, saveVm.IsDefault, saveController)) return false;
								if (_FilterAppliedAction != null)
									_FilterAppliedAction(true);
								if (_CloseNeededAction != null)
								{
									_CloseNeededAction(true);
								}
								return true;
							},
							() =>
							{
								// Nested Save: on a successful save, notifies both callbacks with
								// false.
								if (!SaveFilter(saveVm.Name, saveVm.IsDefault, saveController)) return false;
								if (_FilterAppliedAction != null)
									_FilterAppliedAction(false);
								if (_CloseNeededAction != null)
								{
									_CloseNeededAction(false);
								}
								return true;
							}), ModalDialogSize.Normal, ModalDialogStyle.AldeLinBlue);
						return false;
					}));
			}
			buttons.Add(new ModalDialogButtonText(ModalDialogButtonType.Cancel));
			return buttons;
		}

		/// <summary>
		/// Apply is always offered, and Save only when editing an existing named filter; Cancel is
		/// last.
		/// </summary>
		public List<ModalDialogButton> GetSaveDialogButtons(Func<bool> applyClicked, Func<bool> saveClicked)
		{
			List<ModalDialogButton> buttons = new List<ModalDialogButton>();

			buttons.Add(new ModalDialogButtonText(ModalDialogButtonType.Apply, null, () => applyClicked()));
			if (_FilterName != null)
				buttons.Add(new ModalDialogButtonText(Strings.MENU_SAVE, null, () => saveClicked()));
			buttons.Add(new ModalDialogButtonText(ModalDialogButtonType.Cancel));

			return buttons;
		}

		private bool SaveFilter(string name, bool isDefault, object msgOwner)
		{
			// A name different from _FilterName, or null, takes the add path. The comparison uses
			// the untrimmed name, so "Foo " against "Foo" adds "Foo".
			if (name == null || name != _FilterName)
			{
				// Null, empty or whitespace-only names are rejected with a message, and the dialog
				// stays open.
				if (name == null || name.Trim().Length == 0)
				{
					MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.ERROR_FILTER_EMPTY_NAME, null, msgOwner);
					return false;
				}
				try
				{
					// An existing name surfaces as AlreadyExistsException and gets its own
					// message; other failures get the generic error display. Both return false.
					SessionManager.Instance.SavedFiltersManager.Add(name.Trim(), isDefault, _Page.Name, _FilterHierarchyItem, GetResultForSaving(), _OnRelatedPage, _FavoriteName);
				}
				catch(AlreadyExistsException)
				{
					MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.ERROR_FILTER_ALREADY_EXISTS, null, msgOwner);
					return false;
				}
				catch (Exception ex)
				{
					ErrorHelper.ShowError(ex, null, msgOwner);
					return false;
				}
			}
			else
			{
				// The update path has no catch, so its exceptions reach the caller of SaveFilter.
				SessionManager.Instance.SavedFiltersManager.Update(name.Trim(), isDefault, _Page.Name, _FilterHierarchyItem, GetResultForSaving(), _OnRelatedPage, _FavoriteName);
			}

			return true;
		}

		/// <summary>
		/// A field without valid relations opens its plain editor on an empty card. A given
		/// relation number indexes field.Relations directly. A single valid relation opens its
		/// lookup at once. Several relations show the item's menu, and a pick re-enters here with
		/// the parsed id.
		/// </summary>
		private void OnPopupClicked(Field field, int? relationNo, MNRect rect, ModalDialogState modalState)
		{
			var cardItem = new CardItem(FieldValueFactory.Create(field), field);
			var cardItemModifyHelper = new CardItemModifyHelper(this, _View, _Page, GetOwnerId(_Page.Name, field.Name), IsShortcutEnabled);

			var relations = field.GetValidRelations();
			if (relations.Count == 0)
			{
				cardItemModifyHelper.Modify(new Card.Card(_Page, null, new List<CardItem>(), null, null),
					cardItem, false, false, cardItem.Field.LocalizedName, false);
				return;
			}

			if (relationNo != null)
			{
				ShowLookupList(cardItemModifyHelper, cardItem, field.Relations[relationNo.Value],
					modalState as LookupListDialogState);
				return;
			}

			if (relations.Count == 1)
			{
				ShowLookupList(cardItemModifyHelper, cardItem, relations[0], modalState as LookupListDialogState);
				return;
			}

			_View.ShowContextMenu(_Items.First(it => it.Field.Name == field.Name).LookupMenuItems, rect,
				id =>
					{
						OnPopupClicked(field, Convert.ToInt32(id), rect, modalState);
					}, this);
		}

		/// <summary>
		/// A relation-specific predefined filter on the item takes precedence over filters
		/// collected from _ListPredefinedFilters.
		/// </summary>
		private void ShowLookupList(CardItemModifyHelper cardItemModifyHelper, CardItem cardItem,
			Relation relation, LookupListDialogState modalState)
		{
			var filterItem = _Items.FirstOrDefault(i => i.Field.Name == cardItem.Field.Name);
			cardItem.SetRelation(relation, relation);
			
			var relPagePredefinedFilters = FilterHelper.CollectListPredefinedFilters(_ListPredefinedFilters, relation);

			// The online-call check and the download run as background work; the completion
			// callback then opens the lookup list editor.
			BackgroundWorkStarter.StartWithRet(cardItemModifyHelper.ProgressView, p =>
			{
				bool callOnline = PageActionBase.CheckOnlineCall(cardItem.Relation.RelatedPage,
				                                                 DontAskOrRememberHelper.MakeSettingsId(
					                                                 DontAskOrRememberHelper.Id
					                                                                        .OnlineCallOpenFilterLookupList,
					                                                 _Page, cardItem.Field,
					                                                 cardItem.Relation.RelatedPage), p, _View);

				// When a lookup dialog state is given, its list state is turned into configured
				// filters so the lookup reopens as it was.
				return PageActionOpen.DownloadLookupList(_Page, cardItem, 
					filterItem.RelPagePredefinedFilters != null ? filterItem.RelPagePredefinedFilters : relPagePredefinedFilters, 
					false, false,
					modalState == null
						? null
						: PageActionRestore.CreateConfiguredFilters(cardItem.Relation.RelatedPage,
							modalState.ListState), callOnline, p);
			}, (ex, res) =>
			{
				if (ex != null)
				{
					// A cancelled online call ends silently; any other error is shown against the
					// view.
					if (!(ex is OnlineCallCanceledException))
					{
						ErrorHelper.ShowError(ex, owner: _View);
					}
					return;
				}

				cardItemModifyHelper.ShowLookupListEditor(res.Page, res.CardItem, res.ListItems, res.Filter,
														res.FilterHierarchyItem,
														 res.OnRelatedPage, res.ForceDownload, null, false);
			});
		}

		/// <summary>
		/// Ignored until the barcode manager is initialized. In camera mode, clicking a field other
		/// than the focused one, while focus is visible, only moves the barcode focus; clicking the
		/// focused field, or any field when focus is hidden, starts a camera scan. In other modes
		/// the click only moves focus, and only when focus is visible.
		/// </summary>
		private void OnBarcodeClicked(FilterItem filterItem, MNRect rect)
		{
            if (!BarcodeManager.IsInitialized)
                return;
			
			if (BarcodeManager.Mode == BarcodeScannerMode.Camera)
			{
				if (BarcodeManager.IsFocusVisible && (_FocusedField == null || _FocusedField.Name != filterItem.Field.Name))
					OnBarcodeClickedDevice(filterItem);
				else
					OnBarcodeClickedCamera(filterItem, rect);
			}
			else
			{
				if (BarcodeManager.IsFocusVisible)
					OnBarcodeClickedDevice(filterItem);
			}
		}

		/// <summary>
		/// GetOwnerId ties the scan to this page and field.
		/// </summary>
		private void OnBarcodeClickedCamera(FilterItem filterItem, MNRect rect)
		{
			_CurrentBarcodeFilterItem = filterItem;
			_BarcodeRect = rect;
			BarcodeManager.CameraReaderInstance.StartCameraScan(GetOwnerId(_Page.Name, filterItem.Field.Name));
		}

		private void OnBarcodeClickedDevice(FilterItem filterItem)
		{
			_View.OnBeforeSetFocusByField();

			_FocusedField = filterItem.Field;
			MoveFocusIfNeeded(filterItem.Field);
			SetBarcodeFocus(filterItem);
		}

		/// <summary>
		/// For a barcode-enabled item, switches every other barcode-capable item to the unfocused
		/// image and this one to the focused image. A non-barcode item clears the target, so device
		/// scans are then dropped.
		/// </summary>
		private void SetBarcodeFocus(FilterItem filterItem)
		{
			if (filterItem.IsBarcodingEnabled)
			{
				foreach (var i in _Items.Where(i => i.BarcodeFieldInfos != null && i.BarcodeFieldInfos.Count > 0 && i != filterItem))
				{
					SetBarcodeImage(i.Field, false);
				}
			}

			if (filterItem.IsBarcodingEnabled)
			{
				SetBarcodeImage(filterItem.Field, true);
				_CurrentBarcodeFilterItem = filterItem;
			}
			else
			{
				_CurrentBarcodeFilterItem = null;
			}
		}

		private void RemoveBarcodeFocus(FilterItem filterItem)
		{
			_CurrentBarcodeFilterItem = null;
			SetBarcodeImage(filterItem.Field, false);
		}

		private void SetBarcodeImage(Field field, bool focused)
		{
			_View.SetBarcodeImage(field, GetBarcodeImageId(focused));
		}

		/// <summary>
		/// Chooses between the focused and plain barcode image ids.
		/// </summary>
		private string GetBarcodeImageId(bool focused)
		{
			return ResourceHelper.CreateImageId(focused ? "barcode_focused" : "barcode");
		}

		/// <summary>
		/// Menu ids are the enum names, parsed back case-sensitively when chosen.
		/// </summary>
		private void OnFilterTypeClicked(Field field, MNRect rect)
		{
			var menuItems = new List<MNMenuItem>();
			menuItems.Add(new MNMenuItem(FilterSearchType.BeginMatch.ToString(), Strings.MENU_SEARCH_TYPE_BEGIN_MATCH));
			menuItems.Add(new MNMenuItem(FilterSearchType.Equal.ToString(), Strings.MENU_SEARCH_TYPE_FULL_MATCH));
			menuItems.Add(new MNMenuItem(FilterSearchType.AnyMatch.ToString(), Strings.MENU_SEARCH_TYPE_ANY_MATCH));

			_View.ShowContextMenu(menuItems, rect, 
				(searchType) =>
					{
						_View.SetSearchType(field, (FilterSearchType)Enum.Parse(typeof(FilterSearchType), searchType, false));
						MoveFocusIfNeeded(field);
					}, this);
		}

		private void OnTextFieldClicked(FilterItem filterItem)
		{
			_FocusedField = filterItem.Field;
			MoveFocusIfNeeded(filterItem.Field);

			if (BarcodeManager.IsInitialized && BarcodeManager.IsFocusVisible)
				SetBarcodeFocus(filterItem);
		}

		private void OnFilterSelected(FilterItem filterItem, bool selected)
		{
			// Acts only when the barcode manager is initialized and single-focus mode is visible.
			if (!BarcodeManager.IsInitialized || !BarcodeManager.IsSingleFocusVisible)
				return;

			if (selected)
				SetBarcodeFocus(filterItem);
			else if(filterItem.IsBarcodingEnabled)
				RemoveBarcodeFocus(filterItem);
		}

		#region IBarcodeListener impl

		/// <summary>
		/// Uses the item and rectangle stored when the camera scan started.
		/// </summary>
		void IBarcodeListener.OnBarcodeScannedByCamera(string barcode)
		{
			OnBarcodeScanned(barcode, _BarcodeRect, _CurrentBarcodeFilterItem.BarcodeFieldInfos);
		}

		/// <summary>
		/// Device scans arriving while no barcode item is targeted are dropped.
		/// </summary>
		void IBarcodeListener.OnBarcodeScannedByDevice(string barcode, string originalCharacters)
		{
			if (_CurrentBarcodeFilterItem == null)
				return;

			// In character mode the scanner also typed into the field, so those characters, minus
			// CR, tab and LF, are removed from the filter text.
			if (BarcodeManager.IsCharacterMode)
			{
				_View.RemoveFilterText(_CurrentBarcodeFilterItem.Field, originalCharacters.Replace("\r", "").Replace("\t", "").Replace("\n", ""));
			}

			OnBarcodeScanned(barcode, _View.GetBarcodeButtonRect(_CurrentBarcodeFilterItem.Field),
				_CurrentBarcodeFilterItem.BarcodeFieldInfos);
		}

		/// <summary>
		/// The related barcode helper is created once, on first scan, and destroyed in Destroy.
		/// Field selection is queued with BeginInvoke, and the chosen field receives the callback's
		/// third argument as its text.
		/// </summary>
		private void OnBarcodeScanned(string barcode, MNRect rect, IList<BarcodeFieldInfo> barcodeFieldInfos)
		{
			if (_RelatedBarcodeHelper == null)
				_RelatedBarcodeHelper = new RelatedBarcodeHelper(_View, _View.ShowContextMenu, this, _ListPredefinedFilters);

			MNPlatform.Inst.BeginInvoke(() =>
				{
					_RelatedBarcodeHelper.HandleFieldSelection(rect, this, barcodeFieldInfos, barcode,
					                                           (info, value, desc) =>
					                                           OnBarcodeScannedToField(desc, info.Field));
				});
		}

		/// <summary>
		/// The field becomes focused even when the barcode is empty, which then ends the call.
		/// </summary>
		public void OnBarcodeScannedToField(string barcode, Field field)
		{
			_FocusedField = field;

			if (string.IsNullOrEmpty(barcode))
				return;

			try
			{
				IDictionary<Field, string> splitted = null;
				// Regex splitting applies only to non-report filters whose field has a pattern.
				if (!_IsReportFilter && !String.IsNullOrEmpty(field.RegEx))
				{
					splitted = BarcodeHelper.Split(_Page, field, barcode);
				}

				
				if (splitted != null)
				{
					// Fields in the same regex category that the split did not fill are disabled
					// and reset. The other parts are written next, and the scanned field last, all
					// replacing existing text.
					foreach (var otherField in _Page.Fields.Where(f => BarcodeHelper.IsFieldBelongToRegexCategory(field.Category, f)))
					{
						if (!splitted.ContainsKey(otherField))
						{
							_View.DisableAndReset(otherField);
						}
					}

					foreach (var pair in splitted.Where(p => p.Key.Name != field.Name))
					{
						SetBarcodeValue(pair.Value, pair.Key, true);
					}
					if (splitted.ContainsKey(field))
					{
						SetBarcodeValue(splitted[field], field, true);
					}
				}
				else
				{
					// Without a split, the value is passed with replace false.
					SetBarcodeValue(barcode, field, false);
				}

				MoveFocusIfNeeded(field);
			}
			catch (Exception ex)
			{
				// Every failure is logged; a pattern mismatch gets its own message, anything else
				// the generic error display.
				Trace.LogError(ex);
				if (ex is Barcode.Exceptions.RegExBarcodeException)
				{
					MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.ERROR_BARCODE_REGEX_NO_MATCH, null, this);
				}
				else
					ErrorHelper.ShowError(ex, null, this);
			}
		}

		private void SetBarcodeValue(string barcode, Field field, bool replace)
		{
			// Each barcode value is prepared by the apostrophe helper and forces an exact-match
			// search type.
			string barcodeValue = FilterHelper.AppendApostrophesToBarcode(barcode, field);
			_View.SetSearchType(field, FilterSearchType.Equal);
			_View.SetBarcode(field, barcodeValue, replace);
		}

		/// <summary>
		/// Page "Item" and field "No" give "FilterDialog_Item_No"; used for camera scans and the
		/// card modify helper.
		/// </summary>
		private string GetOwnerId(string pageName, string fieldName)
		{
			return "FilterDialog_" + pageName + "_" + fieldName;
		}
		#endregion

		#region ICardItemEditedListener impl

		public void OnCardItemsEdited(IList<CardItem> cardItem)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Unchanged values are ignored. Otherwise focus, and barcode focus when visible, move to
		/// the edited field before the related text is written.
		/// </summary>
		public void OnCardItemEdited(CardItem cardItem, bool valueChanged, ModalDialogButtonType? buttonType)
		{
			if (!valueChanged)
				return;

			_FocusedField = cardItem.Field;
			MoveFocusIfNeeded(cardItem.Field);

			// First throws if no item has the edited field's name.
			var item = _Items.Where(fi => fi.Field.Name == cardItem.Field.Name).First();

			if (BarcodeManager.IsInitialized && BarcodeManager.IsFocusVisible)
			{
				SetBarcodeFocus(item);
			}

			string textEdit = cardItem.GetTextEdit();
			// The saving flag stands in for the online simple-search case here. On a page that is
			// not offline, code and text values are quoted, e.g. 10000 becomes '10000', and the
			// search type is forced to exact match.
			bool isSimpleSearchPageOnline = _SavingEnabled;
			if (isSimpleSearchPageOnline && !_Page.IsOffline)
			{
				if(cardItem.Field.IsCode || cardItem.Field.IsText)
				{
					textEdit = String.Format("'{0}'", textEdit);
					_View.SetSearchType(cardItem.Field, FilterSearchType.Equal);
				}
			}

			_View.SetRelatedValue(cardItem.Field, textEdit);
		}

		public void OnCardItemVisibleValueChanged(CardItem cardItem)
		{
		}

		public void OnCardItemEditedByBarcodeScan(CardItem cardItem)
		{
			throw new NotSupportedException();
		}

		public void OnCardItemReset(CardItem cardItem)
		{
			throw new NotSupportedException();
		}

		public void OnCardItemEditingCanceled(CardItem cardItem)
		{
			// Cancelling an editor returns focus and selection to its field.
			_View.SetFocusAndSelectionBack(cardItem.Field);
		}
		
		#endregion   

		#region keyboard

		/// <summary>
		/// Inactive unless shortcuts or close-on-Enter/Esc are enabled. A Win8 modal menu gets the
		/// key first. Up and Down are consumed, and the view is prepared only when a move will
		/// happen on key up. The two extra-action keys are consumed here and acted on in OnKeyUp.
		/// </summary>
		public override bool OnKeyDown(int key)
		{
			if (!IsShortcutEnabled && !IsCloseWindowOnEnterEscEnabled)
				return false;

			if (MNPlatform.Inst.PlatformType == MNPlatformType.Win8 &&
				MNPlatform.Inst.ModalMenuHandler.OnKeyDown(key))
			{
				_ModalDialogHandled = true;
				return true;
			}

			if (!IsShortcutEnabled)
				return false;

			var gSc = SessionManager.Instance.ShortcutSettingsManager.GetGlobal(key);
			if (gSc != null)
			{
				if (gSc == GlobalShortcut.Up || gSc == GlobalShortcut.Down)
				{
					if (GetNewFocusedIndexByKey(gSc.Value) != null)
						_View.OnBeforeSetFocusByField();
					return true;
				}
				if (gSc == GlobalShortcut.FirstExtraAction || gSc == GlobalShortcut.SecondExtraAction)
					return true;
			}

			return false;
		}

		public override bool OnKeyUp(int key)
		{
			if (!IsShortcutEnabled && !IsCloseWindowOnEnterEscEnabled)
				return false;

			// Swallows the key up matching a key down the modal menu consumed, and resets the
			// flag.
			if ((MNPlatform.Inst.PlatformType == MNPlatformType.Win8 &&
				MNPlatform.Inst.ModalMenuHandler.OnKeyUp(key)) || _ModalDialogHandled)
			{
				_ModalDialogHandled = false;
				return true;
			}
			
			var gSc = SessionManager.Instance.ShortcutSettingsManager.GetGlobal(key);
			if (gSc != null)
			{
				if (gSc == GlobalShortcut.Up || gSc == GlobalShortcut.Down)
				{
					// Moving away from a field left empty removes its focus first. With three
					// items and focus on the last, Down yields null: the key is consumed and
					// nothing moves.
					var newIdx = GetNewFocusedIndexByKey(gSc.Value);
					if (newIdx == null) return true; // idx didn't change, focused first/last item

					if (string.IsNullOrEmpty(_View.GetCriteria(_FocusedField)))
					{
						_View.RemoveFocus(_FocusedField);
					}

					var newFi = _Items[(int)newIdx];
					_FocusedField = newFi.Field;
					if (BarcodeManager.IsInitialized && BarcodeManager.IsFocusVisible)
						SetBarcodeFocus(newFi);
					_View.SetFocus(_FocusedField);

					return true;
				}
				// The first extra action opens the search-type menu for the focused field when its
				// type button is visible.
				if (gSc == GlobalShortcut.FirstExtraAction)
				{
					if (_FocusedField == null) return true;
					FilterItem fi = GetFocusedFilterItem();
					if (fi.FilterTypeVisible)
					{
						OnFilterTypeClicked(_FocusedField, _View.GetTextFilterTypeButtonRect(_FocusedField));
					}
					return true;
				}
				// The second extra action opens the field's editor or lookup when it has one, with
				// no preset relation or dialog state.
				if (gSc == GlobalShortcut.SecondExtraAction)
				{
					if (_FocusedField == null) return true;
					FilterItem fi = GetFocusedFilterItem();
					if (fi.HasEditor)
					{
						OnPopupClicked(_FocusedField, null, _View.GetPopUpButtonRect(_FocusedField), null);
					}
					return true;
				}
			}

			return base.OnKeyUp(key);
		}

		/// <summary>
		/// Returns true for the navigation and extra-action keys, marking them as handled by this
		/// controller.
		/// </summary>
		protected override bool OnKeyPressed(int key)
		{
			if (!IsShortcutEnabled)
				return false;

			var gSc = SessionManager.Instance.ShortcutSettingsManager.GetGlobal(key);
			if (gSc != null)
			{
				if (gSc == GlobalShortcut.Up || gSc == GlobalShortcut.Down || gSc == GlobalShortcut.FirstExtraAction ||
					gSc == GlobalShortcut.SecondExtraAction) return true;
			}

			return false;
		}

		private FilterItem GetFocusedFilterItem()
		{
			// Throws if the focused field matches no item.
			return _Items.First(it => it.Field.Name == _FocusedField.Name);
		}

		/// <summary>
		/// Returns the neighbouring index or null at either end or with no focus. With focus at
		/// index 1, Up gives 0; with focus at 0, Up gives null.
		/// </summary>
		private int? GetNewFocusedIndexByKey(GlobalShortcut gSc)
		{
			int? idx = null;
			
			if (_Items.Count > 0 && _FocusedField != null)
				idx = _Items.IndexOf(GetFocusedFilterItem());

			if (gSc == GlobalShortcut.Up)
			{
				if (idx == null || idx == 0) return null;
				idx--;
			}
			else
			{
				if (idx == null || idx == (_Items.Count - 1)) return null;
				idx++;
			}

			return idx;
		}

		/// <summary>
		/// With shortcuts enabled, focus is removed and then set again on the same field.
		/// </summary>
		private void MoveFocusIfNeeded(Field field)
		{
			if (IsShortcutEnabled)
			{
				_View.RemoveFocus(field);
				
				_View.SetFocus(field);
			}
		}

		#endregion

		/// <summary>
		/// Drops the callbacks so they cannot be invoked after teardown, and destroys the lazily
		/// created barcode helper.
		/// </summary>
		public override void Destroy()
		{
			base.Destroy();

			_FilterAppliedAction = null;
			_CloseNeededAction = null;
			if (_RelatedBarcodeHelper != null)
			{
				_RelatedBarcodeHelper.Destroy();
				_RelatedBarcodeHelper = null;
			}
		}
	}
}
