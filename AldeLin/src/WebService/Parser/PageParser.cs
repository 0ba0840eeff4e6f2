/*
 * Turns a SOAP response read from a stream into a list of AldeLinPage objects, one per result
 * element. Parse passes the stream to ParserBase.ParseBody to get the SOAP Body. It then asks
 * ParserBase.GetResultElements for the record elements under that Body and maps each one through
 * ParsePage, which copies named child elements into page properties. Errors from loading the
 * envelope reach the caller as ParserBase raises them. Any error during the mapping loop is
 * wrapped in InvalidSOAPException, so one bad record discards the whole list.
 */
using System;
using System.IO;
using System.Xml.Linq;
using AldeLin.Model.AldeLinConfiguration;
using AldeLin.WebService.Exceptions;
using System.Collections.Generic;

namespace AldeLin.WebService.Parser
{
    /// <summary>
    /// Every member is static and only constants are stored, so calls share no data between them.
    /// </summary>
    public static class PageParser
    {
        /// <summary>
        /// Local names of the child elements read from each page record; ParsePage combines them
        /// with the page namespace, and XML names compare with case, so a name that differs even in
        /// letter case leaves its property null.
        /// </summary>
        private const String TAG_NAME = "Name";
        private const String TAG_LOCALIZED_NAME = "LocalizedName";
        private const String TAG_PAGE_TYPE = "Page_Type";
        private const String TAG_DISPLAY_IN_MENU = "DisplayInMenu";
        private const String TAG_MENU_PICTURE_VERSION = "Menu_Picture_Version";
        private const String TAG_INSERT = "Page_Insert";
        private const String TAG_UPDATE = "Page_Update";
        private const String TAG_DELETE = "Page_Delete";
        private const String TAG_FIRST_LINE_FORMAT = "First_Line_Format";
        private const String TAG_SECOND_LINE_FORMAT = "Second_Line_Format";
        private const String TAG_RELATED_PAGE_NAME = "RelatedPageName";
        /// <summary>
        /// Same text as TAG_MENU_PICTURE_VERSION; this is the constant ParsePage uses to fill
        /// MenuPictureVersion.
        /// </summary>
        private const String TAG_PICTURE_VERSION = "Menu_Picture_Version";
        private const String TAG_CATEGORY_LOCALIZED_NAME = "CategoryLocalizedName";
        /// <summary>
        /// The Order element is read as text into OrderIndex, so a value such as "10" stays the
        /// string "10" and no numeric check happens here.
        /// </summary>
        private const String TAG_ORDER = "Order";
        private const String TAG_DEFAULT_DRILL_DOWN = "Default_DrillDown";
        /// <summary>
        /// ParsePage stores this element's text in LastModifiedFieldName.
        /// </summary>
        private const String TAG_CHECK_FOR_SYNCHRONIZATION = "Check_for_Synchronization";
        private const String TAG_TABLE_NO = "Table_No";
        /// <summary>
        /// The only tag constant declared public, so code outside this class can build the same
        /// element name.
        /// </summary>
        public const String TAG_OBJECT_ID = "Object_ID";
        private const String TAG_DEFAULT_KEY_NO = "Default_Key_No";
        private const String TAG_DEFAULT_KEY_ASCENDING = "Default_Key_Ascending";
        private const String TAG_TABLETS_ONLY_DRILLDOWN = "Tablets_Only_DrillDown";
        private const String TAG_AUTO_REFRESH_ON_OPEN = "AutoRefreshOnOpen";
        private const String TAG_ON_OPEN_FUNCTION_NAME = "OnOpen_Function_Name";
        private const String TAG_ON_CLOSE_FUNCTION_NAME = "OnClose_Function_Name";
        /// <summary>
        /// Read into TemporaryOfflineKeyFieldName and, with the separator tag below, kept as raw
        /// strings; nothing here splits or joins key parts.
        /// </summary>
        private const String TAG_TEMPORARY_OFFLINE_KEY = "Temporary_Offline_Key";
        private const String TAG_TEMPORARY_OFFLINE_KEY_SEPARATOR = "Temp_Offline_Key_Separator";
        private const String TAG_SHORT_PAGE_NAME = "ShortPageName";
        private const String TAG_TEMPLATE_VERSION = "Template_Version";
        private const String TAG_UPLOAD_INSERTION_OPERATION = "Upload_Insertion_Operation";
        private const String TAG_UPLOAD_DELETION_OPERATION = "Upload_Deletion_Operation";
        private const String TAG_JS_ONINSERT_DEFINED = "JS_OnInsert_Defined";
        private const String TAG_JS_ONDELETE_DEFINED = "JS_OnDelete_Defined";
        private const String TAG_JS_ONOPEN_DEFINED = "JS_OnOpen_Defined";
        private const String TAG_JS_ONCLOSE_DEFINED = "JS_OnClose_Defined";
        private const String TAG_SHOW_FILTER_PANEL_AUTO = "Show_Filter_Panel_Auto";
        private const String TAG_HIDE_CARD_REFRESH = "Hide_Card_Refresh";
        private const String TAG_HIDE_CARD_HIDE_FIELDS = "Hide_Card_Hide_Fields";
        private const String TAG_HIDE_CARD_FLOW_FILTERS = "Hide_Card_Flow_Filters";
        private const String TAG_HIDE_CARD_NAVIGATE = "Hide_Card_Navigate";
        private const String TAG_HIDE_LIST_SORT = "Hide_List_Sort";
        private const String TAG_HIDE_LIST_REFRESH = "Hide_List_Refresh";
        private const String TAG_HIDE_LIST_FILTER = "Hide_List_Filter";
        private const String TAG_HIDE_LIST_FLOW_FILTERS = "Hide_List_Flow_Filters";
        private const String TAG_HIDE_MAIN_TITLE_NEW_PREFIX = "Hide_Main_Title_New_Prefix";
        private const String TAG_HIDE_CARD_TITLE_PREFIX = "Hide_Card_Title_Prefix";
        private const string TAG_HIDE_DRILLDOWN_TITLE_PREFIX = "Hide_Drilldown_Title_Prefix";
        private const String TAG_WORKFLOW_AUTO_NEXT_STAGE = "AutoNextStage";
        private const String TAG_WORKFLOW_BACK_NEXT_VISIBLE = "BackNextVisible";
        /// <summary>
        /// Stages and StageCodes are each copied as one string, and nothing here splits them.
        /// </summary>
        private const String TAG_WORKFLOW_STAGE_TITLES = "Stages";
        private const String TAG_WORKFLOW_STAGE_CATEGORY_CODES = "StageCodes";
        private const String TAG_WORKFLOW_RESTART_FROM_STAGE = "RestartFromStage";
        /// <summary>
        /// Read as int?, so "250" gives 250 and a missing element gives null, while text such as
        /// "1,000" fails the conversion and aborts the whole parse.
        /// </summary>
        private const String TAG_CHUNK_SIZE = "ChunkSize";
        private const String TAG_SHOW_SOURCE_FIELD_NAME = "ShowSourceFieldName";
        private const String TAG_MAIN_MENU_ACTION = "MainMenuAction";

        /// <summary>
        /// For callers that do not need the loaded document; the XDocument is received and then
        /// dropped.
        /// </summary>
        public static List<AldeLinPage> Parse(StreamReader streamReader)
        {
            XDocument xDoc;
            return Parse(streamReader, out xDoc);
        }

        /// <summary>
        /// Also hands back the full loaded XDocument through xDoc, which ParseBody assigns before
        /// moving to the Body, so the caller can read parts of the envelope outside the Body.
        /// </summary>
        public static List<AldeLinPage> Parse(StreamReader reader, out XDocument xDoc)
        {
            var lines = new List<AldeLinPage>();
            // Called outside the try, so HtmlException and InvalidSOAPException from ParseBody
            // reach the caller without a second wrapping. A response without a Body element
            // returns null here and then fails inside the try.
            XElement body = ParserBase.ParseBody(reader, out xDoc);
            AldeLinPage page;

            try
            {
                // Records are looked up with the AldeLinPage page namespace; the sequence is
                // walked lazily by this loop, so errors while walking the Body are also caught
                // below.
                foreach (XElement item in ParserBase.GetResultElements("AldeLinPage", body))
                {
                    page = ParsePage(item);
                    if (page != null)
                    {
                        lines.Add(page);
                    }
                }

                return lines;
            }
            catch (Exception ex)
            {
                // Wraps conversion errors from ParsePage, for example the FormatException raised
                // when DisplayInMenu holds "yes", passing the original exception to
                // InvalidSOAPException.
                throw new InvalidSOAPException(ex);
            }
        }

        /// <summary>
        /// Element names are looked up in the page namespace for "AldeLinPage". An element in any
        /// other namespace counts as missing and leaves its property null.
        /// </summary>
        private static AldeLinPage ParsePage(XElement item)
        {
            // Rebuilt for every record, but it depends only on the fixed page name, so every
            // record in a response gets the same namespace.
            string nsprefix = ParserBase.GetPageXMLNamespace("AldeLinPage");
            // Each explicit XElement conversion yields null for a missing element, so absent
            // fields become null rather than defaults. For present elements, bool? accepts true,
            // false, 1 and 0 in any letter case, and int? expects plain invariant digits such as
            // "42"; any other text throws and aborts the parse. String fields take the element's
            // full text, so an empty element gives "" rather than null.
            return new AldeLinPage()
                {
                    Name = (string) item.Element(XName.Get(TAG_NAME, nsprefix)),
                    LocalizedName = (string) item.Element(XName.Get(TAG_LOCALIZED_NAME, nsprefix)),
                    TypeName = (string) item.Element(XName.Get(TAG_PAGE_TYPE, nsprefix)),
                    DisplayInMenu = (bool?) item.Element(XName.Get(TAG_DISPLAY_IN_MENU, nsprefix)),
                    FirstLineFormat = (string) item.Element(XName.Get(TAG_FIRST_LINE_FORMAT, nsprefix)),
                    SecondLineFormat = (string) item.Element(XName.Get(TAG_SECOND_LINE_FORMAT, nsprefix)),
                    RelatedPageName = (string) item.Element(XName.Get(TAG_RELATED_PAGE_NAME, nsprefix)),
                    MenuPictureVersion = (int?) item.Element(XName.Get(TAG_PICTURE_VERSION, nsprefix)),

                    InsertAllowed = (bool?) item.Element(XName.Get(TAG_INSERT, nsprefix)),
                    UpdateAllowed = (bool?) item.Element(XName.Get(TAG_UPDATE, nsprefix)),
                    DeleteAllowed = (bool?) item.Element(XName.Get(TAG_DELETE, nsprefix)),
                    CategoryLocalizedName = (string) item.Element(XName.Get(TAG_CATEGORY_LOCALIZED_NAME, nsprefix)),
                    OrderIndex = (string) item.Element(XName.Get(TAG_ORDER, nsprefix)),
                    DefaultDrillDown = (string) item.Element(XName.Get(TAG_DEFAULT_DRILL_DOWN, nsprefix)),
                    LastModifiedFieldName = (string) item.Element(XName.Get(TAG_CHECK_FOR_SYNCHRONIZATION, nsprefix)),
                    TableNo = (int?) item.Element(XName.Get(TAG_TABLE_NO, nsprefix)),
                    ObjectID = (int?) item.Element(XName.Get(TAG_OBJECT_ID, nsprefix)),
                    DefaultKeyNo = (int?) item.Element(XName.Get(TAG_DEFAULT_KEY_NO, nsprefix)),
                    DefaultKeyAscending = (bool?) item.Element(XName.Get(TAG_DEFAULT_KEY_ASCENDING, nsprefix)),
                    TabletsOnlyDrillDown = (bool?) item.Element(XName.Get(TAG_TABLETS_ONLY_DRILLDOWN, nsprefix)),
                    AutoRefreshOnOpen = (bool?) item.Element(XName.Get(TAG_AUTO_REFRESH_ON_OPEN, nsprefix)),
                    OnOpenFunctionName = (string) item.Element(XName.Get(TAG_ON_OPEN_FUNCTION_NAME, nsprefix)),
                    OnCloseFunctionName = (string) item.Element(XName.Get(TAG_ON_CLOSE_FUNCTION_NAME, nsprefix)),
                    TemplateVersion = (int?) item.Element(XName.Get(TAG_TEMPLATE_VERSION, nsprefix)),
                    UploadInsertionOperation = (bool?) item.Element(XName.Get(TAG_UPLOAD_INSERTION_OPERATION, nsprefix)),
                    UploadDeletionOperation = (bool?) item.Element(XName.Get(TAG_UPLOAD_DELETION_OPERATION, nsprefix)),
                    TemporaryOfflineKeyFieldName =
                        (string) item.Element(XName.Get(TAG_TEMPORARY_OFFLINE_KEY, nsprefix)),
                    TemporaryOfflineKeySeparator =
                        (string) item.Element(XName.Get(TAG_TEMPORARY_OFFLINE_KEY_SEPARATOR, nsprefix)),
                    ShortPageName = (string) item.Element(XName.Get(TAG_SHORT_PAGE_NAME, nsprefix)),
                    JSOnInsertDefined = (bool?) item.Element(XName.Get(TAG_JS_ONINSERT_DEFINED, nsprefix)),
                    JSOnDeleteDefined = (bool?) item.Element(XName.Get(TAG_JS_ONDELETE_DEFINED, nsprefix)),
                    JSOnOpenDefined = (bool?) item.Element(XName.Get(TAG_JS_ONOPEN_DEFINED, nsprefix)),
                    JSOnCloseDefined = (bool?) item.Element(XName.Get(TAG_JS_ONCLOSE_DEFINED, nsprefix)),
                    ShowFilterPanelAuto = (bool?) item.Element(XName.Get(TAG_SHOW_FILTER_PANEL_AUTO, nsprefix)),
                    HideCardRefresh = (bool?) item.Element(XName.Get(TAG_HIDE_CARD_REFRESH, nsprefix)),
                    HideCardHideFields = (bool?) item.Element(XName.Get(TAG_HIDE_CARD_HIDE_FIELDS, nsprefix)),
                    HideCardFlowFilters = (bool?) item.Element(XName.Get(TAG_HIDE_CARD_FLOW_FILTERS, nsprefix)),
                    HideCardNavigate = (bool?) item.Element(XName.Get(TAG_HIDE_CARD_NAVIGATE, nsprefix)),
                    HideListSort = (bool?) item.Element(XName.Get(TAG_HIDE_LIST_SORT, nsprefix)),
                    HideListRefresh = (bool?) item.Element(XName.Get(TAG_HIDE_LIST_REFRESH, nsprefix)),
                    HideListFilter = (bool?) item.Element(XName.Get(TAG_HIDE_LIST_FILTER, nsprefix)),
                    HideListFlowFilters = (bool?)item.Element(XName.Get(TAG_HIDE_LIST_FLOW_FILTERS, nsprefix)),
                    HideMainTitleNewPrefix = (bool?) item.Element(XName.Get(TAG_HIDE_MAIN_TITLE_NEW_PREFIX, nsprefix)),
                    HideCardTitlePrefix = (bool?) item.Element(XName.Get(TAG_HIDE_CARD_TITLE_PREFIX, nsprefix)),
                    HideDrilldownTitlePrefix = (bool?) item.Element(XName.Get(TAG_HIDE_DRILLDOWN_TITLE_PREFIX, nsprefix)),
                    WorkflowAutoNextStage = (bool?) item.Element(XName.Get(TAG_WORKFLOW_AUTO_NEXT_STAGE, nsprefix)),
                    WorkflowBackNextVisible = (bool?) item.Element(XName.Get(TAG_WORKFLOW_BACK_NEXT_VISIBLE, nsprefix)),
                    WorkflowStageTitles = (string) item.Element(XName.Get(TAG_WORKFLOW_STAGE_TITLES, nsprefix)),
                    ChunkSize  = (int?) item.Element(XName.Get(TAG_CHUNK_SIZE, nsprefix)),
                    WorkflowStageCodes = (string) item.Element(XName.Get(TAG_WORKFLOW_STAGE_CATEGORY_CODES, nsprefix)),
                    WorkflowRestartFromStageCode = (string) item.Element(XName.Get(TAG_WORKFLOW_RESTART_FROM_STAGE, nsprefix)),
                    ShowSourceFieldName = (bool?) item.Element(XName.Get(TAG_SHOW_SOURCE_FIELD_NAME, nsprefix)),
                    MainMenuActionName = (string) item.Element(XName.Get(TAG_MAIN_MENU_ACTION, nsprefix))
                };
        }
    }
}
