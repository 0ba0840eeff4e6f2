/*
 * Turns SOAP responses about uploaded offline modifications into ChangeLogItemUploaded objects,
 * each carrying its list of modified field values. ParseStatuses reads every item of a status
 * response through ParseStatus, while Parse fills one object with keys only. Both hand each item
 * element to parseModifiedValues to read its nested line elements. All element lookups use the
 * single NAMESPACE built from the page name. Any failure inside the two public methods is rethrown
 * as InvalidSOAPException with the original as the inner exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using AldeLin.Card.FieldValues;
using AldeLin.Offline;
using AldeLin.WebService.Exceptions;

namespace AldeLin.WebService.Parser
{
    /// <summary>
    /// Reads Web Service resultset and fills ChangeLog entity.
    /// </summary>
    public class ChangeLogItemParser
    {
        /// <summary>
        /// Built from TAG_PAGE_MAIN lowercased, so the element names below are looked up in the
        /// namespace "urn:microsoft-dynamics-schemas/page/aldelinofflinemodification"; renaming
        /// the page constant changes every lookup.
        /// </summary>
        private static string NAMESPACE = "urn:microsoft-dynamics-schemas/page/" + TAG_PAGE_MAIN.ToLower();

        public const string TAG_PAGE_MAIN = "AldeLinOfflineModification";
        public const string TAG_PAGE_LINE = "Offline_Modification_Line";
        public const string TAG_NAME_USER_ID = "User_ID";
        public const string TAG_NAME_DEVICE_ID = "Device_ID";
        public const string TAG_NAME_ID = "Entry_ID";
        public const string TAG_NAME_STATUS = "Status";
        public const string TAG_NAME_CARD_KEY = "WS_Key";
        public const string TAG_NAME_PARENT_CARD_KEY = "Parent_WS_Key";
        public const string TAG_NAME_ERROR_MESSAGE = "Error_Message";
        public const string TAG_NAME_ERROR_TYPE = "Error_Type";
        public const string TAG_NAME_LAST_MODIFIED_TIME = "Last_Modified_DateTime";
        public const string TAG_NAME_CREATION_TIME = "Created_DateTime";
        public const string TAG_NAME_CREATION_TIME_2 = "Created_DateTime2";
        public const string TAG_NAME_LINE_NO = "Line_No";
        public const string TAG_NAME_MODIFICATION_FIELD_NAME = "Field_Name";
        public const string TAG_NAME_MODIFICATION_ORI_VALUE = "Original_Value";
        public const string TAG_NAME_MODIFICATION_ORI_VISIBLE_VALUE = "Original_Visible_Value";
        public const string TAG_NAME_MODIFICATION_NEW_VALUE = "New_Value";
        public const string TAG_NAME_MODIFICATION_NEW_VISIBLE_VALUE = "New_Visible_Value";
        public const string MAIN_LINE_NO = "0"; //This line denotes the queried ChangeLog items, there could be modified field values within the item

        public static IList<ChangeLogItemUploaded> ParseStatuses(StreamReader reader)
        {
            var changeLogList = new List<ChangeLogItemUploaded>();
            XElement resultSet;

            try
            {
                resultSet = ParserBase.ParseBody(reader);

                // First() takes the body's first child, Take(1) takes that element's first child
                // if there is one, and the children of that are the items; an empty body throws,
                // but an empty result element just yields an empty list.
                IEnumerable<XElement> itemsElements = resultSet.Elements().First().Elements().Take(1).Elements();

                foreach (XElement itemEle in itemsElements)
                {
                    changeLogList.Add(ParseStatus(itemEle));
                }

                return changeLogList;
            }
            catch (Exception ex)
            {
                // The wrapping covers both the XML parsing and every conversion error thrown in
                // ParseStatus, such as a missing Entry_ID or an unknown status name.
                throw new InvalidSOAPException(ex);
            }
        }

        private static ChangeLogItemUploaded ParseStatus(XElement statusElement)
        {
            var changeLogItem = new ChangeLogItemUploaded()
            {
                Id = (int)statusElement.Element(XName.Get(TAG_NAME_ID, NAMESPACE)),
                Status = (CLStatus)Enum.Parse(typeof(CLStatus), (string)statusElement.Element(XName.Get(TAG_NAME_STATUS, NAMESPACE)), true),
                CardKey = (string)statusElement.Element(XName.Get(TAG_NAME_CARD_KEY, NAMESPACE)),
                ParentCardKey = (string)statusElement.Element(XName.Get(TAG_NAME_PARENT_CARD_KEY, NAMESPACE)),
                ErrorType = (CLErrorType)Enum.Parse(typeof(CLErrorType), (string)statusElement.Element(XName.Get(TAG_NAME_ERROR_TYPE, NAMESPACE)), true),
                ErrorText = (string)statusElement.Element(XName.Get(TAG_NAME_ERROR_MESSAGE, NAMESPACE)),
                LastModifiedTime = DateTimeFieldValue.RealValueToDate((string)statusElement.Element(XName.Get(TAG_NAME_LAST_MODIFIED_TIME, NAMESPACE))),
                CreationTime = DateTimeFieldValue.RealValueToDate((string)statusElement.Element(XName.Get(TAG_NAME_CREATION_TIME, NAMESPACE))).Value,
                Key = (string)statusElement.Element(XName.Get("Key", NAMESPACE)),
                ModifiedValues = parseModifiedValues(statusElement, false)
            };

            return changeLogItem;
        }

        public static ChangeLogItemUploaded Parse(StreamReader reader)
        {
            var changeLogItem = new ChangeLogItemUploaded();
            XElement resultSet;

            try
            {
                resultSet = ParserBase.ParseBody(reader);
                // Unlike ParseStatuses, this uses First() at both levels, so a response without
                // the inner result element throws instead of returning an empty object.
                IEnumerable<XElement> itemsElements = resultSet.Elements().First().Elements().First().Elements();

                // Each item overwrites the same three properties, so with several items the
                // returned object holds the values of the last one, and with none it stays as
                // constructed.
                foreach (XElement itemEle in itemsElements)
                {
                    changeLogItem.Key = (string)itemEle.Element(XName.Get("Key", NAMESPACE));
                    changeLogItem.CardKey = (string)itemEle.Element(XName.Get(TAG_NAME_CARD_KEY, NAMESPACE));
                    changeLogItem.ModifiedValues = parseModifiedValues(itemEle, true);
                }

                return changeLogItem;
            }
            catch (Exception ex)
            {
                throw new InvalidSOAPException(ex);
            }
        }

        private static IList<ChangeLogModifiedValueUploaded> parseModifiedValues(XElement changeLogElement, bool parseKey)
        {
            // The lines sit inside a wrapper element that has the same name as each line, so the
            // first matching child is the wrapper and its matching children are the lines.
            XElement changeLogItems = changeLogElement.Elements(XName.Get(TAG_PAGE_LINE, NAMESPACE)).FirstOrDefault();
            if (changeLogItems == null)
            {
                // An empty array rather than null lets callers enumerate ModifiedValues without a
                // null check when an item has no lines.
                return new ChangeLogModifiedValueUploaded[0];
            }

            var modifiedValues = new List<ChangeLogModifiedValueUploaded>();

            foreach (XElement itemEle in changeLogItems.Elements(XName.Get(TAG_PAGE_LINE, NAMESPACE)))
            {
                var changeLogModifiedValue = new ChangeLogModifiedValueUploaded();
                if (parseKey)
                {
                    // The line Key is read only on request, which Parse makes and ParseStatus does
                    // not.
                    changeLogModifiedValue.Key = (string)itemEle.Element(XName.Get("Key", NAMESPACE));
                }
                changeLogModifiedValue.FieldName = (string)itemEle.Element(XName.Get(TAG_NAME_MODIFICATION_FIELD_NAME, NAMESPACE));
                changeLogModifiedValue.OriginalValue = (string)itemEle.Element(XName.Get(TAG_NAME_MODIFICATION_ORI_VALUE, NAMESPACE));
                changeLogModifiedValue.OriginalVisibleValue = (string)itemEle.Element(XName.Get(TAG_NAME_MODIFICATION_ORI_VISIBLE_VALUE, NAMESPACE));
                changeLogModifiedValue.NewValue = (string)itemEle.Element(XName.Get(TAG_NAME_MODIFICATION_NEW_VALUE, NAMESPACE));
                changeLogModifiedValue.NewVisibleValue = (string)itemEle.Element(XName.Get(TAG_NAME_MODIFICATION_NEW_VISIBLE_VALUE, NAMESPACE));

                modifiedValues.Add(changeLogModifiedValue);
            }

            return modifiedValues;
        }
    }
}
