using System.Collections.Generic;
using AldeLin.Card.FieldValues;
using AldeLin.Model.Configuration;
using AldeLin.State;

namespace AldeLin.List.Filter
{
    /// <summary>
    /// A named set of list criteria saved by the user for a page, optionally scoped to a parent
    /// page and field, to a related page or to a favorite.
    /// </summary>
    public class SavedFilter
    {
        public string Name { get; set; }
        public bool IsDefault { get; set; }
        public string PageName { get; set; }
        public string ParentPageName { get; set; }
        public string ParentFieldName { get; set; }
        public bool OnRelatedPage { get; set; }
        public string FavoriteName { get; set; }
        /// <summary>
        /// Only read from the file: true asks for the own criteria to be added when used.
        /// </summary>
        public bool? OwnFilterSet { get; private set; }
        public List<ListFilterCriteria> PredefinedFilters { get; private set; }
        public List<ListFilterCriteria> ConfiguredFilters { get; set; }

        public SavedFilter()
        {
            PredefinedFilters = new List<ListFilterCriteria>();
            ConfiguredFilters = new List<ListFilterCriteria>();
        }

        /// <summary>
        /// Criteria fields are looked up on page; configured values are read as filters, as on
        /// state restore.
        /// </summary>
        public SavedFilter(SavedFilterXml xml, Page page)
        {
            Name = xml.Name;
            IsDefault = xml.IsDefault;
            PageName = xml.PageName;
            ParentPageName = xml.ParentPageName;
            ParentFieldName = xml.ParentFieldName;
            OnRelatedPage = xml.OnRelatedPage;
            FavoriteName = xml.FavoriteName;
            OwnFilterSet = xml.OwnFilterSet;
            PredefinedFilters = ToCriterias(xml.PredefinedFilters, page, false);
            ConfiguredFilters = ToCriterias(xml.ConfiguredFilters, page, true);
        }

        private static List<ListFilterCriteria> ToCriterias(List<StateFilter> filters, Page page, bool isFilter)
        {
            var criterias = new List<ListFilterCriteria>();
            foreach (var filter in filters ?? new List<StateFilter>())
            {
                var field = page.GetFieldByName(filter.Filter);
                criterias.Add(new ListFilterCriteria(field, FieldValueFactory.CreateWithRealValue(field, filter.Criteria, isFilter),
                    filter.SearchType, filter.Type, filter.IsOwn, filter.IsPagePredefined));
            }
            return criterias;
        }
    }

    /// <summary>
    /// Orders saved filters by name.
    /// </summary>
    public class SavedFilterComparer : IComparer<SavedFilter>
    {
        public int Compare(SavedFilter x, SavedFilter y)
        {
            return string.Compare(x.Name, y.Name);
        }
    }
}
