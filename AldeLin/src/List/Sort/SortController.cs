/*
 * Connects the sort view to the user's stored key choice for one page. The constructor marks as
 * Selected only the offered key whose number matches the stored KeyNo, then gives the view the
 * keys and the stored direction. SaveUserKeySelection takes the first checked item's Index as the
 * key number. It uploads that choice when the page is online or auto mode is connected, then
 * updates the page's local record or creates one.
 */
using AldeLin.Controls.CheckList;
using AldeLin.Model.Configuration;
using AldeLin.Model.Sort;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace AldeLin.List.Sort
{
  public class SortController : ViewModelController.ControllerBase
  {
    ISortView _View;

    Page _Page;
    public SortController(ISortView view, Page page, List<OrderKey> orderKeys)
      : base(view)
    {
      _View = view;
      _Page = page;
      //Get User Key Selection
      UserKeySelection us = SessionManager.Instance.DatabaseManager.GetUserKeySelection(_Page);
      // A stored KeyNo that matches no offered key leaves every key unselected.
      // GetUserKeySelection must return a record here.
      foreach (var o in orderKeys)
      {
        if (o.No == us.KeyNo)
        {
          o.Selected = true;
        }
        else
        {
          o.Selected = false;
        }
      }

      _View.Init(orderKeys, us.Ascending);

    }

    public void SaveUserKeySelection(IList<ICheckListItem> checkedItems, bool ascending)
    {
      // Nothing is uploaded or stored when no item is checked.
      if (checkedItems == null || checkedItems.Count == 0)
      {
        return;
      }

      //Save user key on server side
      UserKeySelection.State status = UserKeySelection.State.Modified;
      long tickNow = DateTime.Now.ToUniversalTime().Ticks;

      if (!_Page.IsOffline || (ConnectionStateManager.Inst.IsAutoOnlineOfflineMode && ConnectionStateManager.Inst.IsConnected))
      {

        SessionManager.Instance.SOAPCaller.UploadUserKeySelection(_Page.ObjectID, checkedItems[0].Index, ascending);
        // After an upload the local record is NotModified. Otherwise it stays Modified, and only
        // that state keeps the UTC tick count as ModifiedTime.
        status = UserKeySelection.State.NotModified;
      }

      //Save user key on client side
      IList<UserKeySelection> types = SessionManager.Instance.DatabaseManager.GetUserKeySelections(true);

      foreach (var us in types)
      {
        if (us.PageNo == _Page.ObjectID)
        {
          us.Ascending = _View.Ascending;
          us.KeyNo = checkedItems[0].Index;
          us.Status = status;
          us.ModifiedTime = status == UserKeySelection.State.Modified ? tickNow : default(long?);
          SessionManager.Instance.DatabaseManager.UpdateUserKeySelection(us);
          return;
        }
      }
      // With no record for this page, a New one is created with the current time, whether or not
      // the upload ran.
      UserKeySelection newSelection = new UserKeySelection()
      {
        Ascending = _View.Ascending,
        PageNo = _Page.ObjectID,
        KeyNo = checkedItems[0].Index,
        Status = UserKeySelection.State.New,
        ModifiedTime = tickNow
      };

      SessionManager.Instance.DatabaseManager.CreateUserKeySelection(newSelection);
    }
  }
}
