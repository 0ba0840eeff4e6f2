/*
 * Maps each child of an already loaded XML element to a UserKeySelection holding a page number,
 * key number and sort direction read from the xmlport namespace. Any failure is wrapped in
 * InvalidSOAPException.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using AldeLin.Model.Configuration;
using AldeLin.WebService.Exceptions;

namespace AldeLin.WebService.Parser
{
    public static class UserKeySelectionParser
    {
        private static string USERKEYSELECTIONS_RATE_NAMESPACE = "urn:microsoft-dynamics-nav/xmlports/AldeLinInitConfig";

        private const string TAG_PAGE_NO = "PageNo";
        private const string TAG_KEY_NO = "KeyNo";
        private const string TAG_ASCENDING = "Ascending";

        public static List<UserKeySelection> Parse(XElement soap)
        {
            var lines = new List<UserKeySelection>();
            try
            {
                foreach (XElement item in soap.Elements())
                {
                    UserKeySelection page = ParseUserKeySelection(item);
                    if (page != null)
                    {
                        lines.Add(page);
                    }
                }
              
                return lines;
            }
            catch (Exception ex)
            {
                throw new InvalidSOAPException(ex);
            }
        }

        private static UserKeySelection ParseUserKeySelection(XElement item)
        {
            string nsprefix = USERKEYSELECTIONS_RATE_NAMESPACE;

            // All three values use non-nullable casts, so a missing element throws and the whole
            // list is lost; Ascending accepts true, false, 1 or 0 in any letter case. Status is
            // set to NotModified for every selection read here.
            return new UserKeySelection()
                {
                    PageNo = (int) item.Element(XName.Get(TAG_PAGE_NO, nsprefix)),
                    KeyNo = (int) item.Element(XName.Get(TAG_KEY_NO, nsprefix)),
                    Ascending = (bool) item.Element(XName.Get(TAG_ASCENDING, nsprefix)),
                    Status = UserKeySelection.State.NotModified
                };
        }

    }
}
