/*
 * Builds the parameter values and statement identifiers used for card database queries. Filter
 * criteria become BindableValue lists: one value per criterion, or, when a criterion's value holds
 * operators, one value per value part of its processed expression. Statement ids come from
 * formatting a page name into a template and then appending one segment for each key field.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AldeLin.Card;
using AldeLin.Card.FieldValues;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Offline;

#endregion

namespace AldeLin.Database
{
    public class CardDbManagerHelper
    {
        /// <summary>
        /// Predefined filters are handled before configured ones, and each entry's flag records
        /// which list it came from. Values are appended in that filter order, and filters whose
        /// field value is null are skipped.
        /// </summary>
        public void CollectFilterValues(Page page, IList<FilterCriteria> predefinedFilters, IList<FilterCriteria> configuredFilters, out List<BindableValue> values)
        {
            values = new List<BindableValue>();

            if (predefinedFilters == null && configuredFilters == null)
                return;

            var filters = new List<KeyValuePair<FilterCriteria, bool>>();

            if (predefinedFilters != null)
            {
                filters.AddRange(predefinedFilters.Select(f => new KeyValuePair<FilterCriteria, bool>(f, true)));
            }

            if (configuredFilters != null)
            {
                filters.AddRange(configuredFilters.Select(f => new KeyValuePair<FilterCriteria, bool>(f, false)));
            }

            foreach (KeyValuePair<FilterCriteria, bool> filterStateKV in filters)
            {
                var filter = filterStateKV.Key;
                if (filter.FieldValue.IsNull)
                    continue;
                
                var field = page.GetFieldByName(filter.Field.Name);
                // Option, date/time, text/code and numeric fields get one value per expression
                // part when the filter holds operators, and one value for the whole filter
                // otherwise. Booleans always get one value for the whole filter, and fields of any
                // other kind add nothing.
                if (field.IsOption)
                {
                    if (!AddExpressionValues(filter, field, values))
                        values.Add(new BindableValue(field, filter));
                }
                else if (field.IsDate || field.IsDateTime || field.IsTime)
                {
                    if (!AddExpressionValues(filter, field, values))
                        values.Add(new BindableValue(field, filter));
                }
                else if (field.IsText || field.IsCode)
                {
                    if (!AddExpressionValues(filter, field, values))
                    {
                        values.Add(new BindableValue(field, filter));
                    }
                }
                else if (field.IsInteger || field.IsDecimal)
                {
                    if (!AddExpressionValues(filter, field, values))
                        values.Add(new BindableValue(field, filter));
                }
                else if (field.IsBoolean)
                {
                    values.Add(new BindableValue(field, filter));
                }
            }


        }


        /// <summary>
        /// Escapes _ and % with a backslash so they are matched literally, then adds percent
        /// wildcards. BeginMatch turns "a_b" into "a\_b%%" and AnyMatch turns it into "%%a\_b%%";
        /// any other search type returns the text unchanged and unescaped.
        /// </summary>
        public static string AddTextFilterPrefixesToCriteria(string criteria, FilterSearchType searchType)
        {
            switch (searchType)
            {
                case FilterSearchType.BeginMatch:
                    return String.Format("{0}%%", criteria.Replace(@"_", @"\_").Replace(@"%", @"\%"));                    
                case FilterSearchType.AnyMatch:
                    return String.Format("%%{0}%%", criteria.Replace(@"_", @"\_").Replace(@"%", @"\%"));
                default:
                    return criteria;
            }
        }

        /// <summary>
        /// Returns false when the value has no operator, so the caller adds the whole filter
        /// instead. Otherwise it adds a value only for parts of type Value, each carrying the
        /// filter's search type, and returns true even if none was added, so the caller adds
        /// nothing more.
        /// </summary>
        static bool AddExpressionValues(FilterCriteria filter, Field field, List<BindableValue> values)
        {
            if (!filter.FieldValue.ContainsOperator)
                return false;

            foreach (IExpressionPart exp in filter.FieldValue.ExpressionProcessed)
            {
                if (exp.Type == ExpressionPartType.Value)
                    values.Add(new BindableValue(field, exp.FieldValue, filter.SearchType));
            }
            
            return true;
        }

        /// <summary>
        /// Collects the deletion keys into map of values and parameters
        /// 
        /// </summary>
        /// <param name="page">the page</param>
        /// <param name="keyFilters">the filters containing values of key fields</param>
        /// <param name="values">key values for SQL parameters binding</param>
        public static void CollectDeletionKeysForBinding(Page page, IList<FilterCriteria> keyFilters, out List<BindableValue> values)
        {
            values = new List<BindableValue>();

            // Adds one value per key filter, in the filters' order, each bound to the page field
            // of the same name.
            foreach (var filter in keyFilters)
            {
                var field = page.GetFieldByName(filter.Field.Name);
                values.Add(new BindableValue(field, filter));
            }
        }


        /// <summary>
        /// Each modification becomes a criterion that matches its field name against its new value.
        /// </summary>
        public static IList<FilterCriteriaCommon> ConvertModificationsToFilter(IEnumerable<ChangeLogModifiedValue> modifications)
        {
            return modifications.Select(m => new FilterCriteriaCommon(m.FieldName, m.NewValue)).ToList();
        }

        /// <summary>
        /// get statement ID by page
        /// </summary>
        /// <param name="statementIdTemplate">eg.: CardPage_{0}_SelectCards</param>
        /// <param name="page">eg.: Item Card</param>
        /// <returns>CardPage_Item Card_SelectCards</returns>
        public static string GetStatementIdByPage(string statementIdTemplate, Page page)
        {
            return String.Format(statementIdTemplate, page.Name);
        }

        /// <summary>
        /// Formats the page name into the template, then appends the key-field segments to the
        /// result.
        /// </summary>
        public static string GetStatementIdByPageAndDataItem(string statementIdTemplate, Page page, DataItem dataItem)
        {
            return GetStatementIdByDataItem(GetStatementIdByPage(statementIdTemplate, page), page, dataItem);
        }

        /// <summary>
        /// Only the first Math.Min(values length, field count) page fields are checked, and each
        /// key field among them appends _Name_Value. For example, prefix "P" with key fields No and
        /// Code gives "P_No_Value_Code_Value". The contents of the data item's values are never
        /// read.
        /// </summary>
        public static string GetStatementIdByDataItem(string statementIdPrefix, Page page, DataItem dataItem)
        {
            var statementId = new StringBuilder(statementIdPrefix);
            for (int i = 0; i < Math.Min(dataItem.Values.Length, page.Fields.Count); i++)
            {
                Field field = page.Fields[i];
                if (field.IsKeyField)
                {
                    statementId.AppendFormat("_{0}_Value", field.Name);
                }
            }
            return statementId.ToString();
        }
    }
}
