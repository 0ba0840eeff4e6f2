using AldeLin.Card.FieldValues;
using AldeLin.List.Filter;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using System.Collections.Generic;
namespace AldeLin.Utils
{
    /// <summary>
    /// Used for adding predefiend filter criteria based user information
    /// </summary>
    public static class OwnFilterHelper
    {
        /// <summary>
        /// Add a predefined criteria if not a predefiend filter criteria already exist for user info in possible fields
        /// </summary>
        public static void AddOwnCriteria(
            IList<ListFilterCriteria> filters, Page page, bool forceReplace, ListFilterType type = ListFilterType.ConfiguredSingle)
        {
            // Does nothing when the page has no field that can take user information.
            Field ownField;
            IFieldValue ownValue;
            GetOwnFieldAndValue(page, out ownField, out ownValue);
            if (ownField == null)
            {
                return;
            }

            foreach (ListFilterCriteria filter in filters)
            {
                // An existing criteria matches on the field name or on its own flag. Without
                // forceReplace any match leaves the list unchanged. With it, only the first match
                // is replaced, and the new criteria goes at the end.
                if (filter.Field.Name == ownField.Name || filter.IsOwn)
                {
                    // if user info captured, there's an overlap. Thus if a filter is already set on the field we replace it. Otherwise full collision
                    if (forceReplace)
                    {
                        filters.Remove(filter);
                        // The list was just modified, so the loop must stop before enumerating
                        // again.
                        break;
                    }
                    else
                    {
                        return;
                    }
                }
            }

            filters.Add(new ListFilterCriteria(ownField, ownValue, type, true));
        }
        
        /// <summary>
        /// Add a predefined criteria if not a predefiend filter criteria already exist for user info in possible fields
        /// </summary>
        public static void AddOwnCriteria(ListFilter filter, Page page, ListFilterType type = ListFilterType.ConfiguredSingle)
        {
            Field ownField = null;
            IFieldValue ownValue = null;
            GetOwnFieldAndValue(page, out ownField, out ownValue);

            if (ownField == null)
            {
                return;
            }
            // Only Predefined and PredefinedFromConfigured go to the predefined set; every other
            // type goes to the configured set. Only ConfiguredGrouped is marked as grouped.
            if (type == ListFilterType.Predefined || type == ListFilterType.PredefinedFromConfigured)
            {
                // Set a user own predefined resultfilter criteria only if there's no existing criteria set by the user defining source for this page
                if (filter.GetPredefined(ownField.Name) != null)
                {
                    return;
                }
                filter.AddPredefined(ownField, ownValue, FilterSearchType.Equal, true,
                    type == ListFilterType.PredefinedFromConfigured);
            }
            else
            {

                // Set a user own configured resultfilter criteria only if there's no existing criteria set by the user defining source for this page
                if (filter.GetConfigured(ownField.Name) != null)
                {
                    return;
                }
                filter.AddConfigured(ownField, ownValue, FilterSearchType.Equal, 
                    type == ListFilterType.ConfiguredGrouped, true);
            }

        }


        /// <summary>
        /// Returns the first field on the page that possibly can hold user information and its value based on the current user
        /// </summary>
        /// <param name="page">Configured page</param>
        /// <param name="ownField">Configured field that possibly can hold user information</param>
        /// <param name="ownValue">The value (based on the current user) to be set on the field</param>
        public static void GetOwnFieldAndValue(Page page, out Field ownField, out IFieldValue ownValue)
        {
            ownField = null;
            ownValue = null;
            string userInfoValue;
            // The first field in page order with a non-empty user value wins. Both outputs stay
            // null when no field qualifies.
            foreach (var field in page.Fields)
            {
                userInfoValue = GetUserInfoValue(field);
                if (!string.IsNullOrEmpty(userInfoValue))
                {
                    ownField = field;
                    ownValue = FieldValueFactory.Create(field);
                    ownValue.SetReal(userInfoValue, false);
                    return;
                }
            }
        }


        /// <summary>
        /// Returns true if a field specifies that it can hold user specific information and if the requested user information is 
        /// not empty i.e the field can be caught into the filter.
        /// </summary>
        /// <param name="field">Configured field to be validated</param>
        public static bool IsOwnField(Field field)
        {
            return !string.IsNullOrEmpty(GetUserInfoValue(field));
        }

        private static string GetUserInfoValue(Field field)
        {
            // On the portal only CustomerNo fields qualify, and the value comes from the platform,
            // not from the session.
            if (MNPlatform.Inst.PlatformType == MNPlatformType.Portal)
            {
                if (field.MobileType == MobileType.CustomerNo)
                {
                    return MNPlatform.Inst.PlatformBehavior.PortalOwnFieldValue;
                }
                return null;
            }

            // Search the user infos for a key matching the field's mobile type
            foreach (var kvp in SessionManager.Instance.UserInfos)
            {
                // Exact, case-sensitive match of the field's mobile type text against the session
                // keys.
                if (field.MobileTypeText == kvp.Key)
                {

                    return kvp.Value;
                }
            }

            return null;
        }

    }
}
