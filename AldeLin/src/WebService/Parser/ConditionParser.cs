/*
 * Reads AldeLinCondition result rows from a SOAP body and builds one AldeLinCondition per row.
 * Each takes its page name, field names, filter type and value, and relation number from elements
 * in the page's own XML namespace. The first Parse overload does the same work and discards the
 * parsed document that the second returns through its out parameter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using AldeLin.Model.AldeLinConfiguration;
using AldeLin.WebService.Exceptions;

namespace AldeLin.WebService.Parser
{
    /// <summary>
    /// Turns AldeLinCondition result rows into filter conditions.
    /// </summary>
    public static class ConditionParser
    {
        //Page Name
        const string TAG_FILTERS_PAGE = "PageName";
        const string TAG_FILTERS_FIELD = @"FieldName";
        const string TAG_SRC_FIELD_NAME = "SourceFieldName";
        const string TAG_FILTER_TYPE = @"FilterType";
        const string TAG_FILTER_VALUE = @"FilterValue";
        const string TAG_FILTER_RELATION_NO = "Relation_No";

        public static List<AldeLinCondition> Parse(StreamReader streamReader)
        {
            XDocument returnDoc;

            return Parse(streamReader, out returnDoc);
        }

        public static List<AldeLinCondition> Parse(StreamReader reader, out XDocument xDoc)
        {
            var aldeLinconditions = new List<AldeLinCondition>();
            // ParseBody runs before the try block, so a malformed response surfaces with its own
            // exception rather than as InvalidSOAPException.
            XElement body = ParserBase.ParseBody(reader, out xDoc);

            try
            {
                foreach (XElement item in ParserBase.GetResultElements("AldeLinCondition", body))
                {
                    // The page name passed here selects the namespace that ParseCondition
                    // searches, so it must match the name given to GetResultElements.
                    AldeLinCondition aldeLincondition = ParseCondition(item, "AldeLinCondition");

                    if (aldeLincondition != null)
                    {
                        aldeLinconditions.Add(aldeLincondition);
                    }
                }
                return aldeLinconditions;
            }
            catch (Exception ex)
            {
                throw new InvalidSOAPException(ex);
            }
        }

        public static AldeLinCondition ParseCondition(XElement item, string pageName)
        {
            string xmlNamespace = ParserBase.GetPageXMLNamespace(pageName);

            var aldeLinCondition = new AldeLinCondition
            {
                PageName = (string)item.Element(XName.Get(TAG_FILTERS_PAGE, xmlNamespace)),
                FieldName = (string)item.Element(XName.Get(TAG_FILTERS_FIELD, xmlNamespace)),
                SourceFieldName = (string)item.Element(XName.Get(TAG_SRC_FIELD_NAME, xmlNamespace)),
                FilterType = (string)item.Element(XName.Get(TAG_FILTER_TYPE, xmlNamespace)),
                FilterValue = (string)item.Element(XName.Get(TAG_FILTER_VALUE, xmlNamespace)),
                RelationNo = (int?)item.Element(XName.Get(TAG_FILTER_RELATION_NO, xmlNamespace))
            };

            return aldeLinCondition;
        }
    }
}
