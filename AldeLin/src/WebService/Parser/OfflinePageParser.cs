/*
 * Turns each child of the given element into an OfflinePageInfo keyed by its PageName, with the
 * last-modified time, the record count and the page-level sync flag. Children without a page name
 * are skipped, and any failure becomes an InvalidSOAPException.
 */
namespace AldeLin.WebService.Parser
{
    using AldeLin.Card.FieldValues;
    using AldeLin.Model.Configuration;
    using AldeLin.WebService.Exceptions;
    using System;
    using System.Collections.Generic;
    using System.Xml.Linq;

    public static class OfflinePageParser
    {
        private static string TAG_PAGE_NAME = "PageName";
        private static string TAG_LASTMOD_DATE_TIME = "LastModDateTime";
        private static string TAG_RECORD_COUNT = "RecordCount";
        private static string TAG_PAGE_LEVEL_SYNC = "PageLevelSync";
        private static string NAMESPACE = "urn:microsoft-dynamics-nav/xmlports/AldeLinInitConfig";

        public static Dictionary<string, OfflinePageInfo> Parse(XElement soap)
        {
            Dictionary<string, OfflinePageInfo> settings = new Dictionary<string, OfflinePageInfo>();

            try
            {
                // Every child is treated as a page record, regardless of its element name.
                foreach (XElement item in soap.Elements())
                {
                    string pageName = (string)item.Element(XName.Get(TAG_PAGE_NAME, NAMESPACE));

                    if (!String.IsNullOrEmpty(pageName))
                    {
                        OfflinePageInfo settingsItem = new OfflinePageInfo();
                        settingsItem.PageName = pageName;

                        string lastModified = (string)item.Element(XName.Get(TAG_LASTMOD_DATE_TIME, NAMESPACE));
                        // An empty or missing timestamp becomes DateTime.MinValue; otherwise the
                        // element is converted by XML date-time rules, and text that does not fit
                        // those rules throws.
                        if (String.IsNullOrEmpty(lastModified))
                        {
                            settingsItem.LastModified = DateTime.MinValue;
                        }
                        else
                        {
                            settingsItem.LastModified = (DateTime)item.Element(XName.Get(TAG_LASTMOD_DATE_TIME, NAMESPACE));
                        }

                        string recordCount =     (string)item.Element(XName.Get(TAG_RECORD_COUNT, NAMESPACE));
                        // RecordCount keeps its default when absent; int.Parse rejects non-integer
                        // text.
                        if (!String.IsNullOrEmpty(recordCount))
                        {
                            settingsItem.RecordCount = int.Parse(recordCount);
                        }

                        string pageLevelSync = (string)item.Element(XName.Get(TAG_PAGE_LEVEL_SYNC, NAMESPACE));
                        if (!String.IsNullOrEmpty(pageLevelSync))
                        {
                            // The flag text is converted by BooleanFieldValue.RealValueToBoolean,
                            // not by XML boolean rules.
                            settingsItem.IsPageLevelSync = BooleanFieldValue.RealValueToBoolean(pageLevelSync).Value;
                        }

                        // A repeated page name overwrites the earlier entry.
                        settings[pageName] = settingsItem;
                    }
                }

                return settings;
            }
            catch (Exception ex)
            {
                throw new InvalidSOAPException(ex);
            }
        }
    }


}
