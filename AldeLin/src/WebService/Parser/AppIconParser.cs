/*
 * Reads the app-icon version and availability flag from an init-config XML element into an
 * AppIcon. Any read or conversion failure is turned into an InvalidSOAPException.
 */
namespace AldeLin.WebService.Parser
{
    using AldeLin.Model.Configuration;
    using AldeLin.WebService.Exceptions;
    using System;
    using System.Xml.Linq;

    public static class AppIconParser
    {
        private static string NAMESPACE = "urn:microsoft-dynamics-nav/xmlports/AldeLinInitConfig";
        private const string TAG_ICON_NAME = "Icons";
        private const string TAG_ICON_AVALIABLE = "Available";
        private const string TAG_ICON_VERSION = "Version";

        public static AppIcon Parse(XElement soap)
        {
            // A null element gives a default AppIcon instead of an error.
            if (soap == null)
            {
                return new AppIcon();
            }

            try
            {
                AppIcon icon = new AppIcon();
                // The explicit casts throw when the child element is missing or its text is not a
                // valid int or bool, and the catch below wraps that exception.
                icon.Version = (int)soap.Element(XName.Get(TAG_ICON_VERSION, NAMESPACE));
                icon.Available = (bool)soap.Element(XName.Get(TAG_ICON_AVALIABLE, NAMESPACE));
                return icon;
            }
            catch (Exception ex)
            {
                throw new InvalidSOAPException(ex);
            }
        }
    }
}
