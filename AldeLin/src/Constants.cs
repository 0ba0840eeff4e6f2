/*
 * Shared store of string keys, names, defaults and limits, with no methods and no state. Every
 * member is a public const, so its value is copied into each compiled caller, and callers in other
 * assemblies keep the old value until they are rebuilt. The strings act as settings keys, server
 * page and function names, menu ids and message fragments, while the booleans and integers hold
 * defaults, limits and version steps. A few constants share the same value, so search by value as
 * well as by name before changing one.
 */
namespace AldeLin
{
    public static class Constants
    {
        /// <summary>
        /// Held as a string rather than a number; IAboutView.Init also takes the schema version as
        /// a string.
        /// </summary>
        public const string SCHEMA_VERSION = "4.9";
        /// <summary>
        /// As a const bool it is decided at compile time, so any if guarded by it is flagged
        /// unreachable while it is false.
        /// </summary>
        public const bool LOG_TO_FILE = false;

        /// <summary>
        /// Defaults for the login fields; several pair by name with the SETTINGS_ keys further
        /// down, such as SETTINGS_USERNAME and SETTINGS_DOMAIN.
        /// </summary>
        public const string USERNAME_DEFAULT_VALUE = "demouser";
        public const string PASSWORD_DEFAULT_VALUE = "<PASSWORD>";
        public const bool SSL_DEFAULT_VALUE = false;
        public const string SERVER_DEFAULT_VALUE = "10.168.1.136:7047";
        public const string DOMAIN_DEFAULT_VALUE = "lanvarel";
        public const string LANGUAGE_DEFAULT_VALUE = "HU";
        public const string COMPANY_DEFAULT_VALUE = "CRONUS Rt";
        public const string TENANT_DEFAULT_VALUE = "";
        public const string INSTANCE_DEFAULT_VALUE = "MNClientDev";
        public const bool CHECK_VALIDATE_LICENSE = false;

        public const bool SAVE_PASSWORD_DEFAULT_VALUE = true;

        /// <summary>
        /// The two page limits are 1000 and 0; going by its name, 0 stands for no limit, so a zero
        /// limit is not a limit of zero pages.
        /// </summary>
        public const int DOWNLOADABLE_PAGES_LIMIT = 1000;
        public const int DOWNLOADABLE_PAGES_NO_LIMIT = 0;

        /// <summary>
        /// Unlike the complete keys around it, this value ends in an underscore, as does
        /// DB_PREFIX_HIDDENFIELDS further down.
        /// </summary>
        public const string SETTINGS_LAST_SYNC_DATA_ = "SETTINGS_LASTSYNCDATA_";
        public const string SETTINGS_OFFLINE_DATA_DOWNLOADED = "SETTINGS_OFFLINE_DATA_DOWNLOADED";

        /// <summary>
        /// Setting keys whose values drop the SETTINGS_ prefix and use mixed casing; only
        /// SETTINGS_LANGUAGE has an all lower-case value, so copy each spelling exactly.
        /// </summary>
        public const string SETTINGS_USERNAME = "UserName";
        public const string SETTINGS_PASSWORD = "Password";
        public const string SETTINGS_SAVE_PASSWORD = "SavePassword";
        public const string SETTINGS_SSL = "UseSSL";
        public const string SETTINGS_SERVER = "Server";
        public const string SETTINGS_DOMAIN = "Domain";
        public const string SETTINGS_COMPANY = "Company";
        public const string SETTINGS_TENANT = "Tenant";
        public const string SETTINGS_INSTANCE = "Instance";
        public const string SETTINGS_LANGUAGE = "language";
        public const string SETTINGS_LICENSE_LAST_CHECK_DATE = "LicLastSyncDate";
        public const string SETTINGS_LICENSE_LAST_ERROR_DATE = "LicLastErrorDate";
        public const string SETTINGS_DEVICE_ID = "DeviceID";
        public const string SETTINGS_CHANGE_LOG_LAST_MODIFIED = "ChangeLogLastModified";

        public const string LICENSE_SERVER_URL = "http://license.example/AldeLin/AldeLinService.svc";

        /// <summary>
        /// Field names; FIELD_NAME_NO holds the same value "No" as NAV_BOOL_ENG_FILTER_STRING_NO
        /// further down.
        /// </summary>
        public const string FIELD_NAME_TABLENO = "TableNo";
        public const string FIELD_NAME_NO = "No";
        public const string FIELD_NAME_KEYBYFIELD = "KeyByField";

        public const string PageNoTagName = "Page_No";
        public const string KeyNoTagName = "Key_No";
        public const string AscendingTagName = "Ascending";

        #region Pages

        /// <summary>
        /// All nine page names share one common prefix followed by the page's role.
        /// </summary>
        public const string REPORT_PAGE_NAME = "AldeLinReports";
        public const string KEY_PAGE_NAME = "AldeLinKey";
        public const string CONDITION_PAGE_NAME = "AldeLinCondition";
        public const string FIELD_PAGE_NAME = "AldeLinField";
        public const string FILTER_PAGE_NAME = "AldeLinFilter";
        public const string OPERATION_PAGE_NAME = "AldeLinOperation";
        public const string PAGE_PAGE_NAME = "AldeLinPage";
        public const string RELATION_PAGE_NAME = "AldeLinRelation";
        public const string FUNCTIONS_PAGE_NAME = "AldeLinFunctions";

        #endregion

        #region Triggers

        /// <summary>
        /// Function names passed as strings; several values differ from their constant names, for
        /// example GET_MENU_FIELD_PICTURE_FUNCTION holds GetFunctionPicture and the GET_OPTMIZED_
        /// constants hold GetJSTemplates, GetConfigBlobs and GetAppImages.
        /// </summary>
        public const string INITIALIZE_CONFIGURATION_FUNCTION = "InitializeConfiguration";
        public const string CHECK_CONFIGURATION = "CheckConfiguration";
        public const string GET_MENU_PICTURE_FUNCTION = "GetMenuPicture";
        public const string GET_MENU_FIELD_PICTURE_FUNCTION = "GetFunctionPicture";
        public const string GET_LOGO_PICTURE_FUNCTION = "GetLogoPicture";
        public const string GET_USER_INFO_FUNCTION = "GetUserInfo";
        public const string GET_EXCHANGE_RATES = "GetExchangeRates";
        public const string GET_SERVER_DATE = "GetServerDate";
        public const string GET_PAGE_LAST_MODIFIED = "GetPageLastModified";
        public const string GET_LICENSE_INFO = "GetLicenseInfo";
        public const string SAVE_USER_KEYSELECTION = "SaveUserKeySelection";
        public const string SAVE_FLOWFILTER = "SaveFlowFilter";
        public const string LOGOUT_FUNCTION = "Logout";
        public const string GET_JS_TEMPLATE_FUNCTION = "GetJSTemplate";
        public const string GET_VERSION_NAV = "GetVersionNav";
        /// <summary>
        /// GetJSTemplates differs from GET_JS_TEMPLATE_FUNCTION's GetJSTemplate only by a trailing
        /// s, so the two are easy to swap by mistake.
        /// </summary>
        public const string GET_OPTMIZED_JS_TEMPLATE_FUNCTION = "GetJSTemplates";
        public const string GET_OPTMIZED_CONFIG_BLOBS_FUNCTION = "GetConfigBlobs";
        public const string GET_OPTMIZED_APP_IMAGES_FUNCTION = "GetAppImages";
        public const string GET_SCHEMA_ID_FUNCTION = "GetSchemaID";
        public const string GET_USER_ID_FUNCTION = "GetUserID";

        #endregion

        #region Settings

        /// <summary>
        /// Barcode setting keys; every value here starts with Setting except that of
        /// SETTING_BARCODE_FOCUS_BEHAVIOR, so search by value rather than by prefix.
        /// </summary>
        public const string SETTING_NEXT_FIELD_AFTER_SCAN = "SettingNextFieldAfterScan";
        public const string SETTING_BARCODE_PREFIX = "SettingBarcodePrefix";
        public const string SETTING_BARCODE_POSTFIX = "SettingBarcodePostfix";
        public const string SETTING_BARCODE_SCANNER_MODE = "SettingBarcodeScannerMode";
        public const string SETTING_BARCODE_FOCUS_BEHAVIOR = "BarcodeFocusBehavior";
        public const string SETTING_BARCODE_NFC_ENABLED = "SettingBarcodeNfcEnabled";
        public const string SETTING_BARCODE_MAX_TIME_DELTA = "SettingBarcodeMaxTimeDelta";
        public const string SETTING_BARCODE_TRANSLATIONS = "SettingBarcodeTranslations";
        public const string SETTING_BARCODE_SERIAL = "SettingBarcodeSerial";

        #endregion

        /// <summary>
        /// Kept as the string 0, not as a number.
        /// </summary>
        public const string QUERY_ID_DEFAULT_VALUE = "0";

        #region Menu

        /// <summary>
        /// Menu item ids; MENU_SETTINGS holds SETTINGS without the MENU_ prefix, and
        /// MENU_LOGIN_CONFIGURATION further down contains a space.
        /// </summary>
        public const string MENU_ATTENTION = "MENU_ATTENTION";
        public const string MENU_ABOUT = "MENU_ABOUT";
        public const string MENU_SYNC = "MENU_SYNC";
        public const string MENU_GO_OFFLINE = "MENU_GO_OFFLINE";
        public const string MENU_GO_ONLINE = "MENU_GO_ONLINE";
        public const string MENU_ADD_FAVORITE = "MENU_ADD_FAVORITE";
        public const string MENU_REMOVE_FAVORITE = "MENU_REMOVE_FAVORITE";
        public const string MENU_SETTINGS = "SETTINGS";
        public const string MENU_LOGOUT = "MENU_LOGOUT";
        public const string MENU_HELP = "MENU_HELP";

        #endregion

        /// <summary>
        /// Only the tail of a message, including its final period, unlike the complete sentence on
        /// the next line.
        /// </summary>
        public const string ERROR_MESSAGE_PART_ALREADY_DELETED = "does not exist.";
        public const string ERROR_MESSAGE_THERE_ARE_PENDING_UPLOADED_MODIFICATIONS = "Offline Admin Error: There are any pending log entries.";
        public const string DEMO_ATTENTION_ACCEPTED = "DemoAttentionAccepted";
        public const string MENU_NAME_SEARCH_TYPE = "SearchType";
        public const string DIALOG_NAME_FILTER_DIALOG = "FilterDialog";
        public const string USER_INFO_KEY_GPS_TRACKING_ENABLED = "GPSTrackingEnabled";
        public const string DB_PREFIX_HIDDENFIELDS = "HIDDENFIELDS_";
        public const string SIGNATURE_PATH_PARAM_NAME = "fileName";
        public const string MENU_LOGIN_CONFIGURATION = "LOGIN CONFIGURATIONS";
        public const string LOGIN_CONFIG_SAVED_NAME = "LOGIN_CONFIG_SAVED_NAME";
        /// <summary>
        /// Upper-case NOW, distinct from the DateOrTimeRealObjectType.Now enum member.
        /// </summary>
        public const string OPERATION_FILTER_VALUE_NOW = "NOW";
        public const string SETTINGS_BARCODE_CAMERA_ID = "BarcodeCameraId";
        public const string SETTINGS_SHOW_TOAST_MESSAGES = "ShowToastMessages";
        public const string MENU_SHORTCUT = "MENU_SHORTCUT";
        public const string MENU_ABOUT_THIS_PAGE = "MENU_ABOUT_THIS_PAGE";
        public const string SETTINGS_PLAY_SOUND_ON_MODIFICATION = "PlaySoundOnModification";
        public const string SETTINGS_USE_YOUR_LOCATION = "UseYourLocation";
        public const string SETTINGS_CLOSE_WINDOW_ON_ENTER_ESC = "CloseWindowOnEnterEsc";
        public const string SETTINGS_SHORTCUT_ENABLED = "ShortcutEnabled";
        /// <summary>
        /// Defaults sit next to their keys: shortcuts start disabled, and close on Enter or Esc
        /// starts enabled.
        /// </summary>
        public const bool SETTINGS_SHORTCUT_ENABLED_DEFAULT = false;
        public const bool SETTINGS_CLOSE_WINDOW_ON_ENTER_ESC_DEFAULT = true;
        public const string SETTINGS_DISABLE_VIRTUAL_KEYBOARD = "DisableVirtualKeyboard";

        /// <summary>
        /// Extensions are lower-case with no leading dot, with two spellings each for Excel and
        /// JPEG and one each for PDF and PNG.
        /// </summary>
        public const string FILE_EXTENSION_EXCEL = "xls";
        public const string FILE_EXTENSION_EXCEL_2 = "xlsx";
        public const string FILE_EXTENSION_PDF = "pdf";
        public const string FILE_EXTENSION_JPG = "jpg";
        public const string FILE_EXTENSION_JPG_2 = "jpeg";
        public const string FILE_EXTENSION_PNG = "png";

        /// <summary>
        /// Every GENERAL_SETTING_ constant's value begins with GENERAL_SETTING's value plus an
        /// underscore; GENERAL_CURRENT_CONN_STATE_MONITORING_INTERVAL does not.
        /// </summary>
        public const string GENERAL_SETTING = "GeneralSetting";
        public const string GENERAL_SETTING_OFFLINE_ADMIN_ENABLED = "GeneralSetting_OfflineAdminEnabled";
        public const string GENERAL_SETTING_GPS_MIN_DISTANCE = "GeneralSetting_GPS_MinimumDistance";
        public const string GENERAL_SETTING_GPS_MIN_TIME_INTERVAL = "GeneralSetting_GPS_MinimumTimeInterval";
        public const string GENERAL_SETTING_GPS_UPLOAD_INTREVAL = "GeneralSetting_GPS_UploadInterval";
        public const string GENERAL_SETTING_BACKGROUND_SYNC = "GeneralSetting_BGSync_Client_Type";
        public const string GENERAL_SETTING_BACKGROUND_INTERVAL = "GeneralSetting_BGSync_Interval";
        public const string GENERAL_SETTING_CONN_STATE_MONITORING_SET_BY_CLIENT = "GeneralSetting_ConnMonitoringSetByClient";
        public const string GENERAL_SETTING_CONN_STATE_MONITORING_INTERVAL = "GeneralSetting_ConnMonitoringInterval";
        /// <summary>
        /// Same value as SETTING_CONN_STATE_MONITORING_INTERVAL further down, so both names refer
        /// to one key.
        /// </summary>
        public const string GENERAL_CURRENT_CONN_STATE_MONITORING_INTERVAL = "ConnMonitoringInterval";
        public const string GENERAL_SETTING_CONN_MODE_SET_BY_CLIENT = "GeneralSetting_ConnModeSetByClient";
        public const string GENERAL_SETTING_CONN_MODE = "GeneralSetting_ConnMode";
        public const string SETTINGS_CURRENT_CONN_MODE = "CurrentConnectionMode";

        public const string USER_INFO_USER_ID = "UserID";
        public const string SETTINGS_PHOTO_SIZE_WIDTH = "SettingsPhotoSizeW";
        public const string SETTINGS_PHOTO_SIZE_HEIGHT = "SettingsPhotoSizeH";

        public const string SETTINGS_SERVER_TIME_ZONE = "ServerTimeZone";
        public const string SETTINGS_SERVER_TIME = "ServerTime";

        /// <summary>
        /// Per-user format and message-part keys, all with values starting with Up.
        /// </summary>
        public const string SETTINGS_USER_PERS_DATE_FORMAT = "UpDateFormat";
        public const string SETTINGS_USER_PERS_DATE_TIME_FORMAT = "UpDateTimeFormat";
        public const string SETTINGS_USER_PERS_DECIMAL_SEPARATOR = "UpDecimalSeparator";
        public const string SETTINGS_USER_PERS_MESSAGE_PART_ALREADY_DELETED = "UpMessagePartDoesNotExists";
        public const string SETTINGS_USER_PERS_MESSAGE_PART_OTHER_USER_HAS_MODIFIED = "UpMessagePartOtherUser";

        public const string NAV_BOOL_ENG_FILTER_STRING_YES = "Yes";
        public const string NAV_BOOL_ENG_FILTER_STRING_NO = "No";


        /// <summary>
        /// Time keys kept per kind of upload or replay; user key selection alone also has a
        /// before-last-upload key.
        /// </summary>
        public const string SETTINGS_FLOW_FILTER_LAST_UPLOAD_TIME = "FFLastUploadTime";
        public const string SETTINGS_FLOW_FILTER_LAST_REPLAY_TIME = "FFLastReplayTime";
        public const string SETTINGS_USER_KEY_SELECTION_LAST_UPLOAD_TIME = "UKSLastUploadTime";
        public const string SETTINGS_USER_KEY_SELECTION_BEFORE_LAST_UPLOAD_TIME = "UKSBeforeLastUploadTime";
        public const string SETTINGS_USER_KEY_SELECTION_LAST_REPLAY_TIME = "UKSLastReplayTime";
        public const string SETTINGS_CHANGELOG_LAST_REPLAY_TIME = "ChangeLogLastReplayTime";
        /// <summary>
        /// Keys for two database version numbers, one for cards and one general.
        /// </summary>
        public const string SETTINGS_DB_VERSION_CARDS = "DbVersionCards";
        public const string SETTINGS_DB_VERSION_GENERAL = "DbVersionGeneral";
        /// <summary>
        /// Integer version steps 1, 2 and 3, declared in ascending order.
        /// </summary>
        public const int DB_VERSION_1_BACKGROUND_SYNC = 1;
        public const int DB_VERSION_2_PARENT_INFO_TO_CHANGE_LOG = 2;
        public const int DB_VERSION_3_PROMPT_UPDATE = 3;
        public const string SETTINGS_LAST_CARD_IDS_MERGED = "LastCardIdsMerged";
        public const string SETTINGS_ADDON_VERSION_MAJOR = "AddonVersionMajor";
        public const string SETTINGS_ADDON_VERSION_MINOR = "AddonVersionMinor";

        /// <summary>
        /// Background sync key with its default beside it; the interval defaults 5 and 10 that
        /// follow are plain integers.
        /// </summary>
        public const string SETTINGS_BACKGROUND_SYNC_ENABLED = "BGSyncEnabled";
        public const bool BACKGROUND_SYNC_ENABLED_DEFAULT = false;
        public const string SETTINGS_BACKGROUND_SYNC_INTERVAL = "BGSyncInterval";
        public const int BACKGROUND_SYNC_INTERVAL_DEFAULT = 5;
        public const string SETTINGS_CHANGELOG_CLEANUP_INTERVAL = "ChangeLogCleanUpInterval";
        public const int CHANGELOG_CLEANUP_INTERVAL_DEFAULT = 10;
        public const string SETTINGS_BACKGROUND_SYNC_LAST_ERROR = "BGSyncLastError";
        public const string SETTINGS_BACKGROUND_SYNC_LAST_ERROR_TYPE = "BGSyncLastErrorType";
        public const string LAST_BACKGROUND_SYNC_TIME = "LastBackgroundSyncTime";
        public const string SETTINGS_APP_ICON_VERSION = "AppIconVersion";
        public const string SETTINGS_SCALE_FACTOR = "ScaleFactor";
        public const string SETTING_CONN_STATE_MONITORING_INTERVAL = "ConnMonitoringInterval";
        public const string SETTING_O_365_TOKEN = "O365Token";
        public const string SETTING_O_365_USER = "O365User";
        public const string LOGIN_CONFIG_SELECTED_NAME = "LoginConfigSelectedName";
        public const string SETTING_WEAK_USERNAME_ENCRYPTION = "WeakUserNameEncryption";
    }
}
