/*
 * Reads the ConfigInfo element of the init-config response into a ConfigInfo object. It holds the
 * query ID, the server date and time zone, the user's date, date-time and decimal formats, two
 * message fragments, the add-on version and a schema-changed flag. Most values are copied as
 * strings and stay null when their element is absent. The server date time is required, the
 * date-time format is rewritten, and the version and flag are parsed from text. Any failure,
 * including a null element passed in, is rethrown as InvalidSOAPException.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using AldeLin.Card.FieldValues;
using AldeLin.Model.Configuration;
using AldeLin.Utils;
using AldeLin.WebService.Exceptions;

namespace AldeLin.WebService.Parser
{
    public static class ConfigInfoParser
    {
        // ConfigInfo
        private static string TAG_QUERYID                                 = "ActQueryID";
        private static string TAG_SERVER_DATE_TIME                        = "ServerDateTime";
        private static string TAG_SERVER_TIME_ZONE                        = "ServerTimeZoneTZ";
        private static string TAG_USER_PERS_DATE_FORMAT                   = "UpDateFormat";
        private static string TAG_USER_PERS_DATE_TIME_FORMAT              = "UpDateTimeFormat";
        private static string TAG_USER_PERS_DECIMAL_SEPARATOR             = "UpDecimalSeparator";
        private static string TAG_USER_PERS_MESSAGE_PART_ALREADY_DELETED  = "UpMessagePartDoesNotExists";
        private static string TAG_USER_PERS_MESSAGE_PART_OTHER_USER_HAS_MODIFIED = "UpMessagePartOtherUser";
        private static string TAG_ADDON_VERSION                           = "AddOnVersion";
        private static string TAG_DB_SCHEMA_CHANGED = "DBSchemaChanged";
        /// <summary>
        /// Every tag above is looked up in this xmlport namespace, the same one the other
        /// init-config parsers use.
        /// </summary>
        private static string NAMESPACE                                   = "urn:microsoft-dynamics-nav/xmlports/AldeLinInitConfig";

        public static ConfigInfo Parse(XElement soap)
        {
            try
            {
                // Read element values.
                string tag_queryID                                  = null;
                DateTime? tag_serverDateTime                        = null;
                string tag_serverTimeZone                           = null;
                string tag_userPersDateFormat                       = null; 
                string tag_userPersDateTimeFormat                   = null;
                string tag_userPersDecimalSeparator                 = null;
                string tag_userPersMessagePartAlreadyDeleted        = null;
                string tag_userPersMessagePartOtherUserHasModified  = null;

                tag_queryID              = (string)soap.Element(XName.Get(TAG_QUERYID, NAMESPACE));
                // The DateTime? conversion returns null for an absent element and throws on text
                // that is not an XML date time.
                tag_serverDateTime       = (DateTime?)soap.Element(XName.Get(TAG_SERVER_DATE_TIME, NAMESPACE));
                tag_serverTimeZone       = (string)soap.Element(XName.Get(TAG_SERVER_TIME_ZONE, NAMESPACE));
                tag_userPersDateFormat   = (string)soap.Element(XName.Get(TAG_USER_PERS_DATE_FORMAT, NAMESPACE));
                tag_userPersDateTimeFormat = (string)soap.Element(XName.Get(TAG_USER_PERS_DATE_TIME_FORMAT, NAMESPACE));
                tag_userPersDecimalSeparator = (string)soap.Element(XName.Get(TAG_USER_PERS_DECIMAL_SEPARATOR, NAMESPACE));
                tag_userPersMessagePartAlreadyDeleted = (string)soap.Element(XName.Get(TAG_USER_PERS_MESSAGE_PART_ALREADY_DELETED, NAMESPACE));
                tag_userPersMessagePartOtherUserHasModified = (string)soap.Element(XName.Get(TAG_USER_PERS_MESSAGE_PART_OTHER_USER_HAS_MODIFIED, NAMESPACE));

                // Check date format specific syntax errors. Date Formart check should always be performed, regardless clientcultures.
                // See "What’s New in Internet Explorer 8 > Enhanced Localization Support" in MSDN for further details.
                // http://msdn.microsoft.com/en-us/library/cc288069(v=VS.85).aspx#NewFeat12
                if (!string.IsNullOrEmpty(tag_userPersDateTimeFormat))
                {
                    // Every uppercase S becomes f, the .NET pattern letter for fractional seconds;
                    // for example "HH:mm:ss.SSS" becomes "HH:mm:ss.fff", and the lowercase seconds
                    // letters stay as they are.
                    tag_userPersDateTimeFormat = tag_userPersDateTimeFormat.Replace("S", "f");
                }

                // Both parts stay 0 when the version element is missing or empty.
                int tag_addonVersionMajor = 0;
                int tag_addonVersionMinor = 0;
                string stringAddonVersion = (string)soap.Element(XName.Get(TAG_ADDON_VERSION, NAMESPACE));
                if (!string.IsNullOrEmpty(stringAddonVersion))
                {
                    // The version text is split at the dot, so "5.12" gives major 5 and minor 12,
                    // and "5" leaves the minor at 0; a part that is not an integer throws
                    // FormatException.
                    string[] version = StringHelper.Split(stringAddonVersion, ".", false);
                    tag_addonVersionMajor = int.Parse(version[0]);

                    if (version.Count() > 1)
                    {
                        tag_addonVersionMinor = int.Parse(version[1]);
                    }
                }


                var tag_dbSchemaChanged = true;  // The default value is true to be on the safe side.
                var tag_DbSchemaChangedStr = (string)soap.Element(XName.Get(TAG_DB_SCHEMA_CHANGED, NAMESPACE));
                if (!string.IsNullOrEmpty(tag_DbSchemaChangedStr))
                {
                    // If RealValueToBoolean gives no value for a non-empty string, .Value throws,
                    // so an unreadable flag fails the whole parse instead of falling back to true.
                    tag_dbSchemaChanged = (BooleanFieldValue.RealValueToBoolean(tag_DbSchemaChangedStr)).Value;
                }

                // Return config info.
                var configInfo = new ConfigInfo
                {
                    QueryID                              = tag_queryID,
                    IsDbSchemaChanged                    = tag_dbSchemaChanged,
                    ServerDate                           = tag_serverDateTime.Value,
                    ServerTimeZone                       = tag_serverTimeZone,
                    UPDateFormat                         = tag_userPersDateFormat,
                    UPDateTimeFormat                     = tag_userPersDateTimeFormat,
                    UPDecimalSeparator                   = tag_userPersDecimalSeparator,
                    UPMessagePartAlreadyDeleted          = tag_userPersMessagePartAlreadyDeleted,
                    UPMessagePartOtherUserHasModified    = tag_userPersMessagePartOtherUserHasModified,
                    AddonVersionMajor                    = tag_addonVersionMajor,
                    AddonVersionMinor                    = tag_addonVersionMinor
                };

                return configInfo;
            }
            catch(Exception ex)
            {
                throw new InvalidSOAPException(ex);
            }
        }
    }
}
