/*
 * Reads license details from the first item of the first result element in a SOAP response into an
 * AldeLinLicenseInfo. Field names are matched in the AldeLinLicenseInfo xmlport namespace, and
 * parse failures become an InvalidSOAPException.
 */
namespace AldeLin.WebService.Parser
{
    using AldeLin.Model.AldeLinConfiguration;
    using AldeLin.Utils;
    using AldeLin.WebService.Exceptions;
    using System;
    using System.Linq;
    using System.Xml.Linq;

    public static class LicenseInfoParser
    {
        private const string TAG_SERIALNO = "SerialNo";
        private const string TAG_ACTIVEDEVICENO = "ActiveDeviceNo";
        private const string TAG_LICENSEKEY = "LicenseKey";
        private const string TAG_PARTNERSERIALNO = "PartnerSerialNo";
        private const string TAG_PARTNERLICENSEKEY = "PartnerLicenseKey";
        private const string TAG_ADDON_VERSION = "AddonVersion";
        private const string TAG_NAV_VERSION = "NAVVersion";

        public static AldeLinLicenseInfo Parse(string soap)
        {
            // The namespace is local to Parse and differs from the init-config namespace used by
            // the other parsers here.
            string NAMESPACE = "urn:microsoft-dynamics-nav/xmlports/AldeLinLicenseInfo";

            try
            {
                XElement body = ParserBase.ParseBody(soap);
                XElement xmlResult = body.Elements().First();
                // Only the first item is read and any further items are ignored; an empty result
                // makes First throw.
                XElement item = xmlResult.Elements().First();
                // The string casts give null for a missing field instead of throwing, so a partial
                // response produces a partly filled object.
                return new AldeLinLicenseInfo
                {
                    SerialNo = (string)item.Element(XName.Get(TAG_SERIALNO, NAMESPACE)),
                    ActiveDeviceNo = (string)item.Element(XName.Get(TAG_ACTIVEDEVICENO, NAMESPACE)),
                    LicenseKey = (string)item.Element(XName.Get(TAG_LICENSEKEY, NAMESPACE)),
                    PartnerLicenseKey = (string)item.Element(XName.Get(TAG_PARTNERLICENSEKEY, NAMESPACE)),
                    PartnerSerialNo = (string)item.Element(XName.Get(TAG_PARTNERSERIALNO, NAMESPACE)),
                    AddonVersion = (string)item.Element(XName.Get(TAG_ADDON_VERSION, NAMESPACE)),
                    NAVVersion = (string)item.Element(XName.Get(TAG_NAV_VERSION, NAMESPACE))
                };
            }
            catch (Exception ex)
            {
                throw new InvalidSOAPException(ex);
            }
        }
    }
}
