/*
 * Turns a SOAP response of AldeLinRelation records into AldeLinRelation objects along the same
 * path as the page parser. ParserBase.ParseBody gives the Body and GetResultElements gives the
 * records, then ParseRelation maps each record. Mapping errors are wrapped in
 * InvalidSOAPException.
 */
using System;
using System.IO;
using System.Xml.Linq;
using AldeLin.Model.AldeLinConfiguration;
using AldeLin.WebService.Exceptions;
using System.Collections.Generic;

namespace AldeLin.WebService.Parser
{
    public static class RelationParser
    {
        private const string TAG_RELATION_PAGE = "PageName";
        private const string TAG_RELATION_FIELD = "FieldName";
        private const string TAG_RELATION_NO = "Relation_No";
        private const string TAG_RELATED_PAGE = "RelatedPageName";
        private const string TAG_RELATED_PAGE_CODE_FIELD = "RelatedPgCodeFldName";
        private const string TAG_RELATED_PAGE_DESC_FIELD = "RelatedPgDescFldName";
        private const string TAG_SKIP_FOR_JAVASCRIPT = "Skip_for_JavaScript";

        public static List<AldeLinRelation> Parse(StreamReader streamReader)
        {
            XDocument xDoc;
            // The loaded XDocument is received and dropped.
            return Parse(streamReader, out xDoc);
        }

        public static List<AldeLinRelation> Parse(StreamReader reader, out XDocument xDoc)
        {
            var lines = new List<AldeLinRelation>();
            // Outside the try, so ParseBody's own exceptions reach the caller unwrapped.
            XElement body = ParserBase.ParseBody(reader, out xDoc);
            try
            {
                foreach (XElement item in ParserBase.GetResultElements("AldeLinRelation", body))
                {
                    AldeLinRelation relation = ParseRelation(item);
                    if (relation != null)
                    {
                        lines.Add(relation);
                    }
                }

                return lines;
            }
            catch (Exception ex)
            {
                throw new InvalidSOAPException(ex);
            }
        }

        private static AldeLinRelation ParseRelation(XElement item)
        {
            string nsprefix = ParserBase.GetPageXMLNamespace("AldeLinRelation");
            // Relation_No goes through a non-nullable int cast before being wrapped in Int32?, so
            // it is required. A record without it throws ArgumentNullException, and the whole list
            // is lost as InvalidSOAPException. Every other field comes back null when its element
            // is absent, using the AldeLinRelation page namespace.
            return new AldeLinRelation()
                {
                    RelationNo = new Int32?((int) item.Element(XName.Get(TAG_RELATION_NO, nsprefix))),
                    PageName = (string) item.Element(XName.Get(TAG_RELATION_PAGE, nsprefix)),
                    FieldName = (string) item.Element(XName.Get(TAG_RELATION_FIELD, nsprefix)),
                    RelatedPageName = (string) item.Element(XName.Get(TAG_RELATED_PAGE, nsprefix)),
                    RelatedPageCodeField = (string) item.Element(XName.Get(TAG_RELATED_PAGE_CODE_FIELD, nsprefix)),
                    RelatedPageDescField = (string) item.Element(XName.Get(TAG_RELATED_PAGE_DESC_FIELD, nsprefix)),
                    SkipForJavaScript = (bool?) item.Element(XName.Get(TAG_SKIP_FOR_JAVASCRIPT, nsprefix))
                };
        }
    }
}
