/*
 * Backs a list page by holding the rows, the selected and focused row, the toolbar layout and the
 * empty-list look, and by passing user actions back through delegates that a controller registers.
 * Each UpdateList call replaces Items with a new collection, raises its change notice, fires
 * ItemsChanged and may focus a row. The overload that also takes a selected index turns on
 * selection mode. From then on, every non-null assignment to SelectedItem calls the delegate from
 * SetListItemClicked and then ScrollToSelectedItem, so both should be set before that overload
 * runs. Destroy drops the rows and every callback.
 */
using AldeLin.Pages;
using GalaSoft.MvvmLight;
using AldeLin.Utils;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System;
using GalaSoft.MvvmLight.Command;
using System.Linq;
using AldeLin.Card;
using AldeLin.Controls.CheckList;
using AldeLin.Model;
using AldeLin.ViewModelController;
using AldeLin.Model.Configuration;
using System.Diagnostics.CodeAnalysis;
using AldeLin.ListAndCard;
using AldeLin.Model.Sort;

namespace AldeLin.List
{
  [SuppressMessage("Microsoft.Performance", "CA1812", Justification = "Instantiated with reflection in ViewLocator")]
  public class ListViewModel : PageViewModelBase, IListView
  {
    public bool DisplayImage { get; private set; }

    /// <summary>
    /// UpdateList replaces this collection as a whole rather than editing it in place, and Destroy
    /// sets it to null. Only RemoveRowFocus guards against null, so the other row methods need
    /// UpdateList to have run first.
    /// </summary>
    public ObservableCollection<ListItemRow> Items { get; private set; }

    public double ListHeight { get; set; }
    public ListViewModel()
    {
      ListHeight = double.NaN;
      ListItemButtonCommand = new RelayCommand<ListItemRow>(OnListItemButtonCommand);
    }

    public void Init(double listHeight)
    {
      ListHeight = listHeight;
    }

    public void Init(MNThickness toolbarMargin, int maxWidth)
    {
      ToolbarMargin = toolbarMargin;
      MaxWidth = maxWidth;
    }

    public override void OnLoaded()
    {
      base.OnLoaded();

      if (ScrollToSelectedItem != null)
      {
        ScrollToSelectedItem(SelectedItem);
      }
    }

    public RelayCommand<ListItemRow> ListItemButtonCommand { get; set; }




    /// <summary>
    /// A row button reports the row's Index with true, the same flag the SelectedItem setter passes
    /// when the selection moves to another row. Nothing happens until SetListItemClicked has stored
    /// a delegate.
    /// </summary>
    private void OnListItemButtonCommand(ListItemRow listItem)
    {

      if (_ItemSelectedDel != null)
      {
        _ItemSelectedDel(listItem.Index, true);
      }

    }



    public void SetListItemClicked(Action<int, bool> delSelected)
    {
      _ItemSelectedDel = delSelected;
    }
    public void SetListItemClicked(Action<OfflineCardId> itemClicked)
    {

    }
    public void SetMode(bool readOnly, bool displayImage, bool toolbarVisible)
    {
      _ReadOnly = readOnly;
      DisplayImage = displayImage;
      IsToolbarVisible = toolbarVisible;
    }
    public void SetToolbarVisibility(bool visible)
    {
      IsToolbarVisible = visible;
    }


    #region List Update

    /// <summary>
    /// A null items list gives an empty collection. Focus is applied only when there is a focused
    /// index, the page has focus and shortcuts are enabled. For example, focusedIndex 3 with
    /// hasPagefocus false leaves the new rows' focus flags as they came.
    /// </summary>
    public void UpdateList(IList<ListItemRow> items, int? focusedIndex, bool hasPagefocus, bool isShortcutEnabled)
    {
      Items = items == null ? new ObservableCollection<ListItemRow>() : new ObservableCollection<ListItemRow>(items);
      RaisePropertyChanged("Items");

      if (ItemsChanged != null)
      {
        ItemsChanged();
      }

      if (focusedIndex.HasValue)
      {
        if (hasPagefocus)
        {
          if (isShortcutEnabled)
          {
            SetRowFocus(focusedIndex.Value);
          }
        }
      }
    }
    /// <summary>
    /// This overload calls the other one with hasPagefocus false, so focusedIndex never takes
    /// effect from here. Selection mode is switched on before SelectedItem is assigned, so that
    /// assignment already calls the row delegate and scrolls. When selectedIndex has a value, items
    /// must be non-null and the index in range.
    /// </summary>
    public void UpdateList(IList<ListItemRow> items, int? selectedIndex, int? focusedIndex, bool isShortcutEnabled)
    {
      UpdateList(items, focusedIndex, false, isShortcutEnabled);
      _SelectedIndex = selectedIndex;
      _Selectable = true;
      ToolbarViewModel.ShowInPopUp();

      if (selectedIndex.HasValue)
      {
        SelectedItem = items[selectedIndex.Value];
        SelectedItem.Selected = true;
      }
    }

    #endregion

    public void SetInitialSearchLabelVisible(bool showInitial, bool showEmptyList)
    {
      InitialSearchTextVisible = showInitial;
      EmptyListTextVisible = showEmptyList;

    }

    #region Toolbar
    /// <summary>
    /// The toolbar is closed before the item's Id and rectangle are forwarded to the delegate held
    /// by the base class; the third argument is always null here.
    /// </summary>
    public override void OnToolBarCommand(PageToolbarItemViewModel toolbarItem, MNRect rect)
    {
      CloseToolbarIfOpened();
      if (_DelToolBarClicked != null)
      {
        _DelToolBarClicked(toolbarItem.Id, rect, null);
      }
    }
    public void SetToolbarItemText(String id, String text)
    {
      // First throws InvalidOperationException when no item has this id; when several items share
      // it, only the first is retitled.
      ToolbarViewModel.Items.Where(x => x.Id == id).First().SetTitle(text);
      RaiseToolbarChanged();
    }
    /// <summary>
    /// The button's position in ToolbarViewModel.Items is passed to
    /// GetToolbarBarcodeButtonRectFunc, which the view must have set. An id that matches no item
    /// ends in an Exception naming it.
    /// </summary>
    public MNRect GetToolbarItemRect(String id)
    {
      for (int i = 0; i < ToolbarViewModel.Items.Count; i++)
      {
        if (ToolbarViewModel.Items[i].Id == id)
        {
          return GetToolbarBarcodeButtonRectFunc(i);
        }
      }

      throw new Exception("Invalid toolbar button: " + id);

    }
    #endregion

    /// <summary>
    /// Stays false until the two-argument UpdateList runs, and nothing in this class sets it back.
    /// While false, SelectedItem changes stay local and rows are enabled unless the list is
    /// read-only.
    /// </summary>
    private bool _Selectable = false;
    private int? _SelectedIndex = null;
    private bool _ReadOnly = false;
    private bool _SelectOnly = false;
    #region SelectedItem
    private Action<int, bool> _ItemSelectedDel;
    public Action<ListItemRow> ScrollToSelectedItem = null;




    private ListItemRow _SelectedItem;
    /// <summary>
    /// A null value is ignored, so the selection cannot be cleared through this property. In
    /// selection mode the delegate gets true for a new row and false for a repeat. For example,
    /// assigning the row with Index 4 twice passes (4, true) and then (4, false). Both change
    /// notices are raised in either mode.
    /// </summary>
    public ListItemRow SelectedItem
    {
      get
      {
        return _SelectedItem;
      }
      set
      {
        if (value == null)
        {
          return;
        }

        if (_SelectedItem == value)
        {
          _SelectOnly = false;
        }
        else
        {
          _SelectOnly = true;
        }

        _SelectedItem = value;
        if (_Selectable)
        {
          _ItemSelectedDel(_SelectedItem.Index, _SelectOnly);
          if (ScrollToSelectedItem != null)
          {
            ScrollToSelectedItem(SelectedItem);
          }
        }
        RaisePropertyChanged("SelectedItem");
        RaisePropertyChanged("EmptyFocusedColor");
      }
    }
    #endregion

    public Func<int, MNRect> GetToolbarBarcodeButtonRectFunc = null;


    #region UI behaviours
    public bool IsEmptyFocused = false;
    /// <summary>
    /// FocusChanged fires before the border and flag change, so its handlers still see the earlier
    /// state.
    /// </summary>
    public void SetEmptyListFocus()
    {
      if (FocusChanged != null)
      {
        FocusChanged();
      }
      PageBorder = new MNColor(MNColorType.Dark);
      IsEmptyFocused = true;

      RaisePropertyChanged("EmptyFocusedColor");
      RaisePropertyChanged("EmptyFocusedTextColor");
    }
    public void RemoveEmptyListFocus()
    {
      PageBorder = new MNColor(MNColorType.LightBlue);
      IsEmptyFocused = false;

      RaisePropertyChanged("EmptyFocusedColor");
      RaisePropertyChanged("EmptyFocusedTextColor");
    }

    private MNColor _EmptyFocusedTextColor
    {
      get
      {
        if (IsEmptyFocused == false)
        {
          return new MNColor(MNColorType.Black);
        }

        return new MNColor(MNColorType.White);

      }
      set
      {
        // The colour follows IsEmptyFocused alone, so the value is not kept.
      }
    }
    /// <summary>
    /// A non-null value only raises the change notice, after which readers again get the colour
    /// derived from IsEmptyFocused. Null is ignored without a notice.
    /// </summary>
    public MNColor EmptyFocusedTextColor
    {
      get
      {
        return _EmptyFocusedTextColor;
      }
      set
      {
        if (value == null)
        {
          return;
        }
        _EmptyFocusedTextColor = value;
        RaisePropertyChanged("EmptyFocusedTextColor");
      }
    }

    private MNColor _EmptyFocusedColor
    {
      get
      {
        if (IsEmptyFocused == false)
        {
          return new MNColor(MNColorType.White);
        }

        return new MNColor(MNColorType.Dark);

      }
      set
      {
        // The colour follows IsEmptyFocused alone, so the value is not kept.
      }
    }
    public MNColor EmptyFocusedColor
    {
      get
      {
        return _EmptyFocusedColor;
      }
      set
      {
        if (value == null)
        {
          return;
        }
        _EmptyFocusedColor = value;
        RaisePropertyChanged("EmptyFocusedColor");
      }
    }

    #endregion

    #region Fields
    /// <summary>
    /// True only while selection mode is off and SetMode has not made the list read-only. The value
    /// is computed on each read and raises no notice.
    /// </summary>
    public bool IsListItemEnabled
    {
      get
      {
        return !_Selectable && !_ReadOnly;
      }
    }
    public bool IsToolbarVisible { get; private set; }

    /// <summary>
    /// Writing this public field, or the one below, directly skips the notice that its property
    /// raises.
    /// </summary>
    public bool _InitialSearchTextVisible = false;
    public bool InitialSearchTextVisible
    {
      get
      {
        return _InitialSearchTextVisible;
      }
      set
      {
        _InitialSearchTextVisible = value;
        RaisePropertyChanged("InitialSearchTextVisible");
      }
    }
    public bool _EmptyListTextVisible = false;
    public bool EmptyListTextVisible
    {
      get
      {
        return _EmptyListTextVisible;
      }
      set
      {
        _EmptyListTextVisible = value;
        RaisePropertyChanged("EmptyListTextVisible");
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

    private MNThickness _ToolbarMargin = new MNThickness(0, 0, 0, 0);
    public MNThickness ToolbarMargin
    {
      get
      {
        return _ToolbarMargin;
      }
      set
      {
        _ToolbarMargin = value;
        RaisePropertyChanged("ToolbarMargin");
      }
    }

    private int _MaxWidth = 1000;
    public int MaxWidth
    {
      get
      {
        return _MaxWidth;
      }
      set
      {
        _MaxWidth = value;
        RaisePropertyChanged("MaxWidth");
      }
    }

    #endregion

    #region Events

    public event Action FocusChanged;

    /// <summary>
    /// UpdateList raises this after Items has been replaced and announced, before any row focus is
    /// set.
    /// </summary>
    public event Action ItemsChanged;
    #endregion
    public void ShowQuestionWithCheckbox2(string title, string question, string checkBoxText, string rememberId, Action<bool, bool> resultAction)
    {
      throw new NotSupportedException();
    }
    /// <summary>
    /// One pass over the rows clears focus on every other row, then focuses the row at index and
    /// makes it SelectedItem. For example, with row 2 focused, SetRowFocus(5) clears row 2 and
    /// focuses and selects row 5. A row that is already focused is not selected again. An index
    /// outside the rows just clears all focus.
    /// </summary>
    public void SetRowFocus(int index)
    {
      for (int i = 0; i < Items.Count; i++)
      {
        var item = Items[i];
        if (item.IsFocused && i != index)
        {
          item.IsFocused = false;
        }

        if (!item.IsFocused && i == index)
        {
          item.IsFocused = true;
          SelectedItem = item;
        }
      }
    }

    public void RemoveRowFocus()
    {
      if (Items == null)
        return;

      foreach (var a in Items)
      {
        if (a.IsFocused)
        {
          a.IsFocused = false;
        }
      }
    }

    /// <summary>
    /// Selected is cleared on every row and then set on the row held by SelectedItem, which must
    /// not be null here.
    /// </summary>
    public void SetSelection(int index)
    {
      foreach (var a in Items)
      {
        a.Selected = false;
      }
      _SelectedItem.Selected = true;
    }

    public void SetSelectionInfo(bool selectable, int? selectedValueFieldIndex, int? selectedVisibleValueFieldIndex)
    {

    }

    public void ScrollToItem(int index, bool isCardDeleted)
    {
      if (isCardDeleted)
      {
        if (Items.Count < 2)
        {
          return;
        }

        // With 5 rows, deleting index 4 picks row 3 and deleting index 1 picks row 2. The
        // neighbour replaces the selection only when the deleted row was the one selected.
        int selectedItem = -1;

        if (index >= Items.Count - 1)//The last item is to be deleted"
        {
          selectedItem = Items.Count - 2;
        }
        else
        {
          selectedItem = index + 1;
        }
        // The rows still hold the deleted one while the controller's items do not: the neighbour
        // is marked without the setter, which would open the card of the item at its stale index.
        if (SelectedItem == Items[index])
        {
          _SelectedItem = Items[selectedItem];
        }
      }

      // Otherwise the row at index is selected, so index must be in range. The row that is
      // selected already, or whose card was deleted, is not set again: the setter would open its card.
      if (!isCardDeleted && SelectedItem != Items[index])
        SelectedItem = Items[index];
      if (ScrollToSelectedItem != null) ScrollToSelectedItem(SelectedItem);
    }

    public void SelectListItem(int index)
    {
      RemoveSelection();
      SelectedItem = Items[index];
      Items[index].IsOpen = true;
    }

    public void RemoveSelection()
    {
      // Only the first open row found is closed; SelectListItem closes one row before it opens
      // one.
      foreach (var listItem in Items)
      {
        if (listItem.IsOpen)
        {
          listItem.IsOpen = false;
          break;
        }
      }
    }

    /// <summary>
    /// After the base cleanup, the rows, events and delegates are dropped, so later calls that read
    /// Items, other than RemoveRowFocus, throw NullReferenceException.
    /// </summary>
    public override void Destroy()
    {
      base.Destroy();
      _ItemSelectedDel = null;
      _DelToolBarClicked = null;
      Items = null;
      ListItemButtonCommand = null;
      ItemsChanged = null;
      FocusChanged = null;
      GetToolbarBarcodeButtonRectFunc = null;
      ScrollToSelectedItem = null;
    }
  }
}
