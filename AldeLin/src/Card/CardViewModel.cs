/*
 * Binds a card page's rows, toolbar and navigation bar to its view and sends user actions back out
 * through callbacks. A controller registers callbacks with Init and the Set...Clicked methods,
 * then pushes data in with SetRows, SetRow and the focus methods. The RelayCommands built in the
 * constructor forward row button presses to those callbacks. The view fills in the Get...RectFunc
 * delegates so that screen rectangles can be looked up by row index. Rows are found by FieldName,
 * and Destroy clears callbacks, commands, rows, delegates and event subscribers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using AldeLin.Controls.NavigationBar;
using AldeLin.ListAndCard;
using AldeLin.Pages;
using AldeLin.State;
using AldeLin.Utils;
using AldeLin.ViewModelController;

namespace AldeLin.Card
{
	public class CardViewModel : PageViewModelBase, ICardView
	{
		/// <summary>
		/// Null until the first SetRows call builds it.
		/// </summary>
		public ObservableCollection<CardItemRowViewModel> Items { get; private set; }

		/// <summary>
		/// Stored by Init, SetExtraActionClicked and SetNavigationToolBarClicked, and invoked by
		/// the command handlers with the row's underlying CardItemRow.
		/// </summary>
		private Action<CardItemRow, MNRect, ModalDialogState> _ItemClicked = null;
		private Action<CardItemRow, string, MNRect> _ExtraActionClicked = null;
		private Action<CardItemRow, bool> _IncDecClicked = null;
		private Action<CardItemRow, bool> _PrevNextImageClicked = null;
		private Func<string, bool> _DelNavigationToolBarClicked = null;

		/// <summary>
		/// Supplied by the view: given a row index and the position of the barcode action among
		/// that row's extra actions, it returns the button's rectangle.
		/// </summary>
		public Func<int, int, MNRect> GetBarcodeButtonRectFunc;
		public Func<MNRect> GetRowListRectFunc;
		public Func<MNRect> GetToolbarItemsRectFunc;
		public Func<MNRect> GetRowItemsRectFunc;
		public Func<string, MNRect> GetToolbarButtonRectFunc;

		public event Action ItemsChanged;
		public event Action FocusChanged;

		/// <summary>
		/// Image ids passed to Init; SetBarcodeFocus assigns one or the other to a row's barcode
		/// action.
		/// </summary>
		private string _BarcodeImageId;
		private string _FocusedBarcodeImageId;

		private bool _IsToolbarVisible;
		public bool IsToolbarVisible
		{
			get
			{
				return _IsToolbarVisible;
			}
			private set
			{
				_IsToolbarVisible = value;
				RaisePropertyChanged("IsToolbarVisible");
			}
		}


		private NavigationBarViewModel _NavigationBarViewModel;
		public NavigationBarViewModel NavigationBarViewModel
		{
			get
			{
				return _NavigationBarViewModel;
			}
			set
			{
				_NavigationBarViewModel = value;
				RaisePropertyChanged("NavigationBarViewModel");
			}
		}


		private bool _IsPageFocused = false;
		public bool IsPageFocused
		{
			get
			{
				return _IsPageFocused;
			}
			set
			{
				_IsPageFocused = value;
				RaisePropertyChanged("IsPageFocused");
			}
		}



		private CardItemRowViewModel _SelectedItem;
		public CardItemRowViewModel SelectedItem
		{
			get
			{
				return _SelectedItem;
			}
			set
			{
				// A null value is ignored, so a binding cannot clear the selection and the last
				// non-null row stays selected. A non-null value raises the notification even when
				// it is already selected.
				if (value == null)
				{
					return;
				}

				_SelectedItem = value;
				RaisePropertyChanged("SelectedItem");
			}
		}

		public override bool IsMainMenuVisible
		{
			get
			{
				return true;
			}
		}

		public override bool IsCloseButtonVisible
		{
			get
			{
				return true;
			}
		}

		public CardViewModel()
			: base()
		{
			// Navigation bar item clicks arrive at OnNavigationToolBarCommand, which passes only
			// the item id on.
			_NavigationBarViewModel = new NavigationBarViewModel(OnNavigationToolBarCommand);

			// Bound commands carry no rectangle, so the private one-argument overloads pass a null
			// rect.
			CardItemButtonCommand = new RelayCommand<CardItemRowViewModel>(OnCardItemButtonCommand);
			ExtraActionButtonCommand = new RelayCommand<CardItemRowViewModel>(OnExtraActionButtonCommand);
			BarcodeButtonCommand = new RelayCommand<CardItemRowViewModel>(OnBarcodeButtonCommand);
			IncreaseButtonCommand = new RelayCommand<CardItemRowViewModel>(OnIncreaseButtonCommand);
			DecreaseButtonCommand = new RelayCommand<CardItemRowViewModel>(OnDecreaseButtonCommand);
			NextImageButtonCommand = new RelayCommand<CardItemRowViewModel>(OnNextImageButtonCommand);
			PreviousImageButtonCommand = new RelayCommand<CardItemRowViewModel>(OnPreviousImageButtonCommand);
		}
		public void SetRows(IList<CardItemRow> newRows)
		{
			// Fires before anything changes, including on the first call while Items is still
			// null.
			if (ItemsChanged != null)
			{
				ItemsChanged();
			}
			// The first call builds the whole collection at once and raises a single notification.
			if (this.Items == null)
			{
				this.Items = new ObservableCollection<CardItemRowViewModel>(newRows.Select(r => new CardItemRowViewModel(r)));
				RaisePropertyChanged("Items");
				return;
			}

			bool updated = false;

			// Remove the old items that were not in place anymore in the new list
			var toBeRemoved = Items.Where(r => !newRows.Any(nr => nr.FieldName == r.FieldName)).ToList();
			while (toBeRemoved.Count > 0)
			{
				Items.Remove(toBeRemoved.First());
				toBeRemoved.RemoveAt(0);
				updated = true;
			}

			// Add new items to their place and update old ones
			for (var i = 0; i < newRows.Count; i++)
			{
				// A row whose FieldName differs at position i gets a new view model inserted there
				// rather than moved. Matching rows are updated in place, so bindings keep the same
				// objects.
				if (Items.Count == 0 || Items.Count - 1 < i || Items[i].FieldName != newRows[i].FieldName)
				{
					Items.Insert(i, new CardItemRowViewModel(newRows[i]));
					updated = true;
				}
				else
				{
					Items[i].Update(newRows[i]);
				}
			}

			// Drop the old rows pushed past the end by the inserts
			while (Items.Count > newRows.Count)
			{
				Items.RemoveAt(Items.Count - 1);
				updated = true;
			}

			// Updates made in place alone do not raise Items.
			if (updated)
				RaisePropertyChanged("Items");
		}

		public void SetRowModified(string fieldName, string visibleValue, string editableValue, bool modified)
		{
			SetRow(fieldName, visibleValue, editableValue, modified);
		}

		public void SetRow(string fieldName, string visibleValue, string editableValue)
		{
			SetRow(fieldName, visibleValue, editableValue, null);
		}

		/// <summary>
		/// A null modified value, which the public three-argument SetRow passes, leaves IsModified
		/// untouched. Only visibleValue is written to the row, and unknown field names are ignored.
		/// </summary>
		private void SetRow(string fieldName, string visibleValue, string editableValue, bool? modified)
		{
			CardItemRowViewModel row = GetRow(fieldName);
			if (row == null)
			{
				return;
			}

			if (modified.HasValue)
			{
				row.IsModified = modified.Value;
			}

			row.Value.Text = visibleValue;

			RaisePropertyChanged("Value");
		}

		public void SetRowUpdateInProgress(string fieldName, bool inProgress)
		{
			CardItemRowViewModel row = GetRow(fieldName);
			if (row == null)
			{
				return;
			}
			row.IsUpdateInProgress = inProgress;
		}

		public void SetToolbarVisibility(bool visible)
		{
			IsToolbarVisible = visible;
		}

		public void ShowToolbarContextMenu(IList<MNMenuItem> items, MNRect rect, string owner)
		{
			// The menu's selected id goes to the toolbar callback together with the rectangle
			// given to this call.
			MNPlatform.Inst.ModalMenuHandler.Show(items.ToList(), s => _DelToolBarClicked(s, rect, null), owner, rect);
		}

		public void Init(Action<CardItemRow, MNRect, ModalDialogState> itemClicked, Action<CardItemRow, string, MNRect> extraActionClicked,
            Action<CardItemRow, bool> incDecClicked, Action<CardItemRow, bool> prevNextImageClicked, string barcodeImageId, string focusedBarcodeImageId, bool isShortcutEnabled)
		{
			_ItemClicked = itemClicked;
			_ExtraActionClicked = extraActionClicked;
			_IncDecClicked = incDecClicked;
			_PrevNextImageClicked = prevNextImageClicked;
			_BarcodeImageId = barcodeImageId;
			_FocusedBarcodeImageId = focusedBarcodeImageId;
		}

		public RelayCommand<CardItemRowViewModel> CardItemButtonCommand
		{
			get;
			set;
		}

		private void OnCardItemButtonCommand(CardItemRowViewModel row)
		{
			OnCardItemButtonCommand(row, null);
		}

		public void OnCardItemButtonCommand(CardItemRowViewModel row, MNRect rect)
		{
			if (_ItemClicked != null)
			{
				// The modal dialog state passed from here is always null.
				_ItemClicked(row.Row, rect, null);
			}
		}

		public void SetExtraActionClicked(Action<CardItemRow, string, MNRect> del)
		{
			_ExtraActionClicked = del;
		}

		public RelayCommand<CardItemRowViewModel> ExtraActionButtonCommand
		{
			get;
			set;
		}

		public void OnExtraActionButtonCommand(CardItemRowViewModel row)
		{
			_ExtraActionClicked(row.Row, row.Row.ExtraActionId, null);
		}

		public RelayCommand<CardItemRowViewModel> BarcodeButtonCommand
		{
			get;
			set;
		}

		public void OnBarcodeButtonCommand(CardItemRowViewModel row, MNRect rect)
		{
			// The barcode button goes through the extra-action callback, using the row's BarcodeId
			// in place of ExtraActionId.
			_ExtraActionClicked(row.Row, row.Row.BarcodeId, rect);
		}

		private void OnBarcodeButtonCommand(CardItemRowViewModel row)
		{
			OnBarcodeButtonCommand(row, null);
		}

		public RelayCommand<CardItemRowViewModel> IncreaseButtonCommand
		{
			get;
			set;
		}

		public void OnIncreaseButtonCommand(CardItemRowViewModel row)
		{
			// true means increase and false means decrease.
			_IncDecClicked(row.Row, true);
		}

		public RelayCommand<CardItemRowViewModel> DecreaseButtonCommand
		{
			get;
			set;
		}

		public void OnDecreaseButtonCommand(CardItemRowViewModel row)
		{
			_IncDecClicked(row.Row, false);
		}

		public override void OnToolBarCommand(PageToolbarItemViewModel selectedItem, MNRect rect)
		{
			// The toolbar is closed before the callback runs.
			CloseToolbarIfOpened();
			_DelToolBarClicked(selectedItem.Id, rect, null);
		}

		public void SetNavigationToolBarClicked(Func<string, bool> del)
		{
			_DelNavigationToolBarClicked = del;
		}

		public void SetNavigationBarItems(bool isShown, IList<MNMenuItem> items)
		{
			NavigationBarViewModel.IsShown = isShown;
			NavigationBarViewModel.Items = items;
		}

		public void ShowHideNavigationBar(bool show)
		{
			// Assigns only when the value actually changes.
			if (NavigationBarViewModel.IsShown == show)
			{
				return;
			}

			NavigationBarViewModel.IsShown = show;
		}

		private void OnNavigationToolBarCommand(MNMenuItem toolbarItem)
		{
			_DelNavigationToolBarClicked(toolbarItem.Id);
		}

		public void ResetNavigationBar()
		{
			NavigationBarViewModel.ResetNavigationBar();
		}

		public override void OnSelected()
		{
			base.OnSelected();
			// Sets IsScrolling on every current row value; OnDeselected reverses it. Rows that
			// SetRows creates later are not touched by either method.
			if (Items != null)
			{
				foreach (var i in Items)
				{
					i.Value.IsScrolling = true;
				}
			}
		}

		public override void OnDeselected()
		{
			base.OnDeselected();
			if (Items != null)
			{
				foreach (var i in Items)
				{
					i.Value.IsScrolling = false;
				}
			}
		}

		public void SetBarcodeFocus(int index, BarcodeFocusState focusState, BarcodeFocusScrollBehavior focusScrollBehavior)
		{
			var CardItemRowViewModel = Items[index];
			// First throws when the row has no action with this id. The image chosen depends on
			// whether the focus state is Focused.
			var extraAction = CardItemRowViewModel.Row.ExtraActions.Where(ea => ea.Id == "EXAC_ID_BARCODE").First();
			extraAction.ImageNameOrPath = (focusState == BarcodeFocusState.Focused ? _FocusedBarcodeImageId : _BarcodeImageId);
			CardItemRowViewModel.UpdateBarcodeIcon();
		}

		public MNRect GetBarcodeButtonRect(int index)
		{
			var CardItemRowViewModel = Items[index];
			// The loop index is the action's position among the row's extra actions. For example,
			// a barcode action in third place gives (index, 2).
			for (var i = 0; i < CardItemRowViewModel.Row.ExtraActions.Count; i++)
			{
				if (CardItemRowViewModel.Row.ExtraActions[i].Id == "EXAC_ID_BARCODE")
				{
					return GetBarcodeButtonRectFunc(index, i);
				}
			}
			throw new Exception("Barcode toolbar button not found");
		}

		public MNRect GetToolbarItemRect(string id)
		{
			if (GetToolbarItemsRectFunc == null)
			{
				return null;
			}
			return GetToolbarItemsRectFunc();
		}

		public MNRect GetRowRect(int index)
		{
			return GetRowItemsRectFunc();
		}

		public void SetRowFocus(int index)
		{
			// On the WP platform, row focus is never applied.
			if (MNPlatform.Inst.PlatformType == MNPlatformType.WP)
			{
				return;
			}

			// Fires only when the page goes from unfocused to focused. It fires before the null
			// check on Items.
			if (FocusChanged != null && !_IsPageFocused)
			{
				FocusChanged();
			}

			if (Items == null)
			{
				return;
			}

			IsPageFocused = true;
			PageBorder = new MNColor(MNColorType.Dark);

			// Example: row 0 focused and index 2. Row 0 is cleared, and row 2 is set and selected.
			// Only rows whose flag changes are refreshed. An index outside the list clears every
			// row and focuses none.
			for (var i = 0; i < Items.Count; i++)
			{
				var row = Items[i];
				if (row.Row.IsFocused && i != index)
				{
					row.Row.IsFocused = false;
					row.UpdateRowFocus();
				}
				if (!row.Row.IsFocused && i == index)
				{
					row.Row.IsFocused = true;
					row.UpdateRowFocus();
					SelectedItem = row;
				}
			}
		}

		public void RemoveRowFocus()
		{
			if (Items == null)
			{
				return;
			}

			// Clears every focused row, marks the page unfocused and restores the light blue
			// border.
			foreach (var i in Items)
			{
				if (i.Row.IsFocused)
				{
					i.Row.IsFocused = false;
					i.UpdateRowFocus();
				}
			}

			IsPageFocused = false;
			PageBorder = new MNColor(MNColorType.LightBlue);
		}

		public MNRect GetToolbarItemsRect()
		{
			if (GetToolbarItemsRectFunc == null)
			{
				return null;
			}
			return GetToolbarItemsRectFunc();
		}

		public MNRect GetRowListRect()
		{
			if (GetRowListRectFunc == null)
			{
				return null;
			}
			return GetRowListRectFunc();
		}

		public RelayCommand<CardItemRowViewModel> PreviousImageButtonCommand
		{
			get;
			set;
		}

		public void OnPreviousImageButtonCommand(CardItemRowViewModel row)
		{
			_PrevNextImageClicked(row.Row, false);
		}

		public RelayCommand<CardItemRowViewModel> NextImageButtonCommand
		{
			get;
			set;
		}

		public void OnNextImageButtonCommand(CardItemRowViewModel row)
		{
			_PrevNextImageClicked(row.Row, true);
		}

		public void UpdateCurrentCacheableImage(string fieldName)
		{
			CardItemRowViewModel row = GetRow(fieldName);
			if (row == null)
			{
				return;
			}
			row.UpdateCurrentImage();
		}

		public void UpdatePrevNextImageExisting(string fieldName)
		{
			CardItemRowViewModel row = GetRow(fieldName);
			if (row == null)
			{
				return;
			}
			row.UpdatePrevNextImageExisting();
		}

		private CardItemRowViewModel GetRow(string fieldName)
		{
			// Returns the first row with a matching FieldName, or null. Callers then skip unknown
			// names silently.
			return Items.Where(r => r.FieldName == fieldName).FirstOrDefault();
		}

		public bool JustCreated {get;set;}
		
		public bool IsEditable
		{
			get;
			set;
		}

		public void ScrollToItem(string fieldName)
		{
			CardItemRowViewModel row = Items.Where(r => r.FieldName == fieldName).FirstOrDefault();
			if (row != null)
			{
				// Passing through the first row means a view that reacts only to a changed
				// selection still sees a change when the target row is already selected.
				SelectedItem = Items[0];
				SelectedItem = row;
			}
		}

		public override void Destroy()
		{
			// After this call none of the callbacks, commands, rows, view delegates or event
			// subscribers is referenced from here. Items is raised as null so that bound views
			// drop their rows.
			base.Destroy();

			_ItemClicked = null;
			_ExtraActionClicked = null;
			_IncDecClicked = null;
			_PrevNextImageClicked = null;
			_DelNavigationToolBarClicked = null;

			NavigationBarViewModel.Destroy();

			CardItemButtonCommand = null;
			ExtraActionButtonCommand = null;
			BarcodeButtonCommand = null;
			IncreaseButtonCommand = null;
			DecreaseButtonCommand = null;

			if (Items != null)
			{
				foreach (var row in Items)
				{
					row.Destroy();
				}
				Items = null;
				RaisePropertyChanged("Items");
			}

			GetBarcodeButtonRectFunc = null;
			GetToolbarItemsRectFunc = null;
			GetRowItemsRectFunc = null;
			GetToolbarButtonRectFunc = null;

			ItemsChanged = null;
			FocusChanged = null;
		}
	}
}
