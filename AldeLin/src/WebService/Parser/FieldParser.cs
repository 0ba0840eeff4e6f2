/*
 * Turns a SOAP response into a list of AldeLinField objects, one per result record. The
 * one-argument Parse delegates to the two-argument overload and drops the parsed document. That
 * overload gets the body from ParserBase.ParseBody, walks the result elements for "AldeLinField",
 * and has ParseField map each record by casting its child elements. Exceptions raised while
 * walking or mapping are wrapped in InvalidSOAPException, so one malformed record fails the whole
 * call rather than being skipped.
 */
using System;
using System.Collections.Generic;
using AldeLin.Utils;
using System.Xml.Linq;
using System.IO;
using AldeLin.WebService.Exceptions;
using AldeLin.Model.AldeLinConfiguration;

namespace AldeLin.WebService.Parser
{
    /// <summary>
    /// Maps one web-service record per field definition onto a AldeLinField; element names below
    /// must match the service's XML exactly, including case and underscores.
    /// </summary>
    public static class FieldParser
    {
        #region constants

        /// <summary>
        /// Each constant is the local name of one child element of a record; ParseField combines it
        /// with the page namespace, so a change here changes which element is read.
        /// </summary>
        private const string TAG_PAGE = "PageName";
        private const string TAG_FIELD = "FieldName";
        private const string TAG_LOCALIZED_FIELD = "LocalizedFieldName";
        private const string TAG_FIELD_TYPE = "FieldType";
        private const string TAG_MOBILE_TYPE = "MobileType";
        private const string TAG_FIELD_CLASS = "FieldClass";
        /// <summary>
        /// Read into FilterTypeName as raw text.
        /// </summary>
        private const string TAG_FLOW_FIELD_FILTER_TYPE = "FilterType";
        private const string TAG_OPTION_VALUES = "OptionValues";
        private const string TAG_OPTION_CAPTIONS = "OptionCaptions";
        /// <summary>
        /// This tag and the other flag tags below are read through a bool? cast, which accepts
        /// "true", "false", "1" and "0" and throws FormatException on any other text.
        /// </summary>
        private const string TAG_KEY_FIELD = "Key_Field";
        private const string TAG_REQUIRED_FOR_INSERT = "Required_for_Insert";
        private const string TAG_FIELD_DISPLAY_IN_MENU = "DisplayInMenu";
        private const string TAG_FIELD_EDITABLE = "Editable";
        private const string TAG_FIELD_CATEGORY_LOCALIZED_NAME = "CategoryLocalizedName";
        private const string TAG_FIELD_CATEGORY = "Category";
        private const string TAG_FIELD_FUNCTION = "Function_Name";
        private const string TAG_VISIBLE = "Visible";
        /// <summary>
        /// Field_No, Menu_Picture_Version and DataLength are read through int? casts, so "12" gives
        /// 12 while text such as "12.0" throws.
        /// </summary>
        private const string TAG_FIELD_NO = "Field_No";
        private const string TAG_MENU_PICTURE_VERSION = "Menu_Picture_Version";
        private const string TAG_DATA_LENGTH = "DataLength";
        private const string TAG_REG_EX = "RegExText";
        private const string TAG_REG_EX_RESULT = "RegExResult";
        private const string TAG_UPLOAD_OPERATION_RESULT = "UploadOperationResult";
        private const string TAG_JS_ON_PRESSED_DEFINED = "JS_OnPressed_Defined";
        private const string TAG_JS_ON_VALIDATE_DEFINED = "JS_OnValidate_Defined";
        private const string TAG_WORKFLOW_VALIDATION_BEHAVIOR = "ValidationBehavior";
        private const string TAG_WORKFLOW_VISIBLE_IN_STAGES = "Stages";
        /// <summary>
        /// Read through a double? cast, which parses with XML rules independent of culture: "0.5"
        /// works, "0,5" throws.
        /// </summary>
        private const string TAG_QUANTITY_INCREMENT = "QuantityIncrement";
        /// <summary>
        /// Unlike the other numeric tags, DecimalPlaces is kept as a string and is not parsed here.
        /// </summary>
        private const string TAG_DECIMAL_PLACES = "DecimalPlaces";

        #endregion

        // public functions
        #region public functions

        public static List<AldeLinField> Parse(StreamReader streamReader)
        {
            XDocument resDoc;
            // Callers of this overload get only the list; the parsed document is discarded.
            return Parse(streamReader, out resDoc);
        }

        public static List<AldeLinField> Parse(StreamReader reader, out XDocument xDoc)
        {
            List<AldeLinField> list = new List<AldeLinField>();
            // ParseBody runs outside the try, so its failures reach the caller unwrapped rather
            // than as InvalidSOAPException.
            XElement soap = ParserBase.ParseBody(reader, out xDoc);
            try
            {
                foreach (XElement item in ParserBase.GetResultElements("AldeLinField", soap))
                {
                    AldeLinField field = ParseField(item);
                    if (field != null)
                    {
                        list.Add(field);
                    }
                }
                return list;
            }
            catch (Exception ex)
            {
                // Wrapping here covers FormatException from the typed casts in ParseField, so a
                // single bad flag or number in any record loses the whole result.
                throw new InvalidSOAPException(ex);
            }
        }

        #endregion

        // static funtions
         #region static funtions

        private static AldeLinField ParseField(XElement item)
        {
            // All child elements are looked up in the page namespace for AldeLinField; an
            // element in any other namespace is treated as absent.
            string pageNamespace = ParserBase.GetPageXMLNamespace("AldeLinField");

            // A missing element makes its explicit cast yield null, both for strings and for the
            // nullable bool, int and double properties, so absent data stays null instead of false
            // or zero; only an element that is present with unparsable text throws.
            return new AldeLinField()
            {
                Name = (string) item.Element(XName.Get(TAG_FIELD, pageNamespace)),
                PageName = (string) item.Element(XName.Get(TAG_PAGE, pageNamespace)),
                TypeName = (string)item.Element(XName.Get(TAG_FIELD_TYPE, pageNamespace)),
                LocalizedName = (string)item.Element(XName.Get(TAG_LOCALIZED_FIELD, pageNamespace)),
                MobileTypeName = (string)item.Element(XName.Get(TAG_MOBILE_TYPE, pageNamespace)),
                OptionValues = (string)item.Element(XName.Get(TAG_OPTION_VALUES, pageNamespace)),
                OptionCaptions = (string)item.Element(XName.Get(TAG_OPTION_CAPTIONS, pageNamespace)),
                ClassName = (string)item.Element(XName.Get(TAG_FIELD_CLASS, pageNamespace)),
                FilterTypeName = (string)item.Element(XName.Get(TAG_FLOW_FIELD_FILTER_TYPE, pageNamespace)),
                IsKeyField = (bool?)item.Element(XName.Get(TAG_KEY_FIELD, pageNamespace)),
                IsDisplayInMenu = (bool?)item.Element(XName.Get(TAG_FIELD_DISPLAY_IN_MENU, pageNamespace)),
                IsEditable = (bool?)item.Element(XName.Get(TAG_FIELD_EDITABLE, pageNamespace)),
                IsVisible = (bool?)item.Element(XName.Get(TAG_VISIBLE, pageNamespace)),
                FunctionName = (string)item.Element(XName.Get(TAG_FIELD_FUNCTION, pageNamespace)),
                IsRequiredForInsert = (bool?)item.Element(XName.Get(TAG_REQUIRED_FOR_INSERT, pageNamespace)),
                CategoryLocalizedName = (string)item.Element(XName.Get(TAG_FIELD_CATEGORY_LOCALIZED_NAME, pageNamespace)),
                Category = (string)item.Element(XName.Get(TAG_FIELD_CATEGORY, pageNamespace)),
                No = (int?)item.Element(XName.Get(TAG_FIELD_NO, pageNamespace)),
                MenuPictureVersion = (int?)item.Element(XName.Get(TAG_MENU_PICTURE_VERSION, pageNamespace)),
                DataLength = (int?)item.Element(XName.Get(TAG_DATA_LENGTH, pageNamespace)),
                RegEx = (string)item.Element(XName.Get(TAG_REG_EX, pageNamespace)),
                RegExResultIndexes = (string)item.Element(XName.Get(TAG_REG_EX_RESULT, pageNamespace)),
                UploadOperationResult = (bool?)item.Element(XName.Get(TAG_UPLOAD_OPERATION_RESULT, pageNamespace)),
                JSOnPressedDefined = (bool?)item.Element(XName.Get(TAG_JS_ON_PRESSED_DEFINED, pageNamespace)),
                JSOnValidateDefined = (bool?)item.Element(XName.Get(TAG_JS_ON_VALIDATE_DEFINED, pageNamespace)),
                WorkflowValidationBehavior = (string)item.Element(XName.Get(TAG_WORKFLOW_VALIDATION_BEHAVIOR, pageNamespace)),
                WorkflowVisibleInStages = (string)item.Element(XName.Get(TAG_WORKFLOW_VISIBLE_IN_STAGES, pageNamespace)),
                QuantityIncrement = (double?)item.Element(XName.Get(TAG_QUANTITY_INCREMENT, pageNamespace)),
                DecimalPlaces = (string)item.Element(XName.Get(TAG_DECIMAL_PLACES, pageNamespace)),
            };
        }

        #endregion
    }
}
