/*
 * Builds a dictionary of number series keyed by page name from the NoSeries element of the
 * init-config response. When that element is absent, an empty dictionary is returned.
 */
namespace AldeLin.WebService.Parser
{
    using AldeLin.Model.Configuration;
    using AldeLin.WebService.Exceptions;
    using System;
    using System.Collections.Generic;
    using System.Xml.Linq;

    public class NoSeriesParser
    {
        private static string NAMESPACE = "urn:microsoft-dynamics-nav/xmlports/AldeLinInitConfig";
        private static string TAG_NO_SERIES = "NoSeries";
        private static string TAG_PAGE_NAME = "PageName";
        private static string TAG_FILE_NAME = "FieldName";
        private static string TAG_LAST_USED = "LastUsed";
        private static string TAG_INCREMENT = "Increment";

        public static IDictionary<string, NoSeries> Parse(XElement soap)
        {
            Dictionary<string, NoSeries> noSeries = new Dictionary<string, NoSeries>();

            try
            {
                XElement xmlNoSeries = soap.Element(XName.Get(TAG_NO_SERIES, NAMESPACE));
                if (xmlNoSeries == null)
                {
                    return noSeries;
                }

                // Each child is read as one series, whatever its element name.
                foreach (XElement item in xmlNoSeries.Elements())
                {
                    string pageName = (string)item.Element(XName.Get(TAG_PAGE_NAME, NAMESPACE));
                    string fileName = (string)item.Element(XName.Get(TAG_FILE_NAME, NAMESPACE));
                    string lastUsed = (string)item.Element(XName.Get(TAG_LAST_USED, NAMESPACE));
                    // Increment is required: a missing or non-integer value throws, and the whole
                    // parse fails as an InvalidSOAPException.
                    int increment = (int)item.Element(XName.Get(TAG_INCREMENT, NAMESPACE));

                    // Assigning through the indexer means a repeated page name keeps the last
                    // entry; a missing PageName gives a null key, which makes the indexer throw.
                    noSeries[pageName] = new NoSeries { PageName = pageName, FieldName = fileName, Last = lastUsed, Increment = increment };
                }

                return noSeries;
            }
            catch (Exception ex)
            {
                throw new InvalidSOAPException(ex);
            }
        }
    }


}
