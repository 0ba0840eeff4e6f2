/*
 * Reads the small and large logo version numbers from the first child of the given element into a
 * LogoVersion.
 */
namespace AldeLin.WebService.Parser
{
    using AldeLin.Utils;
    using AldeLin.WebService.Exceptions;
    using System;
    using System.Linq;
    using System.Xml.Linq;

    public static class ThemeLogosParser
    {
        private static string NAMESPACE = "urn:microsoft-dynamics-nav/xmlports/AldeLinInitConfig";
        private const string TAG_LOGO_NAME = "Logo";
        private const string TAG_LOGO_SMALL = "SmallLogoVer";
        private const string TAG_LOGO_MEDIUM = "MediumLogoVer";
        private const string TAG_LOGO_LARGE = "LargeLogoVer";

        public static LogoVersion Parse(XElement soap)
        {
            try
            {
                // Only the first child is used; an element with no children makes First throw,
                // which is reported as an InvalidSOAPException.
                XElement item = soap.Elements().First();
                string logoName = (string)item.Element(XName.Get(TAG_LOGO_NAME, NAMESPACE));
                // Both versions are required integers; a missing or non-numeric value fails the
                // whole parse.
                return new LogoVersion
                {
                    Small = (int)item.Element(XName.Get(TAG_LOGO_SMALL, NAMESPACE)),
                    Large = (int)item.Element(XName.Get(TAG_LOGO_LARGE, NAMESPACE))
                };
            }
            catch (Exception ex)
            {
                throw new InvalidSOAPException(ex);
            }
        }
    }
}
