/*
 * Keeps saved filter definitions in memory and persists them as an XML file in the current config
 * directory. Load reads the file, keeps only filters whose page exists in the session
 * configuration and records the path that Save writes to, so Load must run before any change is
 * saved. Queries work in two modes: with no favorite name they match non-favorite filters by page,
 * related-page flag and parent page and field, and with a favorite name they match that favorite
 * and page only. Matches get own criteria added and are sorted by SavedFilterComparer. Add,
 * Update, Remove and Clear each rewrite the whole file. LastUsedFilterOptionManager applies the
 * same logic to a different file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AldeLin.Login;
using AldeLin.Model.Configuration;
using AldeLin.Utils;
using AldeLin.Card;

namespace AldeLin.List.Filter
{
    public class SavedFiltersManager
    {
        /// <summary>
        /// Each manager instance has its own copy of this flag. A LastUsedFilterOptionManager sets
        /// it to false for itself only.
        /// </summary>
        protected bool _ForceReplaceOwnFilter = true;

        public SavedFiltersManager () : 
            this ("SavedFiltersConfiguredBy", "_MN_SavedFilters.xml")
        {
        }
            
        protected readonly string FILE_NAME_PREFIX;
        protected readonly string FILE_NAME;

        private string _FilePath;

        private List<SavedFilter> _SavedFilters = new List<SavedFilter>();

        protected SavedFiltersManager (string fileNamePrefix, string fileName)
        {
            FILE_NAME_PREFIX = fileNamePrefix;
            FILE_NAME = fileName;
        }

        /// <summary>
        /// Returns only a file name without a directory: prefix "SavedFiltersConfiguredBy" and id
        /// "X" give "SavedFiltersConfiguredBy_X.xml".
        /// </summary>
        public string GetOldFilePath (LoginConfiguration loginConfig, bool withTenant)
        {
            return string.Format ("{0}_{1}.xml", FILE_NAME_PREFIX, loginConfig.GetId (withTenant));
        }

        public string GetFilePath (LoginConfiguration loginConfig)
        {
            return MNPlatform.Inst.SystemFileHelper.CombinePath (LoginConfigurationManager.GetDirectoryPath (loginConfig), FILE_NAME);
        }

        public string GetFilePath ()
        {
            return MNPlatform.Inst.SystemFileHelper.CombinePath (MNPlatform.Inst.FileHelper.GetCurrentConfigDirectory (), FILE_NAME);
        }

        public void Load ()
        {
            // Clearing first means a missing or empty file leaves the manager with no filters
            // instead of stale ones.
            _SavedFilters.Clear ();

            _FilePath = GetFilePath ();
            if (MNPlatform.Inst.SystemFileHelper.IsFileExists (_FilePath)) {
                using (Stream stream = MNPlatform.Inst.SystemFileHelper.OpenFile (_FilePath, MNFileAccess.Read)) {
                    if (stream.Length == 0) {
                        return;
                    }

                    SavedFiltersXml savedFilters = SavedFiltersXml.ReadFrom (stream);
                    Page currentPage;
                    // A filter whose page no longer exists is dropped here, and the next Save
                    // removes it from the file as well.
                    foreach (var savedFilterXml in savedFilters.SavedFilters) {
                        currentPage = SessionManager.Instance.Configuration.GetPageByName (savedFilterXml.PageName);

                        if (currentPage != null) {
                            _SavedFilters.Add (new SavedFilter (savedFilterXml, currentPage));
                        }
                    }
                }
            }
        }

        public void Save ()
        {
            SavedFiltersXml savedFilters = new SavedFiltersXml ();
            savedFilters.SavedFilters = _SavedFilters.Select (sf => new SavedFilterXml (sf)).ToList ();

            using (Stream stream = MNPlatform.Inst.SystemFileHelper.OpenFile (_FilePath, MNFileAccess.WriteNew)) {
                savedFilters.WriteTo (stream);
            }
        }

        public List<SavedFilter> Get (string pageName, ChangeLogHierarchyItem parentHierarchy, bool onRelatedPage, string favoriteName)
        {
            return Get (pageName,
                parentHierarchy == null ? null : parentHierarchy.PageName,
                parentHierarchy == null ? null : parentHierarchy.FieldName,
                onRelatedPage,
                favoriteName);
        }

        private List<SavedFilter> Get (string pageName, string parentPageName, string parentFieldName, bool onRelatedPage, string favoriteName)
        {
            var savedFilters = new List<SavedFilter> ();
            foreach (var savedFilter in _SavedFilters) {
                if (favoriteName == null) {
                    // AreStringsEqual treats null and empty as equal. Add stores a null parent as
                    // string.Empty, so a later query that passes null still matches it.
                    if (!string.IsNullOrEmpty (savedFilter.FavoriteName) || savedFilter.PageName != pageName || savedFilter.OnRelatedPage != onRelatedPage || !AreStringsEqual (parentPageName, savedFilter.ParentPageName)) {
                        continue;
                    }

                    if (!AreStringsEqual (parentFieldName, savedFilter.ParentFieldName)) {
                        continue;
                    }
                } else {
                    // In favorite mode the related-page flag and the parent page and field are not
                    // compared.
                    if (string.IsNullOrEmpty (savedFilter.FavoriteName) || favoriteName != savedFilter.FavoriteName || pageName != savedFilter.PageName) {
                        continue;
                    }
                }
            
                savedFilters.Add (savedFilter);
            }
            // All matches share the same page name, so AddOwnFilter looks up the page only once.
            AddOwnFilter (savedFilters);

            savedFilters.Sort (new SavedFilterComparer ());

            return savedFilters;
        }

        public SavedFilter GetDefault (string pageName, string favoriteName)
        {
            return GetDefault (pageName, null, null, false, favoriteName);
        }

        public SavedFilter GetDefault (string pageName, string parentPageName, string parentFieldName, bool onRelatedPage, string favoriteName)
        {
            // Add and Update clear other defaults in the same scope, so at most one match should
            // be the default.
            var savedFilter = Get (pageName, parentPageName, parentFieldName, onRelatedPage, favoriteName).Where (sf => sf.IsDefault).FirstOrDefault ();
            if (savedFilter == null) {
                return null;
            }
            AddOwnFilter (new List<SavedFilter> { savedFilter });

            return savedFilter;
        }

        public SavedFilter Get (string name, string pageName, string parentPageName, string parentFieldName, bool onRelatedPage, string favoriteName)
        {
            // Searches the sorted scope and returns the first filter with that exact name.
            foreach (var savedFilter in Get (pageName, parentPageName, parentFieldName, onRelatedPage, favoriteName)) {
                if (savedFilter.Name == name) {
                    AddOwnFilter (new List<SavedFilter> { savedFilter });
                    return savedFilter;
                }
            }

            return null;
        }

        public SavedFilter Get (string name, string pageName, ChangeLogHierarchyItem parentHierarchy, bool onRelatedPage, string favoriteName)
        {
            return Get (name,
                pageName,
                parentHierarchy == null ? null : parentHierarchy.PageName,
                parentHierarchy == null ? null : parentHierarchy.FieldName,
                onRelatedPage,
                favoriteName);
        }

        public void Add (string name, bool isDefault, string pageName, ChangeLogHierarchyItem parentHierarchy, List<ListFilterCriteria> filters, bool onRelatedPage, string favoriteName)
        {
            Add (name, isDefault, pageName,
                parentHierarchy == null ? null : parentHierarchy.PageName,
                parentHierarchy == null ? null : parentHierarchy.FieldName,
                filters, onRelatedPage, favoriteName);
        }

        public void Add (string name, bool isDefault, string pageName, string parentPageName, string parentFieldName, List<ListFilterCriteria> filters, bool onRelatedPage, string favoriteName)
        {
            // Names must be unique within the scope made up of page, parent page and field,
            // related-page flag and favorite name.
            if (Get (name, pageName, parentPageName, parentFieldName, onRelatedPage, favoriteName) != null) {
                throw new AlreadyExistsException ();
            }

            if (isDefault) {
                // When the new filter is the default, every other filter in the scope loses that
                // flag first.
                foreach (var savedFilter in Get (pageName, parentPageName, parentFieldName, onRelatedPage, favoriteName)) {
                    savedFilter.IsDefault = false;
                }
            }
        
            var newSavedFilter = new SavedFilter ();
            newSavedFilter.Name = name;
            newSavedFilter.IsDefault = isDefault;
            newSavedFilter.PageName = pageName;
            newSavedFilter.ParentPageName = parentPageName == null ? string.Empty : parentPageName;
            newSavedFilter.ParentFieldName = parentFieldName == null ? string.Empty : parentFieldName;
            // The criteria are copied, so later changes the caller makes to its list do not reach
            // the stored filter.
            newSavedFilter.ConfiguredFilters = filters.Select (f => f.Copy ()).ToList ();
            newSavedFilter.OnRelatedPage = onRelatedPage;
            newSavedFilter.FavoriteName = favoriteName;
            _SavedFilters.Add (newSavedFilter);
            Save ();
        }

        public void Update (string name, bool isDefault, string pageName, ChangeLogHierarchyItem parentHierarchy, List<ListFilterCriteria> filters, bool onRelatedPage, string favoriteName)
        {
            Update (name, isDefault, pageName,
                parentHierarchy == null ? null : parentHierarchy.PageName,
                parentHierarchy == null ? null : parentHierarchy.FieldName,
                filters, onRelatedPage, favoriteName);
        }

        public void Update (string name, bool isDefault, string pageName, string parentPageName, string parentFieldName, List<ListFilterCriteria> filters, bool onRelatedPage, string favoriteName)
        {
            // A filter with this name must already exist in the scope, because its fields are set
            // without a null check.
            var newFilters = filters.Select (f => f.Copy ()).ToList ();
            var savedFilter = Get (name, pageName, parentPageName, parentFieldName, onRelatedPage, favoriteName);

            if (isDefault) {
                // Defaults are cleared before this filter's flag is set, so the updated filter
                // ends up as the only default when isDefault is true.
                foreach (var savedFilter2 in Get (pageName, parentPageName, parentFieldName, onRelatedPage, favoriteName)) {
                    savedFilter2.IsDefault = false;
                }
            }
            savedFilter.IsDefault = isDefault;
            savedFilter.ConfiguredFilters = newFilters;

            Save ();
        }

        public void Remove (string name, string pageName, string parentPageName, string parentFieldName, bool onRelatedPage, string favoriteName)
        {
            var savedFilter = Get (name, pageName, parentPageName, parentFieldName, onRelatedPage, favoriteName);
            // Removing a name that does not exist does nothing and skips the save.
            if (savedFilter == null) {
                return;
            }

            _SavedFilters.Remove (savedFilter);
            Save ();
        }

        private void AddOwnFilter (List<SavedFilter> filterItems)
        {
            Page currentPage = null;
            foreach (var filterItem in filterItems) {
                // A filter is processed when OwnFilterSet is true or when any of its criteria is
                // marked IsOwn. All others are skipped.
                if (!filterItem.OwnFilterSet.HasValue || !filterItem.OwnFilterSet.Value) {
                    if (filterItem.ConfiguredFilters == null || !filterItem.ConfiguredFilters.Any (cf => cf.IsOwn)) {
                        continue;
                    }
                }

                if (currentPage == null) {
                    currentPage = SessionManager.Instance.Configuration.GetPageByName (filterItem.PageName);
                }
                if (filterItem.ConfiguredFilters == null) {
                    filterItem.ConfiguredFilters = new List<ListFilterCriteria>();
                }
                // The criteria list is changed in place on the stored SavedFilter objects.
                // _ForceReplaceOwnFilter controls whether existing own criteria are replaced.
                OwnFilterHelper.AddOwnCriteria (filterItem.ConfiguredFilters, currentPage, _ForceReplaceOwnFilter, ListFilterType.ConfiguredSingle);
            }
        }

        private static bool AreStringsEqual (string s1, string s2)
        {
            if (string.IsNullOrEmpty (s1) && string.IsNullOrEmpty (s2)) {
                return true;
            }
            // At this point at least one string is non-empty, so the strings must be equal and
            // non-null to match.
            if (s1 != null && s2 != null && s1 == s2) {
                return true;
            }
            return false;
        }

        public void Clear (string pageName, ChangeLogHierarchyItem parentHierarchy, bool onRelatedPage, string favoriteName)
        {
            Clear (pageName,
                parentHierarchy == null ? null : parentHierarchy.PageName,
                parentHierarchy == null ? null : parentHierarchy.FieldName,
                onRelatedPage, favoriteName);
        }

        private void Clear (string pageName, string parentPageName, string parentFieldName, bool onRelatedPage, string favoriteName)
        {
            // Get returns a new list, so removing entries from _SavedFilters while iterating over
            // it is allowed.
            foreach (var savedFilter in Get (pageName, parentPageName, parentFieldName, onRelatedPage, favoriteName)) {
                _SavedFilters.Remove (savedFilter);
            }
            
            Save ();
        }
    }

    public class LastUsedFilterOptionManager : SavedFiltersManager
    {
        public LastUsedFilterOptionManager () : base ("LastUsedFilterOptionConfiguredBy", "_MN_LastUsedFilterOption.xml")
        {
            _ForceReplaceOwnFilter = false;
        }
    }
}
