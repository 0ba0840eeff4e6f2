/*
 * Reads AldeLinOperation records from a SOAP response stream into a list and can also hand back
 * the parsed XDocument. ParserBase.ParseBody loads the response and GetResultElements picks out
 * the record elements. ParseOperation then maps each record's fields, using the namespace of the
 * AldeLinOperation page.
 */
namespace AldeLin.WebService.Parser
{
    using AldeLin.Model.AldeLinConfiguration;
    using AldeLin.WebService.Exceptions;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml.Linq;

    public static class OperationParser
    {
        private const string TAG_OPERATIONS_PAGE = "PageName";
        private const string TAG_OPERATIONS_FIELD = "FieldName";
        private const string TAG_OPERATION_RELATION_NO = "Relation_No";
        private const string TAG_OPERATION_TYPE = "Operation_Type";
        private const string TAG_OPERATION_DEST_FIELD_NAME = "DestFieldName";
        private const string TAG_OPERATION_SRC_FIELD_NAME = "SourceFieldName";
        private const string TAG_OPERATION_FILTER_VALUE = "FilterValue";
        private const string TAG_OPERATION_FILTER_TYPE = "FilterType";

        public static List<AldeLinOperation> Parse(StreamReader streamReader)
        {
            XDocument document;
            // The parsed document is discarded here.
            return Parse(streamReader, out document);
        }

        public static List<AldeLinOperation> Parse(StreamReader reader, out XDocument xDoc)
        {
            List<AldeLinOperation> operations = new List<AldeLinOperation>();
            // ParseBody runs outside the try, so its exceptions reach the caller unwrapped; xDoc
            // is set before any record is read.
            XElement xmlFilters = ParserBase.ParseBody(reader, out xDoc);

            try
            {
                foreach (XElement xmlItem in ParserBase.GetResultElements("AldeLinOperation", xmlFilters))
                {
                    AldeLinOperation item = ParseOperation(xmlItem);

                    if (item != null)
                    {
                        operations.Add(item);
                    }
                }

                return operations;
            }
            catch (Exception ex)
            {
                throw new InvalidSOAPException(ex);
            }
        }

        private static AldeLinOperation ParseOperation(XElement item)
        {
            // The namespace is looked up again for every record.
            string NAMESPACE = ParserBase.GetPageXMLNamespace("AldeLinOperation");

            // RelationNo is the only required field: a missing or non-integer value throws and
            // aborts the whole list as an InvalidSOAPException. The string fields become null when
            // absent.
            return new AldeLinOperation
            {
                RelationNo = (int)item.Element(XName.Get(TAG_OPERATION_RELATION_NO, NAMESPACE)),
                PageName = (string)item.Element(XName.Get(TAG_OPERATIONS_PAGE, NAMESPACE)),
                FieldName = (string)item.Element(XName.Get(TAG_OPERATIONS_FIELD, NAMESPACE)),
                OperationType = (string)item.Element(XName.Get(TAG_OPERATION_TYPE, NAMESPACE)),
                DestFieldName = (string)item.Element(XName.Get(TAG_OPERATION_DEST_FIELD_NAME, NAMESPACE)),
                SourceFieldName = (string)item.Element(XName.Get(TAG_OPERATION_SRC_FIELD_NAME, NAMESPACE)),
                FilterValue = (string)item.Element(XName.Get(TAG_OPERATION_FILTER_VALUE, NAMESPACE)),
                FilterType = (string)item.Element(XName.Get(TAG_OPERATION_FILTER_TYPE, NAMESPACE))
            };
        }
    }


}
