/*
 * Builds the sort keys a page can offer. It loads key rows for the page's table number and reads
 * each row's No and its comma-separated KeyByField list. Every entry is resolved to a field: an
 * offline page looks it up on itself, while an online page takes the first page of the same table
 * in the session configuration that has it. A key is kept only when every entry resolves, in the
 * order the rows were loaded.
 */
using AldeLin.Model.Configuration;
using AldeLin.Model.Sort;
using System;
using System.Collections.Generic;

namespace AldeLin.List.Sort
{
  public static class OrderKeyManager
  {
    public static List<OrderKey> GetOrderKeys(Page page)
    {
      IList<ListItem> list = new ListDownloader().LoadAldeLinKey(
        new List<Model.FilterCriteriaCommon>() {
        new Model.FilterCriteriaCommon(
          "TableNo", 
          page.TableNo.ToString())
        });

      List<OrderKey> orderKeys = new List<OrderKey>();
      foreach (ListItem li in list)
      {
        // int.Parse throws when No is not an integer, which ends the whole call.
        int no = int.Parse(li.GetFieldByName("No").Value);
        string keys = li.GetFieldByName("KeyByField").Value;

        string[] s = keys.Split(',');

        List<AldeLinKey> keyFields = new List<AldeLinKey>();
        foreach (string str in s)
        {
          if (page.IsOffline)
          {
            Field field = page.GetFieldByNo(str);
            if (field != null)
            {
              AldeLinKey aldeLinKey = new AldeLinKey(field.No, field.LocalizedName);
              keyFields.Add(aldeLinKey);
            }
          }
          else
          {
            var allCompanyPages = SessionManager.Instance.Configuration.GetPagesByTableNo(page.TableNo);
            foreach (var p in allCompanyPages)
            {
              Field field = p.GetFieldByNo(str);
              if (field != null)
              {
                AldeLinKey aldeLinKey = new AldeLinKey(field.No, field.LocalizedName);
                keyFields.Add(aldeLinKey);
                break;
              }
            }
          }
        }

        //Filter unsupported keys
        if (keyFields.Count == s.Length)
        {
          // For example, KeyByField "1,5" gives two entries. If no page has field 5, only one key
          // field is built, 1 differs from 2, and the key is dropped.
          orderKeys.Add(new OrderKey(no, keyFields));
        }


      }
      return orderKeys;
    }
  }
}
