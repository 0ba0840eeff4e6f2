/*
 * Turns the result rows of a page query into DataItem objects with one value slot per field of the
 * page. The two public Parse overloads differ only in how the SOAP body is read. The private
 * overload walks the rows, and ParseItem maps each child element to a field by its local name.
 * Rows without a Key element are dropped, and a failure while walking rows is rethrown as a plain
 * Exception carrying the configuration-mismatch text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Resources.Strings;

namespace AldeLin.WebService.Parser
{
    /// <summary>
    /// Reads Web Service resultset and fills Card entity.
    /// </summary>
    public static class DataParser
    {
        public const string TAG_DATA_KEY = "Key";

        public static IList<DataItem> Parse(StreamReader reader, Page page, bool ignoreKey = false)
        {
            XElement body = ParserBase.ParseBody(reader);
            return Parse(page, ignoreKey, body);
        }

        public static IList<DataItem> Parse(string soap, Page page, bool ignoreKey = false)
        {
            XElement body = ParserBase.ParseBody(soap);
            return Parse(page, ignoreKey, body);
        }
        private static IList<DataItem> Parse(Page page, bool ignoreKey, XElement body)
        {
            var dataItems = new List<DataItem>();
            try
            {
                foreach (XElement item in ParserBase.GetResultElements(page.Name, body))
                {
                    DataItem dataItem = ParseItem(item, page, ignoreKey);

                    if (dataItem != null)
                    {
                        dataItems.Add(dataItem);
                    }
                }
                return dataItems;
            }
            catch (Exception ex)
            {
                // The message joins the localized mismatch text and the inner message with a blank
                // line, and the original exception is kept as the inner one.
                throw new Exception(string.Format("{0}\n\n{1}", Strings.ERROR_CONFIGURATION_MISMATCH, ex.Message), ex);
            }
        }

        public static DataItem ParseItem(XElement item, Page page, bool ignoreKey)
        {
            var keyElement = item.Element(XName.Get(TAG_DATA_KEY, ParserBase.GetPageXMLNamespace(page.Name)));
            if (keyElement != null && keyElement.Value != null)
            {
                // The key becomes an empty string when ignoreKey is set, and the value array is
                // sized to the page's field count.
                var row = new DataItem(ignoreKey ? string.Empty : keyElement.Value, page.Fields.Count);

                foreach (XElement fieldItem in item.Elements())
                {
                    //check that there is no keyword "Key" in the element name
                    //because this was not taken into account when page used in merge.
                    if (fieldItem.Name.LocalName != TAG_DATA_KEY)
                    {
                        // Elements are matched by local name only, so an element whose name is not
                        // a field of the page is skipped, and each match is stored at that field's
                        // Index.
                        var field = page.GetFieldByName(fieldItem.Name.LocalName);
                        if (field != null)
                        {
                            row.Values[field.Index] = fieldItem.Value;
                        }
                    }
                }
                return row;
            }
            //ERROR: Parsing failed
            return null;
        }
    }
}
