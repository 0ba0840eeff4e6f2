/*
 * Data holder linking a page field, by relation number, to a related page and that page's code and
 * description fields.
 */
namespace AldeLin.Model.AldeLinConfiguration
{
    public class AldeLinRelation
    {
        public int? RelationNo { get; set; }
        public string PageName { get; set; }
        public string FieldName { get; set; }
        public string RelatedPageName { get; set; }
        public string RelatedPageCodeField { get; set; }
        public string RelatedPageDescField { get; set; }
        public bool? SkipForJavaScript { get; set; }
    }
}
