/*
 * Holds the keys and sort direction shown by the sort view. Init stores them, and the first read
 * of CheckListViewModel builds a check-list controller from the keys. Each key becomes one item,
 * with its number as Id and Index and its Selected state as Checked. CheckedItems reads that
 * controller, so CheckListViewModel must be read first. Destroy tears the controller down if it
 * was built.
 */
using GalaSoft.MvvmLight;
using AldeLin.Common.ViewModelController;
using AldeLin.Controls.CheckList;
using AldeLin.Model.Sort;
using AldeLin.Pages;
using AldeLin.Utils;
using AldeLin.ViewModelController;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;

namespace AldeLin.List.Sort
{
  [SuppressMessage("Microsoft.Maintainability", "CA1506")]
  [SuppressMessage("Microsoft.Performance", "CA1812", Justification = "Instantiated with reflection in ViewLocator")]
  public class SortViewModel : MNViewModelBase, ISortView
  {
    private ObservableCollection<OrderKey> _OrderKeys;
    /// <summary>
    /// Raises no change notice; SortController reads it when saving.
    /// </summary>
    public bool Ascending
    {
      get;
      set;
    }

    public ObservableCollection<OrderKey> OrderKeys
    {
      get
      {
        return _OrderKeys;
      }
      set
      {
        _OrderKeys = value;
        RaisePropertyChanged("OrderKeys");
      }
    }

    public bool IsListRefreshNeeded
    {
      get
      {
        return true;
      }
    }

    public void Init(List<OrderKey> orderKeys, bool asc)
    {
      Ascending = asc;
      OrderKeys = new ObservableCollection<OrderKey>(orderKeys);
    }



    private CheckListController _CheckListController = null;
    public ICheckListView CheckListViewModel
    {
      get
      {
        if (_CheckListController == null)
        {
          // Built once, so later changes to OrderKeys are not reflected. Init must run before the
          // first read because the keys are enumerated here.
          var clv = MNPlatform.Inst.ViewFactory.CreateCheckListView();
          var col = new ObservableCollection<ICheckListItem>();
          foreach (var ok in _OrderKeys)
          {
            col.Add(new CheckListItem()
            {
              Text = ok.Text,
              Checked = ok.Selected,
              Id = ok.No.ToString(),
              Index = (int)ok.No
            });
          }
          _CheckListController = new CheckListController(clv, false, col, false, true);
        }
        return _CheckListController.CheckListView;
      }
    }

    public IList<ICheckListItem> CheckedItems
    {
      get
      {
        return _CheckListController.CheckedItems;
      }
    }

    public override void Destroy()
    {
      base.Destroy();
      if (_CheckListController != null)
      {
        _CheckListController.Destroy();
      }
    }

  }
}
