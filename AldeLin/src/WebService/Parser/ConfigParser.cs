/*
 * Parses the whole init-config response into one Config object. It finds the result element whose
 * name carries the requested version number and picks each named section out of it. Each section
 * goes to its matching parser, while number series, flow filters and general settings receive the
 * whole result element. Logos and colors are optional, and colors are read only when logos are
 * present. Any failure is rethrown as InvalidSOAPException.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using AldeLin.Model.Configuration;
using AldeLin.WebService.Exceptions;

namespace AldeLin.WebService.Parser
{
    public static class ConfigParser
    {
        // Init config tags
        static private string INITCONFIG_NAMESPACE = "urn:microsoft-dynamics-nav/xmlports/AldeLinInitConfig";
        /// <summary>
        /// Formatted with the version number, so version 3 gives "InitConfigXML3".
        /// </summary>
        static private string TAG_INITCONFIGXML_X = "InitConfigXML{0}";

        static private string TAG_CONFIGINFO = "ConfigInfo";
        static private string TAG_USERINFO = "UserInfo";
        static private string TAG_KEYSELECTIONS = "KeySelections";
        static private string TAG_OFFLINEPAGES = "OfflinePages";
        static private string TAG_EXCHRATES = "ExchRates";
        static private string TAG_LOGOS = "Logos";
        static private string TAG_COLORS = "Colors";
        static private string TAG_APPICON = "Icons";
        
        static public Config Parse(string soap, int version)
        {
            var config = new Config();
            try
            {
                // First parse body, and then find out wanted resultset
                XElement body = ParserBase.ParseBody(soap);
                // FirstOrDefault yields null when no result of that name exists; the next lookup
                // then throws on the null node, which ends in InvalidSOAPException.
                XElement initConfigResult = ParserBase.GetResultElements(string.Format(TAG_INITCONFIGXML_X, version), body).FirstOrDefault();
                
                // Then parse each element needed
                // Confic Info
                XElement configInfoRes = GetInnerNodeByName(initConfigResult, TAG_CONFIGINFO);
                // A missing section hands null to its parser, which makes ConfigInfoParser fail;
                // since it wraps its own errors, the result is an InvalidSOAPException nested
                // inside another.
                config.ConfigInfo = ConfigInfoParser.Parse(configInfoRes);
                
                // User info
                XElement userInfoRes = GetInnerNodeByName(initConfigResult, TAG_USERINFO);
                config.UserInfo = UserInfoParser.Parse(userInfoRes);

                // Key Selections
                XElement keySelectionRes = GetInnerNodeByName(initConfigResult, TAG_KEYSELECTIONS);
                config.UserKeySelections = UserKeySelectionParser.Parse(keySelectionRes);

                // Offline pages
                XElement offlinepagesRes = GetInnerNodeByName(initConfigResult, TAG_OFFLINEPAGES);
                config.OfflinePages = OfflinePageParser.Parse(offlinepagesRes);

                // Exchange rats
                XElement exchRatesRes = GetInnerNodeByName(initConfigResult, TAG_EXCHRATES);
                config.ExchangeRates = ExchangeRateParser.Parse(exchRatesRes);

                // Logos
                XElement logos = GetInnerNodeByName(initConfigResult, TAG_LOGOS);
                if (logos != null)
                {
                    config.LogoVersions = ThemeLogosParser.Parse(logos);
                    // Colors
                    XElement colors = GetInnerNodeByName(initConfigResult, TAG_COLORS);
                    if (colors != null)
                    {
                        config.ThemeColors = ThemeColorsParser.Parse(colors);
                    }
                }

                // Num. serieses
                config.NoSeries = NoSeriesParser.Parse(initConfigResult);

                // Flowfilters
                config.FlowFilters = FlowFilterParser.Parse(initConfigResult);

                //General settings
                config.GeneralSettings = GeneralSettingParser.Parse(initConfigResult);

                XElement appIconRes = GetInnerNodeByName(initConfigResult, TAG_APPICON);
                config.AppIcon = AppIconParser.Parse(appIconRes);
            }
            catch (Exception ex)
            {
                // Because Config is filled field by field, a failure here means the partly filled
                // object is never returned.
                throw new InvalidSOAPException(ex);
            }

            return config;
        }
        
        static private XElement GetInnerNodeByName(XElement node, string nodeName)
        {
            // Returns null when the section is absent; only the callers for optional sections
            // check for it.
            XElement retval = node.Element(XName.Get(nodeName, INITCONFIG_NAMESPACE));

            return retval;
        }
    }
}
