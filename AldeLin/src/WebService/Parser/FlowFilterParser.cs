/*
 * Reads the flow-filter entries from a configuration body into FlowFilterItem objects. Every child
 * of the FlowFilters element is treated as one entry, and its page name, field name and filter
 * text are read in one fixed namespace. A body without FlowFilters yields an empty list; any
 * exception, including one from a null body, is wrapped in InvalidSOAPException.
 */
using System;
using System.Collections.Generic;
using AldeLin.Model.Configuration;
using System.Xml.Linq;
using AldeLin.WebService.Exceptions;

namespace AldeLin.WebService.Parser
{
    public class FlowFilterParser
    {
        private static string TAG_FLOW_FILTERS = "FlowFilters";
        private static string TAG_PAGE_NAME = "PageName";
        private static string TAG_FIELD_NAME = "FieldName";
        private static string TAG_VALUE = "FilterText";
        /// <summary>
        /// All elements, container and children alike, must be in this namespace; elements in any
        /// other namespace are treated as absent.
        /// </summary>
        private static string NAMESPACE = "urn:microsoft-dynamics-nav/xmlports/AldeLinInitConfig";

        public static IList<FlowFilterItem> Parse(XElement soap)
        {
            List<FlowFilterItem> list = new List<FlowFilterItem>();
            try
            {
                XElement elem = soap.Element(XName.Get(TAG_FLOW_FILTERS, NAMESPACE));
                if (elem == null)
                {
                    return list;
                }
                // Children are taken whatever their element name; a missing PageName, FieldName or
                // FilterText gives null for that property.
                foreach (XElement item in elem.Elements())
                {
                    string pageName = (string)item.Element(XName.Get(TAG_PAGE_NAME, NAMESPACE));
                    string fieldName = (string)item.Element(XName.Get(TAG_FIELD_NAME, NAMESPACE));
                    string value = (string)item.Element(XName.Get(TAG_VALUE, NAMESPACE));
                    // The filter text is used as is for both the real and the visible value.
                    list.Add(new FlowFilterItem()
                    {
                        PageName = pageName,
                        FieldName = fieldName,
                        RealValue = value,
                        VisibleValue = value,
                    });
                }
                return list;
            }
            catch (Exception ex)
            {
                throw new InvalidSOAPException(ex);
            }
        }

    }
}
