/*
 * Builds SOAP request envelopes as plain strings and sends them through one shared transport to a
 * server exposing pages, codeunits and a report service under the urn:microsoft-dynamics-schemas
 * namespace. Nearly every method follows the same path: CreateEnvelopeBegining opens the body with
 * the method element, the method appends its parameter elements, CreateEnvelopeEnding closes it,
 * and the text goes in a ServiceCallerParam to CallWebService for a string or CallWebServiceReader
 * for a stream. Both go through the generic CallWebService<T>, which hands the call to the wrapped
 * AldeLinServiceCaller. When an O365 authentication failure is allowed to retry, it refreshes the
 * token, checks the user id and repeats the call once. Responses are handed to parser classes, or
 * for blob functions streamed into a file. License validation is the one request that goes through
 * LicenseServiceCaller instead.
 */
using AldeLin.Database;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Utils;
using AldeLin.WebService.Caller;
using AldeLin.WebService.Parser;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using AldeLin.Login;
using AldeLin.GPSTracking;
using AldeLin.Card.FieldValues;
using AldeLin.Card;
using AldeLin.Offline;

namespace AldeLin.WebService.Caller
{
    #region Base

    /// <summary>
    /// Holds no request state of its own between calls: the token and the connection-state flag
    /// live on the wrapped AldeLinServiceCaller. Only the O365 refresh path reads the configuration
    /// and the login settings store, apart from the language sent by GetConfiguration.
    /// </summary>
    public class SOAPCaller
    {
        /// <summary>
        /// The prefix holds the XML declaration, the soap:Envelope element with its xsi, xsd and
        /// soap namespace declarations, and the opening soap:Body tag. CreateEnvelopeBegining adds
        /// the method element after it, and ENVELOPE_ENDING must close the same two elements in
        /// reverse order.
        /// </summary>
        private static string ENVELOPE_BEGINING = @"<?xml version=""1.0"" encoding=""utf-8""?><soap:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/""><soap:Body>";
        private static string ENVELOPE_ENDING = @"</soap:Body></soap:Envelope>";

        /// <summary>
        /// Each method-name constant is used for both the opening and the closing element name, so
        /// the two can't drift apart.
        /// </summary>
        private const string METHOD_NAME_CREATION = "Create";
        /// <summary>
        /// Derived by concatenation: "Create" + "Multiple" gives "CreateMultiple", the batch insert
        /// used for GPS positions and offline change logs.
        /// </summary>
        private const string METHOD_NAME_CREATION_MULTIPLE = METHOD_NAME_CREATION + "Multiple";
        private const string METHOD_NAME_UPDATE = "Update";
        private const string METHOD_NAME_REVERT = "RevertChangeLogItem";
        private const string METHOD_NAME_CHECKOUT = "CheckoutChangeLogItem";
        private const string METHOD_NAME_GET_REC_ID_FROM_KEY = "GetRecIdFromKey";
        private const string METHOD_NAME_READ_BY_REC_ID = "ReadByRecId";

        /// <summary>
        /// The transport that performs the actual calls. It is created once in the constructor, and
        /// both forwarding properties below read and write its state.
        /// </summary>
        private AldeLinServiceCaller _AldeLinServiceCaller;
        /// <summary>
        /// Supplies the language for GetConfiguration and, for O365 logins, IsO365Auth, O365UserID
        /// and the values passed to the authenticator and the user-name encryption.
        /// </summary>
        private LoginConfiguration _Configuration;
        /// <summary>
        /// Used only during an O365 token refresh, to read the WeakUserNameEncryption flag and to
        /// save the refreshed token as the O365Token setting.
        /// </summary>
        private ILoginSettingDatabaseManager _LoginSettingDatabaseManager;

        /// <summary>
        /// Forwards to the inner caller, so HandleO365AuthException writes the refreshed Token onto
        /// the very object the inner caller holds.
        /// </summary>
        public O365AuthResult O365AuthResult
        {
            get
            {
                return _AldeLinServiceCaller.O365AuthResult;
            }
            set
            {
                _AldeLinServiceCaller.O365AuthResult = value;
            }
        }

        /// <summary>
        /// Read at the end of a failed O365 refresh to decide whether ConnectionStateManager is
        /// told that the connection dropped.
        /// </summary>
        public bool ConnectionStateChangedCallNeeded
        {
            get
            {
                return _AldeLinServiceCaller.ConnectionStateChangedCallNeeded;
            }
            set
            {
                _AldeLinServiceCaller.ConnectionStateChangedCallNeeded = value;
            }
        }

        /// <summary>
        /// The logout handler and the initial O365 result go straight to the new inner caller; only
        /// the configuration and the settings manager are kept here.
        /// </summary>
        public SOAPCaller(LoginConfiguration configuration, 
            LogoutHandler logoutHandler, 
            ILoginSettingDatabaseManager loginSettingDatabaseManager,
            O365AuthResult o365AuthResult)
        {
            _Configuration = configuration;
            _LoginSettingDatabaseManager = loginSettingDatabaseManager;
            _AldeLinServiceCaller = new AldeLinServiceCaller(_Configuration, logoutHandler, o365AuthResult);
        }

        /// <summary>
        /// Returns ENVELOPE_BEGINING followed by the opening method element with its namespace. For
        /// example, page "Customer" with method "ReadMultiple" gives &lt;ReadMultiple
        /// xmlns="urn:microsoft-dynamics-schemas/page/customer"&gt;, while codeunit
        /// "AldeLinFunctions" with "Logout" gives .../codeunit/AldeLinFunctions.
        /// </summary>
        private static string CreateEnvelopeBegining(string pageName, string method, bool isPage)
        {
            // Only the page namespace uses the lowercased name; the codeunit branch keeps pageName
            // exactly as passed. A null pageName throws here for either kind.
            string lowerCasePageName = pageName.ToLowerInvariant();
            return string.Format("{0}<{1} xmlns=\"urn:microsoft-dynamics-schemas/{2}\">",
                ENVELOPE_BEGINING,
                method,
                isPage ? "page/" + lowerCasePageName : "codeunit/" + pageName);
        }

        /// <summary>
        /// The method passed here must be the same one given to CreateEnvelopeBegining, or the
        /// closing tag will not match the open element.
        /// </summary>
        private static string CreateEnvelopeEnding(string method)
        {
            return string.Format("</{0}>{1}", method, ENVELOPE_ENDING);
        }

        /// <summary>
        /// Starts a configuration download. The codeunit function is chosen by number, and the
        /// response is parsed with the same version, so the request shape and the parser always
        /// agree.
        /// </summary>
        public Model.Configuration.Config GetConfiguration(string lastQueryId, string deviceId, string schemaVersion, bool isOffline, bool autoOfflineOnline, string username, string flowFilters, string offlinePagesSyncDate, int functionVersion)
        {
            // For example, functionVersion 4 calls "InitializeConfiguration4" and functionVersion
            // 3 calls "InitializeConfiguration3".
            string functionName = "InitializeConfiguration" + functionVersion;
            StringBuilder envelope = new StringBuilder(CreateEnvelopeBegining("AldeLinFunctions", functionName, false));
            envelope.AppendFormat("<_UserName>{0}</_UserName>", username);
            envelope.AppendFormat("<_LanguageCode>{0}</_LanguageCode>", _Configuration.Language);
            envelope.AppendFormat("<_PrevQueryID>{0}</_PrevQueryID>", lastQueryId);
            envelope.AppendFormat("<_DeviceID>{0}</_DeviceID>", deviceId);
            envelope.AppendFormat("<_SchemaID>{0}</_SchemaID>", schemaVersion);
            // Maps the online state to a number: online sends 1; offline with autoOfflineOnline
            // sends -2; offline without it sends -1.
            envelope.AppendFormat("<_IsOnLine>{0}</_IsOnLine>", !isOffline ? 1 : (autoOfflineOnline ? -2 : -1));
            envelope.AppendFormat("<_SaveFlowFilters>{0}</_SaveFlowFilters>", XmlHelper.EncodeString(flowFilters));
            // Only version 4 and later add the last-synch element, so lower versions are called
            // with one parameter fewer.
            if (functionVersion >= 4)
            {
                envelope.AppendFormat("<_LastSynchDateTimes>{0}</_LastSynchDateTimes>", XmlHelper.EncodeString(offlinePagesSyncDate));
            }
            // The empty initConfigXML element is the output parameter whose filled value the
            // server returns.
            envelope.Append(@"<initConfigXML />");
            envelope.Append(CreateEnvelopeEnding(functionName));

            // ForceCall is set and WaitForLogout is cleared here, unlike CheckConfiguration, which
            // leaves both at the ServiceCallerParam defaults.
            string value = CallWebService(new ServiceCallerParam()
                {
                    Envelope = envelope.ToString(),
                    PageName = "AldeLinFunctions",
                    FunctionName = functionName,
                    WaitForLogout = false,
                    ForceCall = true
                });
            return ConfigParser.Parse(value, functionVersion);
        }

        /// <summary>
        /// Sends the same user, query, device and schema identifiers as GetConfiguration, without
        /// language, online state or filters, and returns only the parsed ReturnValue string.
        /// </summary>
        public string CheckConfiguration(string lastQueryId, string deviceId, string schemaVersion, string username)
        {
            string functionName = "CheckConfiguration";
            StringBuilder envelope = new StringBuilder();
            envelope.Append(CreateEnvelopeBegining("AldeLinFunctions", functionName, false));
            envelope.AppendFormat("<_UserName>{0}</_UserName>", username);
            envelope.AppendFormat("<_PrevQueryID>{0}</_PrevQueryID>", lastQueryId);
            envelope.AppendFormat("<_DeviceID>{0}</_DeviceID>", deviceId);
            envelope.AppendFormat("<_SchemaID>{0}</_SchemaID>", schemaVersion);
            envelope.Append(CreateEnvelopeEnding(functionName));

            string value = CallWebService(new ServiceCallerParam
                {
                    Envelope = envelope.ToString(),
                    PageName = "AldeLinFunctions",
                    FunctionName = functionName
                });
            return FunctionResultParser.Parse(value).ReturnValue;
        }

        /// <summary>
        /// Probes the server with the given timeout. O365 logins probe with GetUserId, passing an
        /// empty user name and tokenRefresh false so an auth failure may still trigger one refresh;
        /// other logins call GetSchemaId.
        /// </summary>
        public string CheckConnection(int timeout)
        {
            if (_Configuration.IsO365Auth)
            {
                return GetUserId(timeout, String.Empty, false);
            }
            else
            {
                return GetSchemaId(timeout);
            }
        }

        /// <summary>
        /// A timeout of zero or less turns on WaitForLogout and connection monitoring, and a
        /// positive timeout turns both off. For example, 0 sets both true and 10 sets both false.
        /// RetryOnO365AuthError is false, so an O365 auth failure is rethrown without a refresh.
        /// </summary>
        public string GetSchemaId(int timeout)
        {
            string functionName = "GetSchemaID";
            StringBuilder envelope = new StringBuilder(CreateEnvelopeBegining("AldeLinFunctions", functionName, false));
            envelope.Append(CreateEnvelopeEnding(functionName));

            string value = CallWebService(new ServiceCallerParam
                {
                    Envelope = envelope.ToString(),
                    PageName = "AldeLinFunctions",
                    FunctionName = functionName,
                    Timeout = timeout,
                    WaitForLogout = (timeout <= 0),
                    UseConnectionMonitoring = (timeout <= 0),
                    RetryOnO365AuthError = false
                });
            return FunctionResultParser.Parse(value).ReturnValue;
        }

        #region Download

        /// <summary>
        /// Each of these configuration downloads reads every record of one configuration page whose
        /// Query_ID matches, with set size 0 and no bookmark. The caller owns the returned reader
        /// and must dispose it.
        /// </summary>
        internal StreamReader GetPages(string queryId)
        {
            return GetReadMultipleReader("AldeLinPage", CreateQueryIdCriteria(queryId));
        }

        internal StreamReader GetFields(string queryId)
        {
            return GetReadMultipleReader("AldeLinField", CreateQueryIdCriteria(queryId));
        }

        internal StreamReader GetRelations(string queryId)
        {
            return GetReadMultipleReader("AldeLinRelation", CreateQueryIdCriteria(queryId));
        }

        internal StreamReader GetConditions(string queryId)
        {
            return GetReadMultipleReader("AldeLinCondition", CreateQueryIdCriteria(queryId));
        }

        internal StreamReader GetOperations(string queryId)
        {
            return GetReadMultipleReader("AldeLinOperation", CreateQueryIdCriteria(queryId));
        }

        internal StreamReader GetFilters(string queryId)
        {
            return GetReadMultipleReader("AldeLinFilter", CreateQueryIdCriteria(queryId));
        }

        internal void GetPagePicture(string pageName, string filePath)
        {
            // The empty base64Result element is the output parameter that carries the picture;
            // CallWebServiceFunction writes the parsed blob to filePath.
            StringBuilder envelope = new StringBuilder(CreateEnvelopeBegining("AldeLinFunctions", "GetMenuPicture", false));
            envelope.AppendFormat("<serviceName>{0}</serviceName>", pageName);
            envelope.Append(@"<base64Result></base64Result>");
            envelope.Append(CreateEnvelopeEnding("GetMenuPicture"));

            // isCodeunit is passed as true because AldeLinFunctions is a codeunit, so the
            // response element is named after the function.
            CallWebServiceFunction("AldeLinFunctions", true, envelope.ToString(), "GetMenuPicture", false, filePath, true);
        }

        /// <summary>
        /// Works like GetPagePicture but also names the field, and the server returns that field's
        /// picture into filePath.
        /// </summary>
        internal void GetFieldPicture(string pageName, string fieldName, string filePath)
        {
            StringBuilder envelope = new StringBuilder(CreateEnvelopeBegining("AldeLinFunctions", "GetFunctionPicture", false));
            envelope.AppendFormat("<serviceName>{0}</serviceName>", pageName);
            envelope.AppendFormat("<fieldName>{0}</fieldName>", fieldName);
            envelope.Append(@"<base64Result></base64Result>");
            envelope.Append(CreateEnvelopeEnding("GetFunctionPicture"));

            CallWebServiceFunction("AldeLinFunctions", true, envelope.ToString(), "GetFunctionPicture", false, filePath, true);
        }

        #endregion

        #region PageWebService

        /// <summary>
        /// Uses set size 0 and no bookmark, the same values as the reader overload without paging.
        /// </summary>
        public string GetReadMultiple(string pageName, IList<FilterCriteriaCommon> filters)
        {
            return GetReadMultiple(pageName, 0, null, filters);
        }

        /// <summary>
        /// Reads the whole response into one string and disposes the reader before returning, even
        /// if reading throws.
        /// </summary>
        public string GetReadMultiple(string pageName, int size, string bookmarkKey, IList<FilterCriteriaCommon> filters)
        {
            using (StreamReader reader = GetReadMultipleReader(pageName, size, bookmarkKey, filters))
            {
                return reader.ReadToEnd();
            }
        }

        internal StreamReader GetReadMultipleReader(string pageName, IList<FilterCriteriaCommon> filters)
        {
            return GetReadMultipleReader(pageName, 0, null, filters);
        }

        /// <summary>
        /// Each filter becomes a
        /// &lt;filter&gt;&lt;Field&gt;...&lt;/Field&gt;&lt;Criteria&gt;...&lt;/Criteria&gt;&lt;/filter&gt;
        /// element in list order. Only the criteria are XML-encoded. For example, Query_ID = "Q1"
        /// with size 50 and no bookmark sends that one filter element and then
        /// &lt;setSize&gt;50&lt;/setSize&gt;.
        /// </summary>
        public StreamReader GetReadMultipleReader(string pageName, int size, string bookmarkKey, IList<FilterCriteriaCommon> filters)
        {
            StringBuilder envelope = new StringBuilder();
            envelope.Append(CreateEnvelopeBegining(pageName, "ReadMultiple", true));
            // A null filter list is allowed and sends no filter elements.
            if (filters != null)
            {
                foreach (FilterCriteriaCommon current in filters)
                {
                    envelope.AppendFormat("<filter><Field>{0}</Field><Criteria>{1}</Criteria></filter>", current.FieldName, XmlHelper.EncodeString(current.Value));
                }
            }
            // setSize is always sent, even as 0 from the overloads without paging; the bookmark
            // element only appears when a key is given, so the first page is requested with null.
            envelope.AppendFormat("<setSize>{0}</setSize>", size);
            if (bookmarkKey != null)
            {
                envelope.AppendFormat("<bookmarkKey>{0}</bookmarkKey>", bookmarkKey);
            }
            envelope.Append(CreateEnvelopeEnding("ReadMultiple"));
            // No FunctionName is set, so this is a page call; the caller owns the reader and must
            // dispose it.
            return CallWebServiceReader(new ServiceCallerParam
                {
                    Envelope = envelope.ToString(),
                    PageName = pageName
                });
        }

        /// <summary>
        /// Builds the single Query_ID filter shared by all the configuration downloads.
        /// </summary>
        private List<FilterCriteriaCommon> CreateQueryIdCriteria(string queryId)
        {
            return new List<FilterCriteriaCommon>
            {
                new FilterCriteriaCommon("Query_ID", queryId)
            };
        }

        #endregion

        #region LicenseService

        internal void ValidateLicenseInfo(Model.AldeLinConfiguration.LicenseInfo licenseInfo)
        {
            StringBuilder envelope = new StringBuilder(@"<?xml version=""1.0"" encoding=""utf-8""?><soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/""><soap:Body><validateLicense3 xmlns=""http://tempuri.org/"">");
            envelope.AppendFormat("<deviceID>{0}</deviceID>", XmlHelper.EncodeString(licenseInfo.DeviceID));
            envelope.AppendFormat("<userID>{0}</userID>", XmlHelper.EncodeString(licenseInfo.UserID));
            envelope.AppendFormat("<server>{0}</server>", XmlHelper.EncodeString(licenseInfo.Server));
            envelope.AppendFormat("<instance>{0}</instance>", XmlHelper.EncodeString(licenseInfo.Instance));
            envelope.AppendFormat("<tenant>{0}</tenant>", XmlHelper.EncodeString(licenseInfo.Tenant));
            envelope.AppendFormat("<company>{0}</company>", XmlHelper.EncodeString(licenseInfo.Company));
            envelope.AppendFormat("<activeDeviceNo>{0}</activeDeviceNo>", XmlHelper.EncodeString(licenseInfo.AldeLinLicenseInfo.ActiveDeviceNo));
            envelope.AppendFormat("<serialNo>{0}</serialNo>", XmlHelper.EncodeString(licenseInfo.AldeLinLicenseInfo.SerialNo));
            envelope.AppendFormat("<licenseKey>{0}</licenseKey>", XmlHelper.EncodeString(licenseInfo.AldeLinLicenseInfo.LicenseKey));
            envelope.AppendFormat("<partnerSerialNo>{0}</partnerSerialNo>", XmlHelper.EncodeString(licenseInfo.AldeLinLicenseInfo.PartnerSerialNo));
            envelope.AppendFormat("<partnerLicenseKey>{0}</partnerLicenseKey>", XmlHelper.EncodeString(licenseInfo.AldeLinLicenseInfo.PartnerLicenseKey));
            envelope.AppendFormat("<addonVersion>{0}</addonVersion>", XmlHelper.EncodeString(licenseInfo.AldeLinLicenseInfo.AddonVersion));
            envelope.AppendFormat("<navVersion>{0}</navVersion>", XmlHelper.EncodeString(licenseInfo.AldeLinLicenseInfo.NAVVersion));
            envelope.AppendFormat("<clientVersion>{0}</clientVersion>", XmlHelper.EncodeString(MNPlatform.Inst.About.ClientVersion));
            envelope.AppendFormat("<deviceInfo>{0}</deviceInfo>", XmlHelper.EncodeString(MNPlatform.Inst.About.DeviceInfo));
            envelope.AppendFormat("<platform>{0}</platform>", XmlHelper.EncodeString(MNPlatform.Inst.About.Platform));
            envelope.AppendFormat("<platformVersion>{0}</platformVersion>", XmlHelper.EncodeString(MNPlatform.Inst.About.PlatformVersion));
            envelope.Append(CreateEnvelopeEnding("validateLicense3"));
            // Sent through LicenseServiceCaller rather than CallWebService, so none of the O365
            // retry handling applies here.
            LicenseServiceCaller.ValidateLicense(envelope.ToString());
        }

        /// <summary>
        /// The empty licenseXML element is the output parameter; ForceCall is set and the response
        /// is turned into a license info object by LicenseInfoParser.
        /// </summary>
        public Model.AldeLinConfiguration.AldeLinLicenseInfo GetLicenseInfo()
        {
            string functionName = "GetLicenseInfo";
            StringBuilder envelope = new StringBuilder(CreateEnvelopeBegining("AldeLinFunctions", functionName, false));
            envelope.Append(@"<licenseXML></licenseXML>");
            envelope.Append(CreateEnvelopeEnding(functionName));

            string value = CallWebService(new ServiceCallerParam
                {
                    Envelope = envelope.ToString(),
                    PageName = "AldeLinFunctions",
                    FunctionName = functionName,
                    ForceCall = true
                });
            return LicenseInfoParser.Parse(value);
        }

        /// <summary>
        /// Calls the page's Delete with the given Key and returns the raw response text without
        /// parsing it.
        /// </summary>
        internal string DeleteCard(string pageName, string key)
        {
            string functionName = "Delete";
            StringBuilder envelope = new StringBuilder();
            envelope.Append(CreateEnvelopeBegining(pageName, functionName, true));
            envelope.AppendFormat("<Key>{0}</Key>", key);
            envelope.Append(CreateEnvelopeEnding(functionName));

            string value = CallWebService(new ServiceCallerParam
                {
                    Envelope = envelope.ToString(),
                    PageName = pageName
                });
            return value;
        }
        #endregion

        #region Card

        /// <summary>
        /// Wraps the field elements in an element named after the page, so page "Customer" with
        /// field Name = "A" sends &lt;Customer&gt;&lt;Name&gt;A&lt;/Name&gt;&lt;/Customer&gt;
        /// inside Create. The list must not be null, and the raw response is returned.
        /// </summary>
        internal string CreateCard(string pageName, IList<FilterCriteriaCommon> filters)
        {
            StringBuilder envelope = new StringBuilder();
            envelope.Append(CreateEnvelopeBegining(pageName, METHOD_NAME_CREATION, true));
            envelope.AppendFormat("<{0}>", pageName);

            foreach (FilterCriteriaCommon filter in filters)
            {
                envelope.AppendFormat("<{0}>{1}</{0}>", filter.FieldName, XmlHelper.EncodeString(filter.Value));
            }

            envelope.AppendFormat("</{0}>", pageName);
            envelope.Append(CreateEnvelopeEnding(METHOD_NAME_CREATION));

            string value = CallWebService(new ServiceCallerParam
                {
                    Envelope = envelope.ToString(),
                    PageName = pageName
                });
            return value;
        }

        /// <summary>
        /// Sends Key first and then each field. A null value is turned into an empty string before
        /// encoding, so that field is sent as an empty element; the raw response is returned.
        /// </summary>
        internal string UpdateCard(string pageName, string key, IList<FilterCriteriaCommon> filterCriteries)
        {
            StringBuilder envelope = new StringBuilder();
            envelope.Append(CreateEnvelopeBegining(pageName, METHOD_NAME_UPDATE, true));
            envelope.AppendFormat("<{0}>", pageName);
            envelope.AppendFormat("<Key>{0}</Key>", key);

            foreach (FilterCriteriaCommon filter in filterCriteries)
            {
                envelope.AppendFormat("<{0}>{1}</{0}>", filter.FieldName, XmlHelper.EncodeString(filter.Value ?? ""));
            }

            envelope.AppendFormat("</{0}>", pageName);
            envelope.Append(CreateEnvelopeEnding(METHOD_NAME_UPDATE));

            string value = CallWebService(new ServiceCallerParam
                {
                    Envelope = envelope.ToString(),
                    PageName = pageName
                });
            return value;
        }

        #region Function

        /// <summary>
        /// Runs a page function: isCodeunit is false, so no FunctionName is set, and when
        /// hasRetrieveValue is set the returned blob goes to a new temporary file.
        /// </summary>
        internal FunctionResult ExecuteFunction(string pageName, string functionName, string key, IList<FilterCriteriaCommon> filterCriteries, bool hasRetrieveValue)
        {
            string envelopeStr = CreateFunctionEnvelope(pageName, functionName, key, filterCriteries, hasRetrieveValue);
            return CallWebServiceFunction(pageName, hasRetrieveValue, envelopeStr, functionName, true, null, false);
        }

        /// <summary>
        /// Element order is key, then the parameters in list order, then, only for functions that
        /// return a file, the empty base64Result and fileName output elements. A null parameter
        /// list sends just the key.
        /// </summary>
        private static string CreateFunctionEnvelope(string pageName, string functionName, string key, IList<FilterCriteriaCommon> filterCriteries, bool hasRetrieveValue)
        {
            StringBuilder envelope = new StringBuilder();
            envelope.Append(CreateEnvelopeBegining(pageName, functionName, true));
            envelope.AppendFormat("<key>{0}</key>", key);
            if (filterCriteries != null)
            {
                foreach (FilterCriteriaCommon parameter in filterCriteries)
                {
                    envelope.AppendFormat("<{0}>{1}</{0}>", parameter.FieldName, XmlHelper.EncodeString(parameter.Value));
                }
            }
            if (hasRetrieveValue)
            {
                envelope.Append(@"<base64Result></base64Result>");
                envelope.Append(@"<fileName></fileName>");
            }

            envelope.Append(CreateEnvelopeEnding(functionName));
            return envelope.ToString();
        }

        /// <summary>
        /// Like ExecuteFunction but with the blob envelope; a non-null filePath receives the
        /// returned blob, otherwise CallWebServiceFunction picks a temporary path.
        /// </summary>
        internal FunctionResult ExecuteBlobFunction(string pageName, string functionName, string key, bool hasRetrieveValue, FunctionExecuter.BlobFunctionMode mode, string content, string fileName, string filePath)
        {
            return CallWebServiceFunction(pageName, hasRetrieveValue, CreateBlobFunctionEnvelope(pageName, functionName, key, mode, content, fileName), functionName, true, filePath, false);
        }

        /// <summary>
        /// The action element holds the name of the mode enum value. Content and file name are sent
        /// only in IMP mode and only when non-empty; every other case sends the empty placeholders.
        /// For example, a non-IMP mode with content "abc" still sends an empty base64Result.
        /// </summary>
        private static string CreateBlobFunctionEnvelope(string pageName, string functionName, string key, FunctionExecuter.BlobFunctionMode mode, string content, string fileName)
        {
            var envelope = new StringBuilder();
            envelope.Append(CreateEnvelopeBegining(pageName, functionName, true));
            envelope.AppendFormat("<key>{0}</key>", key);
            envelope.AppendFormat("<action>{0}</action>", mode);

            if (!string.IsNullOrEmpty(content) && mode == FunctionExecuter.BlobFunctionMode.IMP)
            {
                envelope.AppendFormat("<base64Result>{0}</base64Result>", content);
            }
            else
            {
                envelope.Append(@"<base64Result></base64Result>");
            }

            if (!string.IsNullOrEmpty(fileName) && mode == FunctionExecuter.BlobFunctionMode.IMP)
            {
                envelope.AppendFormat("<fileName>{0}</fileName>", XmlHelper.EncodeString(fileName));
            }
            else
            {
                envelope.Append(@"<fileName></fileName>");
            }

            envelope.Append(CreateEnvelopeEnding(functionName));
            return envelope.ToString();
        }

        /// <summary>
        /// Takes one of two paths. With hasRetrieveValue, the response is streamed straight into
        /// the target file and the result carries FilePath and the parsed FileName. Without it, the
        /// response string is parsed into a new FunctionResult, so the filePath argument plays no
        /// part.
        /// </summary>
        private FunctionResult CallWebServiceFunction(string pageName, bool hasRetrieveValue, string envelope, string functionName, bool convertMessage, string filePath, bool isCodeunit)
        {
            var result = new FunctionResult
            {
                FilePath = filePath
            };

            if (hasRetrieveValue)
            {
                if (result.FilePath == null)
                {
                    // When no path is given, the file is named with a new GUID in the platform
                    // temp directory, so repeated calls never reuse a name.
                    result.FilePath = MNPlatform.Inst.SystemFileHelper.CombinePath(MNPlatform.Inst.FileHelper.GetTempDirectory(), Guid.NewGuid().ToString());
                }
                // Both the file stream and the response reader are disposed when the block ends,
                // even if parsing throws.
                using (var fileStream = MNPlatform.Inst.SystemFileHelper.OpenFile(result.FilePath, MNFileAccess.WriteNew))
                using (var ms = CallWebServiceReader(new ServiceCallerParam
                    {
                        Envelope = envelope,
                        PageName = pageName,
                        FunctionName = isCodeunit ? functionName : null
                    }))
                {
                    // The function name lets the parser find the result element of the response;
                    // the returned name is kept separate from the path where the data was saved.
                    result.FileName = FunctionResultParser.ParseAndSaveBlob(ms, fileStream, functionName);
                }
            }
            else
            {
                // For codeunit calls, functionName is passed so that the message name would be camelcased FunctionName + 'Result'.
                // For page-functions the message name is the full URI of the function call, so functionName is not needed.
                // Page-function call: http://schemas.microsoft.com/dynamicsnav/2007/12/service/PageName:FunctionName (no 'Result' suffix)
                // Codeunit response: http://schemas.microsoft.com/dynamicsnav/2007/12/service/codeunit/NavMobile:FunctionNameResult

                string returnedMessage = CallWebService(new ServiceCallerParam
                    {
                        Envelope = envelope,
                        PageName = pageName,
                        FunctionName = isCodeunit ? functionName : null
                    });
                result = FunctionResultParser.Parse(returnedMessage);
            }

            return result;
        }

        /// <summary>
        /// Calls the report codeunit with the report name as the method. The empty base64Result and
        /// fileName elements are always sent, whether or not hasRetrieveValue is set; filtcrit must
        /// not be null.
        /// </summary>
        public FunctionResult ExecuteReport(string reportName, IList<FilterCriteriaCommon> filtcrit, bool hasRetrieveValue)
        {
            StringBuilder envelope = new StringBuilder(CreateEnvelopeBegining("AldeLinReport", reportName, false));
            // Report parameter values are XML-encoded, like the filters in the other
            // envelopes.
            foreach (FilterCriteriaCommon filter in filtcrit)
            {
                envelope.AppendFormat("<{0}>{1}</{0}>", filter.FieldName, XmlHelper.EncodeString(filter.Value));
            }
            envelope.Append(@"<base64Result></base64Result>");
            envelope.Append(@"<fileName></fileName>");
            envelope.Append(CreateEnvelopeEnding(reportName));

            return CallWebServiceFunction("AldeLinReport", hasRetrieveValue, envelope.ToString(), reportName, false, null, true);
        }

        #endregion
        #endregion

        #region UploadService

        #region Upload filters and keys
        /// <summary>
        /// Stores the user's chosen sort key for a page on the server; ascending is sent as 1 or 0
        /// and the response is not used.
        /// </summary>
        internal void UploadUserKeySelection(int pageNo, int keyNo, bool ascending)
        {
            StringBuilder envelope = new StringBuilder(CreateEnvelopeBegining("AldeLinFunctions", "SaveUserKeySelection", false));
            envelope.AppendFormat("<page_No>{0}</page_No>", pageNo);
            envelope.AppendFormat("<key_No>{0}</key_No>", keyNo);
            envelope.AppendFormat("<ascending>{0}</ascending>", ascending ? 1 : 0);
            envelope.Append(CreateEnvelopeEnding("SaveUserKeySelection"));

            CallWebService(new ServiceCallerParam
                {
                    Envelope = envelope.ToString(),
                    PageName = "AldeLinFunctions",
                    FunctionName = "SaveUserKeySelection"
                });
        }

        /// <summary>
        /// Both the real filter text and its visible form are XML-encoded; the response is not
        /// used.
        /// </summary>
        internal void UploadFlowFilterItem(string pageName, string fieldName, string realValue, string visibleValue)
        {
            StringBuilder envelope = new StringBuilder(CreateEnvelopeBegining("AldeLinFunctions", "SaveFlowFilter", false));
            envelope.AppendFormat("<pageName>{0}</pageName>", pageName);
            envelope.AppendFormat("<fieldName>{0}</fieldName>", fieldName);
            envelope.AppendFormat("<filterText>{0}</filterText>", XmlHelper.EncodeString(realValue));
            envelope.AppendFormat("<filterTextVV>{0}</filterTextVV>", XmlHelper.EncodeString(visibleValue));
            envelope.Append(CreateEnvelopeEnding("SaveFlowFilter"));


            CallWebService(new ServiceCallerParam
                {
                    Envelope = envelope.ToString(),
                    PageName = "AldeLinFunctions",
                    FunctionName = "SaveFlowFilter"
                });
        }

        #endregion

        #region GPS Tracking
        /// <summary>
        /// Sends every position to the AldeLinCoordinate page in one CreateMultiple call. An empty
        /// list still sends an empty AldeLinCoordinate_List element.
        /// </summary>
        public void UploadGPSPositions(IList<GPSTrackingPosition> positions, string deviceId)
        {
            string pageName = "AldeLinCoordinate";
            StringBuilder envelope = new StringBuilder();
            envelope.Append(CreateEnvelopeBegining(pageName, METHOD_NAME_CREATION_MULTIPLE, true));
            envelope.Append(@"<AldeLinCoordinate_List>");
            foreach (GPSTrackingPosition position in positions)
            {
                // Each position becomes one AldeLinCoordinate record in a single CreateMultiple
                // call. Dates and decimals use the field-value converters so the server receives
                // its own formats.
                envelope.AppendFormat("<AldeLinCoordinate>" +
                                        "<DateTime_Created>{0}</DateTime_Created>" +
                                        "<Latitude>{1}</Latitude>" +
                                        "<Longitude>{2}</Longitude>" +
                                        "<Precision>{3}</Precision>" +
                                        "<Device_ID>{4}</Device_ID>" +
                                      "</AldeLinCoordinate>",
                                        DateTimeFieldValue.DateToRealValue(position.Time),
                                        DecimalFieldValue.DoubleToRealValue(position.Latitude),
                                        DecimalFieldValue.DoubleToRealValue(position.Longitude),
                                        DecimalFieldValue.DoubleToRealValue(position.Accuracy),
                                        deviceId
                                        );
            }
            envelope.Append(@"</AldeLinCoordinate_List>");
            envelope.Append(CreateEnvelopeEnding(METHOD_NAME_CREATION_MULTIPLE));

            string result = CallWebService(new ServiceCallerParam()
                {
                    Envelope = envelope.ToString(),
                    PageName = pageName
                });
            // The response goes to ParserBase.ParseBody, and its return value is not used.
            ParserBase.ParseBody(result);
        }
        #endregion

        /// <summary>
        /// Connection monitoring and waiting for logout are both off for this call, and the
        /// response is ignored.
        /// </summary>
        public void Logout()
        {
            StringBuilder envelope = new StringBuilder(CreateEnvelopeBegining("AldeLinFunctions", "Logout", false));
            envelope.Append(CreateEnvelopeEnding("Logout"));

            CallWebService(new ServiceCallerParam
                {
                    Envelope = envelope.ToString(),
                    PageName = "AldeLinFunctions",
                    FunctionName = "Logout",
                    WaitForLogout = false,
                    UseConnectionMonitoring = false
                });
        }

        /// <summary>
        /// Sends only the first character of the enum member's name; for example, a member named
        /// Large would send "L".
        /// </summary>
        internal void GetLogoPicture(LogoSize size, string filePath)
        {
            GetLogoPicture(size.ToString().Substring(0, 1), filePath);
        }

        /// <summary>
        /// The size code goes in unencoded, and the returned picture is written to filePath.
        /// </summary>
        internal void GetLogoPicture(string name, string filePath)
        {
            StringBuilder envelope = new StringBuilder(CreateEnvelopeBegining("AldeLinFunctions", "GetLogoPicture", false));
            envelope.AppendFormat("<size>{0}</size>", name);
            envelope.Append(@"<base64Result></base64Result>");
            envelope.Append(CreateEnvelopeEnding("GetLogoPicture"));
            CallWebServiceFunction("AldeLinFunctions", true, envelope.ToString(), "GetLogoPicture", false, filePath, true);
        }

        /// <summary>
        /// Fetches one page's JS template, named by serviceName, and writes the returned blob to
        /// filePath.
        /// </summary>
        internal void GetJSTemplate(string pageName, string filePath)
        {
            StringBuilder envelope = new StringBuilder(CreateEnvelopeBegining("AldeLinFunctions", "GetJSTemplate", false));
            envelope.AppendFormat("<serviceName>{0}</serviceName>", pageName);
            envelope.Append(@"<base64Result></base64Result>");
            envelope.Append(CreateEnvelopeEnding("GetJSTemplate"));
            CallWebServiceFunction("AldeLinFunctions", true, envelope.ToString(), "GetJSTemplate", false, filePath, true);
        }

        #region Offline

        /// <summary>
        /// Sends all change logs to the AldeLinOfflineModification page in one CreateMultiple call.
        /// The response reader is opened and disposed without being read, so its body is not parsed
        /// here.
        /// </summary>
        internal void UploadChangeLogsToAdmin(IEnumerable<UploadChangeLogInfo> infos)
        {
            StringBuilder envelope = new StringBuilder();
            envelope.Append(CreateEnvelopeBegining("AldeLinOfflineModification", METHOD_NAME_CREATION_MULTIPLE, true));
            envelope.Append(@"<AldeLinOfflineModification_List>");
            foreach (var info in infos)
            {
                AppendUploadEnvelope(envelope, info);
            }
            envelope.Append(@"</AldeLinOfflineModification_List>");
            envelope.Append(CreateEnvelopeEnding(METHOD_NAME_CREATION_MULTIPLE));
            
            using (var reader = CallWebServiceReader(new ServiceCallerParam
                {
                    Envelope = envelope.ToString(),
                    PageName = "AldeLinOfflineModification"
                }))
            {
            }
        }

        /// <summary>
        /// Reverts one entry; revertAll false means the given id and creation time are sent.
        /// </summary>
        internal void RevertChangeLogItem(string deviceId, int changeLogId, DateTime creationTime, bool revertRelated)
        {
            RevertChangeLogItem(deviceId, changeLogId, creationTime, revertRelated, false);
        }

        /// <summary>
        /// Passes id 0 and no creation time; revertAll replaces both before they are read, so the
        /// null time is never dereferenced.
        /// </summary>
        internal void RevertAllChangeLogItems(string deviceId)
        {
            RevertChangeLogItem(deviceId, 0, null, false, true);
        }

        /// <summary>
        /// With revertAll, the date is the fixed minimum "0001-01-01T00:00:00" and the id is 0.
        /// Otherwise creationTime must have a value, since reading Value of an empty nullable
        /// throws InvalidOperationException. revertRelated is written as the literal true or false.
        /// </summary>
        private void RevertChangeLogItem(string deviceId, int changeLogId, DateTime? creationTime, bool revertRelated, bool revertAll)
        {
            StringBuilder envelope = new StringBuilder(CreateEnvelopeBegining("AldeLinFunctions", METHOD_NAME_REVERT, false));
            envelope.AppendFormat("<deviceId>{0}</deviceId>", deviceId);
            envelope.AppendFormat("<createdDateTime>{0}</createdDateTime>", revertAll ? "0001-01-01T00:00:00" : ConvertCreationTimeToString(creationTime.Value));
            envelope.AppendFormat("<changeLogId>{0}</changeLogId>", revertAll ? 0 : changeLogId);
            envelope.AppendFormat("<revertRelated>{0}</revertRelated>", revertRelated ? "true" : "false");
            envelope.Append(CreateEnvelopeEnding(METHOD_NAME_REVERT));

            string result = CallWebService(new ServiceCallerParam
                {
                    Envelope = envelope.ToString(),
                    PageName = "AldeLinFunctions",
                    FunctionName = METHOD_NAME_REVERT
                });
            ParserBase.ParseBody(result);
        }

        /// <summary>
        /// downloadLimit becomes setSize and bookmarkKey continues a previous page, so change logs
        /// can be read in batches.
        /// </summary>
        internal StreamReader GetChangeLogItems(List<FilterCriteriaCommon> filters, int downloadLimit, string bookmarkKey)
        {
            return GetReadMultipleReader("AldeLinOfflineModification", downloadLimit, bookmarkKey, filters);
        }

        /// <summary>
        /// The check-out pair and the check-in pair are filled in separately. A missing id becomes
        /// 0 and a missing time becomes "0001-01-01T00:00:00", so either side can be left empty.
        /// </summary>
        internal void CheckoutChangeLogItem(string deviceId, int? checkOutChangeLogId, DateTime? checkOutCreationTime, int? checkInChangeLogId, DateTime? checkInCreationTime)
        {
            StringBuilder envelope = new StringBuilder(CreateEnvelopeBegining("AldeLinFunctions", METHOD_NAME_CHECKOUT, false));
            envelope.AppendFormat("<deviceId>{0}</deviceId>", deviceId);
            envelope.AppendFormat("<checkOutChangeLogId>{0}</checkOutChangeLogId>", checkOutChangeLogId.HasValue ? checkOutChangeLogId.Value : 0);
            envelope.AppendFormat("<checkOutCreatedDateTime>{0}</checkOutCreatedDateTime>", checkOutCreationTime.HasValue ? ConvertCreationTimeToString(checkOutCreationTime.Value) : "0001-01-01T00:00:00");
            envelope.AppendFormat("<checkInChangeLogId>{0}</checkInChangeLogId>", checkInChangeLogId.HasValue ? checkInChangeLogId.Value : 0);
            envelope.AppendFormat("<checkInCreatedDateTime>{0}</checkInCreatedDateTime>", checkInCreationTime.HasValue ? ConvertCreationTimeToString(checkInCreationTime.Value) : "0001-01-01T00:00:00");
            envelope.Append(CreateEnvelopeEnding(METHOD_NAME_CHECKOUT));

            string result = CallWebService(new ServiceCallerParam
                {
                    Envelope = envelope.ToString(),
                    PageName = "AldeLinFunctions",
                    FunctionName = METHOD_NAME_CHECKOUT
                });
            ParserBase.ParseBody(result);
        }

        /// <summary>
        /// Writes one AldeLinOfflineModification record. info.Id must have a value, and whenever
        /// ParentPageName is non-null so must ParentId, since both are read through Value. WS_Key,
        /// the parent block and the error message only appear when set; the modified-value lines
        /// come last.
        /// </summary>
        private static void AppendUploadEnvelope(StringBuilder envelope, UploadChangeLogInfo info)
        {
            const string ELEMENT_NAME = "AldeLinOfflineModification";
            const string COLUMN_NAME_ERROR_TYPE = "Error_Type";
            const string COLUMN_NAME_ERROR_MESSAGE = "Error_Message";
            const string COLUMN_NAME_OPERATION = "Operation";

            envelope.AppendFormat("<{0}>", ELEMENT_NAME);
            envelope.AppendFormat("<Query_ID>{0}</Query_ID>", info.QueryId);
            envelope.AppendFormat("<Service_Name>{0}</Service_Name>", info.PageName);
            envelope.AppendFormat("<{0}>{1}</{0}>", "Device_ID", info.DeviceId);
            envelope.AppendFormat("<Created_DateTime>{0}</Created_DateTime>", ConvertCreationTimeToString(info.CreationTime));
            envelope.AppendFormat("<{0}>{1}</{0}>", "Entry_ID", info.ChangeLogId);
            envelope.AppendFormat("<Offline_ID>{0}</Offline_ID>", info.Id.Value);
            envelope.AppendFormat("<{0}>{1}</{0}>", "Status", info.Status);

            if (info.Key != null)
            {
                envelope.AppendFormat("<{0}>{1}</{0}>", "WS_Key", info.Key);
            }

            envelope.AppendFormat("<{0}>{1}</{0}>", COLUMN_NAME_OPERATION, info.Type);
            // Client lines and the error message are cut to 250 characters and then encoded.
            envelope.AppendFormat("<Client_First_Line>{0}</Client_First_Line>", EncodeAndTruncateText(info.FirstLine));
            envelope.AppendFormat("<Client_Second_Line>{0}</Client_Second_Line>", EncodeAndTruncateText(info.SecondLine));

            if (info.ParentPageName != null)
            {
                envelope.AppendFormat("<Parent_Service_Name>{0}</Parent_Service_Name>", info.ParentPageName);
                envelope.AppendFormat("<{0}>{1}</{0}>", "Parent_WS_Key", info.ParentKey);
                envelope.AppendFormat("<Parent_Field_Name>{0}</Parent_Field_Name>", info.ParentFieldName);
                envelope.AppendFormat("<Parent_Offline_ID>{0}</Parent_Offline_ID>", info.ParentId.Value);
                envelope.AppendFormat("<Parent_Relation_No>{0}</Parent_Relation_No>", info.ParentRelationNo);
            }

            envelope.AppendFormat("<{0}>{1}</{0}>", COLUMN_NAME_ERROR_TYPE, info.ErrorType);

            if (!string.IsNullOrEmpty(info.ErrorMessage))
            {
                envelope.AppendFormat("<{0}>{1}</{0}>", COLUMN_NAME_ERROR_MESSAGE, EncodeAndTruncateText(info.ErrorMessage));
            }

            AddModifiedValuesToEnvelope(info.Parameters, envelope);

            envelope.AppendFormat("</{0}>", ELEMENT_NAME);
        }

        /// <summary>
        /// Builds an Update for one change-log record, always keyed by key. For example,
        /// stateUploadNeeded false with no parameters sends only
        /// &lt;AldeLinOfflineModification&gt;&lt;Key&gt;k&lt;/Key&gt;&lt;/AldeLinOfflineModification&gt;.
        /// </summary>
        private static string CreateUploadUpdateEnvelope(string key,
                                                         string cardKey,
                                                         CLStatus status, 
                                                         CLErrorType errorType,
                                                         string errorMessage,
                                                         string firstLine,
                                                         string secondLine,
                                                         IList<ChangeLogModifiedValue> parameters,
                                                         string temporaryOfflineKeyNewValue,
                                                         bool stateUploadNeeded)
        {
            const string ELEMENT_NAME = "AldeLinOfflineModification";
            const string COLUMN_NAME_KEY = "Key";
            const string COLUMN_NAME_ERROR_TYPE = "Error_Type";
            const string COLUMN_NAME_ERROR_MESSAGE = "Error_Message";

            StringBuilder envelope = new StringBuilder();
            envelope.Append(CreateEnvelopeBegining("AldeLinOfflineModification", METHOD_NAME_UPDATE, true));
            envelope.AppendFormat("<{0}>", ELEMENT_NAME);
            envelope.AppendFormat("<{0}>{1}</{0}>", COLUMN_NAME_KEY, key);

            // Status, error type and error message are sent only when state must be uploaded; a
            // null message is sent as an empty element.
            if (stateUploadNeeded)
            {
                envelope.AppendFormat("<{0}>{1}</{0}>", "Status", status);
                envelope.AppendFormat("<{0}>{1}</{0}>", COLUMN_NAME_ERROR_TYPE, errorType);
                envelope.AppendFormat("<{0}>{1}</{0}>", COLUMN_NAME_ERROR_MESSAGE, EncodeAndTruncateText(errorMessage ?? string.Empty));

                if (cardKey != null)
                {
                    envelope.AppendFormat("<{0}>{1}</{0}>", "WS_Key", cardKey);
                }
                if (temporaryOfflineKeyNewValue != null)
                {
                    envelope.AppendFormat("<TempOfflineKey_New_Value>{0}</TempOfflineKey_New_Value>", XmlHelper.EncodeString(temporaryOfflineKeyNewValue));
                }
            }

            // The client lines are sent whenever state is uploaded or any modified value exists,
            // so a values-only update still refreshes them.
            if (stateUploadNeeded || (parameters != null && parameters.Count > 0))
            {
                envelope.AppendFormat("<Client_First_Line>{0}</Client_First_Line>", EncodeAndTruncateText(firstLine));
                envelope.AppendFormat("<Client_Second_Line>{0}</Client_Second_Line>", EncodeAndTruncateText(secondLine));
            }

            AddModifiedValuesToEnvelope(parameters, envelope);

            envelope.AppendFormat("</{0}>", ELEMENT_NAME);
            envelope.Append(CreateEnvelopeEnding(METHOD_NAME_UPDATE));
            return envelope.ToString();
        }

        /// <summary>
        /// A null or empty list writes nothing, not even the wrapper element. The wrapper and each
        /// line element share the name Offline_Modification_Line.
        /// </summary>
        private static void AddModifiedValuesToEnvelope(IList<ChangeLogModifiedValue> parameters, StringBuilder envelope)
        {
            if (parameters == null || parameters.Count == 0)
            {
                return;
            }

            const string COLUMN_LINETYPE_NAME = "Offline_Modification_Line";
            const string COLUMN_NAME_KEY = "Key";
            const string COLUMN_NAME_FIELD_NAME = "Field_Name";
            const string COLUMN_NAME_ORIGINAL_VALUE = "Original_Value";
            const string COLUMN_NAME_ORIGINAL_VISIBLE_VALUE = "Original_Visible_Value";
            const string COLUMN_NAME_NEW_VALUE = "New_Value";
            const string COLUMN_NAME_NEW_VISIBLE_VALUE = "New_Visible_Value";

            envelope.AppendFormat("<{0}>", COLUMN_LINETYPE_NAME);
            foreach (ChangeLogModifiedValue parameter in parameters)
            {
                envelope.AppendFormat("<{0}>", COLUMN_LINETYPE_NAME);
                // Only values that already exist on the server carry a line Key, so lines without
                // one are sent keyless.
                if (parameter is ChangeLogModifiedValueUploaded)
                {
                    envelope.AppendFormat("<{0}>{1}</{0}>", COLUMN_NAME_KEY, ((ChangeLogModifiedValueUploaded)parameter).Key);
                }
                envelope.AppendFormat("<{0}>{1}</{0}>", COLUMN_NAME_FIELD_NAME, parameter.FieldName);
                // Raw original and new values are encoded at full length; only the visible values
                // are cut to 250 characters.
                envelope.AppendFormat("<{0}>{1}</{0}>", COLUMN_NAME_ORIGINAL_VALUE, XmlHelper.EncodeString(parameter.OriginalValue));
                envelope.AppendFormat("<{0}>{1}</{0}>", COLUMN_NAME_ORIGINAL_VISIBLE_VALUE, EncodeAndTruncateText(parameter.OriginalVisibleValue));
                envelope.AppendFormat("<{0}>{1}</{0}>", COLUMN_NAME_NEW_VALUE, XmlHelper.EncodeString(parameter.NewValue));
                envelope.AppendFormat("<{0}>{1}</{0}>", COLUMN_NAME_NEW_VISIBLE_VALUE, EncodeAndTruncateText(parameter.NewVisibleValue));
                envelope.AppendFormat("</{0}>", COLUMN_LINETYPE_NAME);
            }
            envelope.AppendFormat("</{0}>", COLUMN_LINETYPE_NAME);
        }

        /// <summary>
        /// Uses the same conversion as date field values, so change-log times go out in the
        /// server's date format.
        /// </summary>
        private static string ConvertCreationTimeToString(DateTime time)
        {
            return DateTimeFieldValue.DateToRealValue(time);
        }
        
        #endregion

        #region Record Linking

        /// <summary>
        /// page.Name serves as both the namespace path and the PageName; the key is sent as given
        /// and the raw response is returned.
        /// </summary>
        public string GetRecordIdFromKey(Page page, string key)
        {
            StringBuilder envelope = new StringBuilder();
            envelope.Append(CreateEnvelopeBegining(page.Name, METHOD_NAME_GET_REC_ID_FROM_KEY, true));
            envelope.AppendFormat("<Key>{0}</Key>", key);
            envelope.Append(CreateEnvelopeEnding(METHOD_NAME_GET_REC_ID_FROM_KEY));

            return CallWebService(new ServiceCallerParam
                {
                    Envelope = envelope.ToString(),
                    PageName = page.Name
                });
        }

        /// <summary>
        /// The record id is XML-encoded, and the raw response is returned for the caller to parse.
        /// </summary>
        public string ReadByRecordId(Page page, string recId)
        {
            StringBuilder envelope = new StringBuilder();
            envelope.Append(CreateEnvelopeBegining(page.Name, METHOD_NAME_READ_BY_REC_ID, true));
            envelope.AppendFormat("<recId>{0}</recId>", XmlHelper.EncodeString(recId));
            envelope.Append(CreateEnvelopeEnding(METHOD_NAME_READ_BY_REC_ID));

            return CallWebService(new ServiceCallerParam
                {
                    Envelope = envelope.ToString(),
                    PageName = page.Name
                });
        }

        #endregion

        /// <summary>
        /// Builds the envelope with CreateUploadUpdateEnvelope and returns the raw response from
        /// the AldeLinOfflineModification page.
        /// </summary>
        public string UpdateChangeLogItem(string key,
                                          string cardKey,
                                          CLStatus status,
                                          CLErrorType errorType,
                                          string errorMessage,
                                          string firstLine,
                                          string secondLine,
                                          IList<ChangeLogModifiedValue> parameters,
                                          string temporaryOfflineKeyNewValue,
                                          bool stateUploadNeeded)
        {
            string envelopeData = CreateUploadUpdateEnvelope(key, cardKey, status, errorType, errorMessage, firstLine, secondLine, parameters, temporaryOfflineKeyNewValue, stateUploadNeeded);

            return CallWebService(new ServiceCallerParam
                {
                    Envelope = envelopeData,
                    PageName = "AldeLinOfflineModification"
                });
        }

        /// <summary>
        /// The 250-character limit applies to the text before encoding, so the encoded output may
        /// be longer if escaping adds characters.
        /// </summary>
        private static string EncodeAndTruncateText(string value)
        {
            return XmlHelper.EncodeString(StringHelper.Truncate(value, 250));
        }

        #endregion

        /// <summary>
        /// Asks the codeunit for the server version and returns the text extracted by
        /// GetVersionNavParser.
        /// </summary>
        public string GetNAVVersion()
        {
            StringBuilder envelope = new StringBuilder(CreateEnvelopeBegining("AldeLinFunctions", "GetVersionNav", false));
            envelope.Append(CreateEnvelopeEnding("GetVersionNav"));

            string value = CallWebService(new ServiceCallerParam
                {
                    Envelope = envelope.ToString(),
                    PageName = "AldeLinFunctions",
                    FunctionName = "GetVersionNav"
                });
            return GetVersionNavParser.Parse(value);
        }

        /// <summary>
        /// Sends an empty user name with tokenRefresh false, so an O365 auth failure may still lead
        /// to one refresh.
        /// </summary>
        public string GetUserId()
        {
            return GetUserId(string.Empty, false);
        }

        /// <summary>
        /// Fixes the timeout at 5 for both the public call and the refresh check.
        /// </summary>
        private string GetUserId(string o365AuthToken, bool tokenRefresh)
        {
            return GetUserId(5, o365AuthToken, tokenRefresh);
        }

        /// <summary>
        /// The token is placed in _UserName without encoding. When tokenRefresh is true,
        /// RetryOnO365AuthError is off, so a failure during a refresh can't start a second refresh.
        /// If IsO365Auth is set, CallWebService&lt;T&gt; replaces NotDisplayableExceptionType
        /// before sending.
        /// </summary>
        private string GetUserId(int timeout, string o365AuthToken, bool tokenRefresh)
        {
            string functionName = "GetUserID";
            StringBuilder envelope = new StringBuilder(CreateEnvelopeBegining("AldeLinFunctions", functionName, false));
            envelope.AppendFormat("<_UserName>{0}</_UserName>", o365AuthToken);
            envelope.Append(CreateEnvelopeEnding(functionName));

            string value = CallWebService(new ServiceCallerParam
                {
                    Envelope = envelope.ToString(),
                    PageName = "AldeLinFunctions",
                    FunctionName = functionName,
                    Timeout = timeout,
                    WaitForLogout = false,
                    UseConnectionMonitoring = false,
                    RetryOnO365AuthError = !tokenRefresh,
                    NotDisplayableExceptionType = (tokenRefresh ? typeof(Exception) : null)
                });

            return FunctionResultParser.Parse(value).ReturnValue;
        }

        /// <summary>
        /// The empty files element is the output parameter; the caller owns the returned reader and
        /// must dispose it.
        /// </summary>
        internal StreamReader GetJSTemplates()
        {
            string functionName = "GetJSTemplates";
            StringBuilder envelope = new StringBuilder(CreateEnvelopeBegining("AldeLinFunctions", functionName, false));
            envelope.Append(@"<files></files>");
            envelope.Append(CreateEnvelopeEnding(functionName));

            return CallWebServiceReader(new ServiceCallerParam
                {
                    Envelope = envelope.ToString(),
                    PageName = "AldeLinFunctions",
                    FunctionName = functionName
                });
        }

        /// <summary>
        /// requestedBlobs is inserted exactly as passed, without encoding, and the response comes
        /// back as a reader the caller disposes.
        /// </summary>
        internal StreamReader GetConfigBlobs(string requestedBlobs)
        {
            string functionName = "GetConfigBlobs";
            StringBuilder envelope = new StringBuilder(CreateEnvelopeBegining("AldeLinFunctions", functionName, false));
            envelope.AppendFormat(@"<requestedBlobs>{0}</requestedBlobs>", requestedBlobs);
            envelope.Append(@"<files></files>");
            envelope.Append(CreateEnvelopeEnding(functionName));

            return CallWebServiceReader(new ServiceCallerParam
                {
                    Envelope = envelope.ToString(),
                    PageName = "AldeLinFunctions",
                    FunctionName = functionName
                });
        }

        /// <summary>
        /// Same shape as GetConfigBlobs, with requestedImages inserted as passed.
        /// </summary>
        internal StreamReader GetAppImages(string requestedImages)
        {
            string functionName = "GetAppImages";
            StringBuilder envelope = new StringBuilder(CreateEnvelopeBegining("AldeLinFunctions", functionName, false));
            envelope.AppendFormat(@"<requestedImages>{0}</requestedImages>", requestedImages);
            envelope.Append(@"<files></files>");
            envelope.Append(CreateEnvelopeEnding(functionName));

            return CallWebServiceReader(new ServiceCallerParam
                {
                    Envelope = envelope.ToString(),
                    PageName = "AldeLinFunctions",
                    FunctionName = functionName
                });
        }

        /// <summary>
        /// Asks the inner caller for the URL of the page's service by name.
        /// </summary>
        public string GetWebServiceURL(Page page)
        {
            return _AldeLinServiceCaller.GetWebServiceURL(page.Name);
        }

        /// <summary>
        /// The string variant of the shared call path, with the same O365 retry handling as the
        /// reader variant.
        /// </summary>
        public string CallWebService(ServiceCallerParam par)
        {
            return CallWebService<string>(_AldeLinServiceCaller.CallWebService, par);
        }

        /// <summary>
        /// The stream variant; on a successful retry the reader returned is the one from the
        /// repeated call.
        /// </summary>
        public StreamReader CallWebServiceReader(ServiceCallerParam par)
        {
            return CallWebService<StreamReader>(_AldeLinServiceCaller.CallWebServiceReader, par);
        }

        /// <summary>
        /// Mutates the ServiceCallerParam it is given. Only O365AuthenticationFailedException is
        /// caught, and every other exception reaches the caller unchanged.
        /// </summary>
        private T CallWebService<T>(Func<ServiceCallerParam, T> callFunction, ServiceCallerParam par)
        {
            try
            {
                if (_Configuration.IsO365Auth)
                {
                    // The app needs to download the configuration to check the required o365 rights, and only after that notify the connection state
                    par.NotDisplayableExceptionType = typeof(O365AuthenticationFailedException);
                }

                return callFunction(par);
            }
            catch (O365AuthenticationFailedException ex)
            {
                if (!par.RetryOnO365AuthError)
                {
                    // A bare throw keeps the original stack trace when the caller has ruled out
                    // retrying.
                    throw;
                }

                Trace.LogError(ex);

                // Logs the failure and then lets the refresh decide between repeating the call and
                // throwing.
                return HandleO365AuthException<T>(callFunction, par);
            }
        }

        /// <summary>
        /// Refreshes the token for the current user and checks that GetUserId returns the
        /// configured O365 user id. Only then does it save the token and repeat the original call
        /// once with the same par. Any failure ends in a thrown O365AuthenticationFailedException,
        /// and exceptions from the repeated call are not caught here.
        /// </summary>
        private T HandleO365AuthException<T>(Func<ServiceCallerParam, T> callFunction, ServiceCallerParam par)
        {
            O365AuthResult tokenResult = null;
            O365AuthenticationFailedException exc = null;
            try
            {
                // The platform factory creates the authenticator from the login configuration; any
                // exception from creating it or from the refresh is wrapped so the failure path
                // below handles it.
                IADAuthenticator authenticator = MNPlatform.Inst.CreateADAuthenticatorFunc(_Configuration);
                tokenResult = authenticator.RefreshToken(O365AuthResult.User);
            }
            catch (Exception ex)
            {
                exc = new O365AuthenticationFailedException(ex);
            }
            
            if (exc == null)
            {
                // The in-memory token is replaced before the user id is checked, while the
                // O365Token setting is written only after the check passes.
                O365AuthResult.Token = tokenResult.Token;

                string userName;
                // The stored WeakUserNameEncryption flag chooses which encryption builds the user
                // name sent to GetUserId.
                if (_LoginSettingDatabaseManager.LoadSettingBool("WeakUserNameEncryption"))
                {
                    userName = ConfigurationDownloader.CreateWeakEncryptedUserName(_Configuration, tokenResult);
                }
                else
                {
                    userName = ConfigurationDownloader.CreateEncryptedUserName(_Configuration, tokenResult);
                }
                
                string o365UserID = null;
                try
                {
                    // tokenRefresh true turns off the retry, so this check can't recurse into
                    // another refresh.
                    o365UserID = GetUserId(userName, true);
                }
                catch (Exception ex)
                {
                    Trace.LogError(ex);

                    // An existing O365 failure is kept as it is; any other error is wrapped so the
                    // same exception type is always thrown.
                    if (ex is O365AuthenticationFailedException)
                    {
                        exc = (O365AuthenticationFailedException)ex;
                    }
                    else
                    {
                        exc = new O365AuthenticationFailedException(ex);
                    }
                }

                if (exc == null)
                {
                    // String equality: a different user id, including a null one when an id is
                    // configured, counts as a failure even though the token refreshed.
                    if (_Configuration.O365UserID != o365UserID)
                    {
                        exc = new O365AuthenticationFailedException();
                    }
                    else
                    {                        
                        _LoginSettingDatabaseManager.SaveSetting("O365Token", tokenResult.Token);

                        // If the refresh is successful and GetUserId call succeeded (the user has rights now), load the configuration.
                        return callFunction(par);
                    }
                }
            }

            // Notifies a disconnected state only when the flag is set, passing the failure along.
            if (ConnectionStateChangedCallNeeded)
            {
                ConnectionStateManager.Inst.OnConnectionStateChanged(false, exc);
            }

            throw exc;
        }
    }

    #endregion
}
