/*
 * Maps each child of an already loaded XML element to an MNThemeColor, reading an area name and
 * red, green and blue components from the xmlport namespace. Any bad entry makes the whole call
 * fail with InvalidSOAPException.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using AldeLin.Utils;
using AldeLin.WebService.Exceptions;

namespace AldeLin.WebService.Parser
{
    public static class ThemeColorsParser
    {
        private static string USERKEYSELECTIONS_RATE_NAMESPACE = "urn:microsoft-dynamics-nav/xmlports/AldeLinInitConfig";

        private const string TAG_COLOR_NAME = "ColorArea";
        private const string TAG_COLOR_R = "ColorRed";
        private const string TAG_COLOR_G = "ColorGreen";
        private const string TAG_COLOR_B = "ColorBlue";

        public static List<MNThemeColor> Parse(XElement soap)
        {
            var lines = new List<MNThemeColor>();

            try
            {
                foreach (XElement item in soap.Elements())
                {
                    MNThemeColor page = ParseColor(item);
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

        private static MNThemeColor ParseColor(XElement item)
        {
            string nsprefix = USERKEYSELECTIONS_RATE_NAMESPACE;

            string name =(string)  item.Element(XName.Get(TAG_COLOR_NAME, nsprefix));
            // Every field is required: a missing ColorArea makes Enum.Parse throw, and a missing
            // colour element makes its int cast throw. The name match ignores case, and Enum.Parse
            // also accepts a numeric string. Component values are taken as written, with no range
            // limit.
            return new MNThemeColor()
            {
                Name = (ColorArea) Enum.Parse(typeof (ColorArea), name, true),
                R = (int) item.Element(XName.Get(TAG_COLOR_R, nsprefix)),
                G = (int) item.Element(XName.Get(TAG_COLOR_G, nsprefix)),
                B = (int) item.Element(XName.Get(TAG_COLOR_B, nsprefix)),
            };
        }
    }
}
