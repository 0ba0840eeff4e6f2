using AldeLin.List.Filter;
using AldeLin.Model;

namespace AldeLin.Favorite
{
    /// <summary>
    /// A favorite's filter criterion: the field name and its real value. The nullable members
    /// are missing in files of older versions.
    /// </summary>
    public class FavoriteFilterCriteriaXml
    {
        public string Filter { get; set; }
        public string Criteria { get; set; }
        public FilterSearchType SearchType { get; set; }
        public ListFilterType? Type { get; set; }
        public bool? IsOwn { get; set; }
        public bool? IsPagePredefined { get; set; }

        public FavoriteFilterCriteriaXml()
        {
        }

        public FavoriteFilterCriteriaXml(ListFilterCriteria criteria)
        {
            Filter = criteria.Field.Name;
            Criteria = criteria.FieldValue.GetReal();
            SearchType = criteria.SearchType;
            Type = criteria.Type;
            IsOwn = criteria.IsOwn;
            IsPagePredefined = criteria.IsPagePredefined;
        }
    }
}
