using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Card.FieldValues;
using AldeLin.List;

namespace AldeLin.Utils.ValueFormatter
{
    /// <summary>
    /// Egy mezõ kódja alapján megkeresi hozzá tartozó leíró mezõk értékét
    /// </summary>
    public static class VisibleValueFormatter
    {
        /// <summary>
        /// Egy mezõ kódja alapján megkeresi hozzá tartozó leíró mezõk értékét
        /// </summary>
        /// <param name="value">A kódmezõ értéke</param>
        /// <param name="relation">A kódmezõvel kapcsolatban megadott relation objektum</param>
        /// <param name="filters">Szûrõ lista a leíró mezõ keresésekor használt pg meghívásához</param>
        /// <returns>a leíró mezõ értkét tartalmazó objektum, ha nem találja, akkor a kódot tartalmazó visszatérési objektum az eredeti érték</returns>
        public static IFieldValue GetLookupValue(IFieldValue value, Relation relation, IList<FilterCriteria> filters)
        {
			// Without separate code and description fields there is nothing to look up, so the raw
			// value is copied into a value typed by the code field.
			if (relation.RelatedPgCodeField == null || relation.RelatedPgDescField == null || relation.RelatedPgCodeField.Name == relation.RelatedPgDescField.Name)
			{
				var fieldValue = FieldValueFactory.Create(relation.RelatedPgCodeField);
				fieldValue.SetReal(value.GetReal(), value.ContainsOperator);
				return fieldValue;
			}

            try
            {
                Page page = relation.RelatedPage;
                List<FilterCriteria> filter = new List<FilterCriteria>();
                filter.Add(new FilterCriteria(relation.RelatedPgCodeField, value));

				Data data;
				// Offline pages are read from local data and online pages are downloaded; both use
				// the caller's filters plus a filter on the code value.
				if (page.IsOffline)
				{
					data = new DataDownloader().LoadData(page, filters, filter, true, null, null);
				}
				else
				{
					data = new DataDownloader().DownloadData(page, filters, filter);
				}

                // Looks the row up by key again, because the filtered result may hold several rows
                // or none.
                DataItem item = data.GetDataItemByKey(value.GetReal(), relation.RelatedPgCodeField.Index);
                if (item == null)
                {
                    // On a missing row the original code value is returned, so callers always get
                    // a displayable value.
                    return value;
                }

                IFieldValue retVal = FieldValueFactory.Create(relation.RelatedPgDescField);
                retVal.SetReal(item.Values[relation.RelatedPgDescField.Index], false);
                return retVal;
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
                return value;
            }
        }
    }
}
