/*
 * Defines the XML layout of the saved filters file and turns an in-memory SavedFilter into that
 * layout. SavedFiltersXml is the document root and holds one SavedFilter element per entry.
 * WriteTo and ReadFrom run an XmlSerializer over the whole root on a stream the caller supplies.
 * SavedFilterXml copies a SavedFilter's scalar fields and wraps each predefined and configured
 * criteria in a StateFilter, so stored criteria take the same shape as the list state.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using AldeLin.State;

namespace AldeLin.List.Filter
{
    /// <summary>
    /// Root of the saved filters file.
    /// </summary>
    [XmlRoot("SavedFilters", IsNullable = false)]
    public class SavedFiltersXml
    {
        /// <summary>
        /// XmlElement without a wrapper makes each entry a SavedFilter element directly under the
        /// root.
        /// </summary>
        [XmlElement("SavedFilter")]
        public List<SavedFilterXml> SavedFilters { get; set; }

        public SavedFiltersXml()
        {
            // Starts empty, so a freshly built root can be filled and written without a null
            // check.
            SavedFilters = new List<SavedFilterXml>();
        }

        public void WriteTo(Stream stream)
        {
            new XmlSerializer(typeof(SavedFiltersXml)).Serialize(stream, this);
        }

        public static SavedFiltersXml ReadFrom(Stream stream)
        {
            // A document whose root is not SavedFilters, or that is malformed, makes Deserialize
            // throw an InvalidOperationException instead of returning null.
            return (SavedFiltersXml)new XmlSerializer(typeof(SavedFiltersXml)).Deserialize(stream);
        }
    }

    /// <summary>
    /// One saved filter; each criteria is stored like in the list state (field name, real value,
    /// search type, list filter type and flags).
    /// </summary>
    public class SavedFilterXml
    {
        public string Name { get; set; }
        public bool IsDefault { get; set; }
        public string PageName { get; set; }
        public string ParentPageName { get; set; }
        public string ParentFieldName { get; set; }
        public bool OnRelatedPage { get; set; }
        public string FavoriteName { get; set; }
        public bool? OwnFilterSet { get; set; }
        public List<StateFilter> PredefinedFilters { get; set; }
        public List<StateFilter> ConfiguredFilters { get; set; }

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create instances while reading.
        /// </summary>
        public SavedFilterXml()
        {
        }

        public SavedFilterXml(SavedFilter savedFilter)
        {
            Name = savedFilter.Name;
            IsDefault = savedFilter.IsDefault;
            PageName = savedFilter.PageName;
            ParentPageName = savedFilter.ParentPageName;
            ParentFieldName = savedFilter.ParentFieldName;
            OnRelatedPage = savedFilter.OnRelatedPage;
            FavoriteName = savedFilter.FavoriteName;
            OwnFilterSet = savedFilter.OwnFilterSet;
            // Both criteria lists of the source must be non-null, because Select runs on them
            // directly; each entry becomes a new StateFilter.
            PredefinedFilters = savedFilter.PredefinedFilters.Select(f => new StateFilter(f)).ToList();
            ConfiguredFilters = savedFilter.ConfiguredFilters.Select(f => new StateFilter(f)).ToList();
        }
    }
}
