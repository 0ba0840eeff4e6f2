/*
 * Carries a downloaded list's page, items, filter and related card item, plus a flag for opening
 * it with scrolling.
 */
using System.Collections.Generic;
using AldeLin.List;
using AldeLin.List.Filter;
using AldeLin.Model.Configuration;
using AldeLin.Utils;

// ReSharper disable once CheckNamespace
namespace AldeLin.Card
{
    public class ListDownloadResult
    {
        public Page Page { get; set; }
        public IList<ListItem> ListItems { get; set; }
        public ListFilter Filter { get; set; }
        public CardItem Item { get; set; }
        public bool OpenWithScroll { get; set; }
    }
}
