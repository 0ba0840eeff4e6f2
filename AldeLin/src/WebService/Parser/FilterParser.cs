/*
 * Turns a SOAP response into a list of AldeLinFilter objects, one per result record. The flow is
 * the same as for fields: ParseBody gets the body, each "AldeLinFilter" result element is mapped
 * by ParseFilter, and failures during mapping are wrapped in InvalidSOAPException. ConditionParser
 * supplies the condition part of each filter; only the destination field and comparison type are
 * read here.
 */
using System;
using System.Collections.Generic;
using AldeLin.Utils;
using System.Xml.Linq;
using System.IO;
using AldeLin.WebService.Exceptions;
using AldeLin.Model.AldeLinConfiguration;

namespace AldeLin.WebService.Parser
{
    /// <summary>
    /// Maps each AldeLinFilter record to a filter whose condition part comes from
    /// ConditionParser.
    /// </summary>
    public static class FilterParser
    {
        #region constants

        private const string TAG_DST_FIELD_NAME = "DestFieldName";
        /// <summary>
        /// Read into ComparisonType as raw text.
        /// </summary>
        private const string TAG_COMPARISON_FIELD_NAME = "Filter_Comparison_Type";

        #endregion

        // public functions
        #region public functions

        public static List<AldeLinFilter> Parse(StreamReader streamReader)
        {
            XDocument resDoc;
            // The parsed document is discarded for callers of this overload.
            return Parse(streamReader, out resDoc);
        }

        public static List<AldeLinFilter> Parse(StreamReader reader, out XDocument xDoc)
        {
            List<AldeLinFilter> list = new List<AldeLinFilter>();
            // ParseBody runs outside the try, so its failures are not wrapped.
            XElement soap = ParserBase.ParseBody(reader, out xDoc);
            try
            {
                foreach (XElement item in ParserBase.GetResultElements("AldeLinFilter", soap))
                {
                    AldeLinFilter filter = ParseFilter(item);
                    if (filter != null)
                    {
                        list.Add(filter);
                    }
                }
                return list;
            }
            catch (Exception ex)
            {
                throw new InvalidSOAPException(ex);
            }
        }

        #endregion

        // static funtions
        #region static funtions

        private static AldeLinFilter ParseFilter(XElement item)
        {
            string pageNamespace = ParserBase.GetPageXMLNamespace("AldeLinFilter");

            // ConditionParser reads the shared condition elements of the same record; its
            // exceptions are wrapped too, so one bad record fails the whole list.
            AldeLinFilter filter = new AldeLinFilter(ConditionParser.ParseCondition(item, "AldeLinFilter"))
            {
                DestFieldName = (string)item.Element(XName.Get(TAG_DST_FIELD_NAME, pageNamespace)),
                ComparisonType = (string)item.Element(XName.Get(TAG_COMPARISON_FIELD_NAME, pageNamespace)),
            };
            return filter;
        }

        #endregion
    }
}
