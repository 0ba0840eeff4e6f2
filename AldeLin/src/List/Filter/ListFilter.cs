/*
 * Holds the two criteria lists of a list filter. The predefined list keeps at most one entry per
 * field name, while the configured list may hold several for the same field. Criteria can be read
 * as the live lists, as new combined lists, as deep copies made with Copy, or cast to
 * FilterCriteria. Clone builds a new filter from deep copies, so the two filters share no criteria
 * objects.
 */
using System.Collections.Generic;
using System.Linq;
using AldeLin.Card.FieldValues;
using AldeLin.Model;
using AldeLin.Model.Configuration;

namespace AldeLin.List.Filter
{
    /// <summary>
    /// The criteria of a list: predefined ones, which the user cannot change, and configured ones
    /// set by the user. The lists given to the constructor are copied, their criteria are not.
    /// </summary>
    public class ListFilter
    {
        private readonly List<ListFilterCriteria> _Predefined;
        private readonly List<ListFilterCriteria> _Configured;

        public ListFilter() : this(null, null) { }
        public ListFilter(IList<ListFilterCriteria> predefined) : this(predefined, null) { }
        public ListFilter(IList<ListFilterCriteria> predefined, IList<ListFilterCriteria> configured)
        {
            _Predefined = predefined == null ? new List<ListFilterCriteria>() : new List<ListFilterCriteria>(predefined);
            _Configured = configured == null ? new List<ListFilterCriteria>() : new List<ListFilterCriteria>(configured);
        }

        /// <summary>
        /// Predefined and Configured return the internal lists, so changes made through them skip
        /// the one-per-field rule of AddPredefined.
        /// </summary>
        public IList<ListFilterCriteria> Predefined { get { return _Predefined; } }
        public IList<ListFilterCriteria> Configured { get { return _Configured; } }
        /// <summary>
        /// All builds a new list on every read, predefined first and then configured; adding to it
        /// does not change the filter.
        /// </summary>
        public IList<ListFilterCriteria> All { get { return _Predefined.Concat(_Configured).ToList(); } }

        /// <summary>
        /// The Copies properties call Copy on every criteria, so editing the result leaves this
        /// filter's criteria untouched.
        /// </summary>
        public List<ListFilterCriteria> PredefinedCopies { get { return _Predefined.Select(f => f.Copy()).ToList(); } }
        public List<ListFilterCriteria> ConfiguredCopies { get { return _Configured.Select(f => f.Copy()).ToList(); } }

        /// <summary>
        /// The Real lists are new lists holding the same criteria objects cast to FilterCriteria.
        /// </summary>
        public IList<FilterCriteria> RealPredefined { get { return _Predefined.Cast<FilterCriteria>().ToList(); } }
        public IList<FilterCriteria> RealConfigured { get { return _Configured.Cast<FilterCriteria>().ToList(); } }
        public IList<FilterCriteria> RealPredefinedCopies { get { return PredefinedCopies.Cast<FilterCriteria>().ToList(); } }
        public IList<FilterCriteria> RealConfiguredCopies { get { return ConfiguredCopies.Cast<FilterCriteria>().ToList(); } }

        public bool IsPredefinedSet { get { return _Predefined.Count > 0; } }
        public bool IsOwnInConfigured { get { return _Configured.Any(f => f.IsOwn); } }

        /// <summary>
        /// With ignoreOwn, own criteria (shown by their own toolbar icon) do not count.
        /// </summary>
        public bool IsConfiguredSet(bool ignoreOwn)
        {
            // Example: if Configured holds only own criteria, IsConfiguredSet(true) is false and
            // IsConfiguredSet(false) is true; an empty list gives false for both.
            return _Configured.Any(f => !ignoreOwn || !f.IsOwn);
        }

        public bool IsOwnInPredefined(string fieldName)
        {
            // True for any predefined criteria of the field, whatever its IsOwn value.
            return GetPredefined(fieldName) != null;
        }

        public ListFilterCriteria GetPredefined(string fieldName)
        {
            return _Predefined.FirstOrDefault(f => f.Field.Name == fieldName);
        }

        public ListFilterCriteria GetConfigured(string fieldName)
        {
            // Returns the first configured criteria for the field, or null; others for the same
            // field are not reported.
            return _Configured.FirstOrDefault(f => f.Field.Name == fieldName);
        }

        public ListFilterCriteria GetOwnInConfiguredNotGrouped(string fieldName)
        {
            return _Configured.FirstOrDefault(f => f.Field.Name == fieldName && f.IsOwn && !f.IsGrouped);
        }

        /// <summary>
        /// A page predefined filter, marked as such.
        /// </summary>
        public void AddPredefined(Field field, IFieldValue fieldValue, FilterSearchType searchType)
        {
            AddPredefined(new ListFilterCriteria(field, fieldValue, searchType, ListFilterType.Predefined, false, true));
        }

        public void AddPredefined(Field field, IFieldValue fieldValue, FilterSearchType searchType, bool fromConfigured, bool isOwn)
        {
            AddPredefined(new ListFilterCriteria(field, fieldValue, searchType,
                fromConfigured ? ListFilterType.PredefinedFromConfigured : ListFilterType.Predefined, isOwn));
        }

        public void AddPredefined(IList<ListFilterCriteria> criterias)
        {
            foreach (var criteria in criterias)
            {
                AddPredefined(criteria);
            }
        }

        /// <summary>
        /// A field has one predefined criteria at most: the new one replaces an existing one.
        /// </summary>
        private void AddPredefined(ListFilterCriteria criteria)
        {
            _Predefined.RemoveAll(f => f.Field.Name == criteria.Field.Name);
            _Predefined.Add(criteria);
        }

        public void AddConfigured(Field field, IFieldValue fieldValue, FilterSearchType searchType, bool isGrouped, bool isOwn)
        {
            // Unlike AddPredefined, nothing is removed first, so the same field can appear several
            // times in Configured.
            _Configured.Add(new ListFilterCriteria(field, fieldValue, searchType,
                isGrouped ? ListFilterType.ConfiguredGrouped : ListFilterType.ConfiguredSingle, isOwn));
        }

        /// <summary>
        /// Removes the configured criteria of the field whose own flag equals isOwn.
        /// </summary>
        public void RemoveConfigured(string fieldName, bool isOwn)
        {
            // Example: RemoveConfigured("X", true) removes X's own criteria and keeps X's other
            // criteria.
            _Configured.RemoveAll(f => f.Field.Name == fieldName && f.IsOwn == isOwn);
        }

        public ListFilter Clone()
        {
            return new ListFilter(PredefinedCopies, ConfiguredCopies);
        }
    }
}
