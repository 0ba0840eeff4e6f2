/*
 * Loads a SOAP 1.1 response and returns the envelope's Body element. GetResultElements then picks
 * the record elements inside that Body, and GetPageXMLNamespace builds the namespace the records
 * use. The parser classes call ParseBody first and GetResultElements second. When loading fails,
 * the raw text is checked for an HTML marker, so an HTML page is reported as HtmlException instead
 * of InvalidSOAPException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using AldeLin.WebService.Exceptions;

namespace AldeLin.WebService.Parser
{
    public static class ParserBase
    {
        private const string ENVELOPE_NAMESPACE = "http://schemas.xmlsoap.org/soap/envelope/";

        public static XElement ParseBody(string soap)
        {
            XName envelope = XName.Get("Envelope", ENVELOPE_NAMESPACE);
            XName body = XName.Get("Body", ENVELOPE_NAMESPACE);

            try
            {
                // CheckCharacters is off, so characters outside the XML character set do not make
                // the load fail. If the root is not Envelope, the first Element call returns null
                // and the second throws, which the catch turns into InvalidSOAPException. A
                // missing Body simply returns null.
                using (var reader = XmlReader.Create(new StringReader(soap),
                                                 new XmlReaderSettings {CheckCharacters = false}))
                {
                    return
                        XDocument.Load(reader)
                                .Element(envelope)
                                .Element(body);
                }
            }
            catch (Exception ex)
            {
                // The search runs on the lowercased text, so "<HTML>" also counts.
                if (soap.ToLower().IndexOf("<html") >= 0)
                {
                    throw new HtmlException(soap);
                }
                throw new InvalidSOAPException(ex);
            }
        }

        public static XElement ParseBody(StreamReader streamReader)
        {
            XDocument xDoc;
            return ParseBody(streamReader, out xDoc);

        }

        public static XElement ParseBody(StreamReader streamReader, out XDocument xDoc)
        {
            XName envelope = XName.Get("Envelope", ENVELOPE_NAMESPACE);
            XName body = XName.Get("Body", ENVELOPE_NAMESPACE);

            try
            {
                using (
                    var reader = XmlReader.Create(streamReader, new XmlReaderSettings() { CheckCharacters = false }))
                {
                    xDoc = XDocument.Load(reader);
                    return xDoc.Element(envelope).Element(body);
                }
            }
            catch (Exception ex)
            {
                string content;

                try
                {
                    // The XmlReader does not close streamReader, so this reads whatever the
                    // XmlReader left unread. If that read fails, the original load error is
                    // reported instead.
                    content = streamReader.ReadToEnd();
                }
                catch (Exception)
                {
                    throw new InvalidSOAPException(ex);
                }
                if (content.ToLower().IndexOf("<html") >= 0)
                {
                    throw new HtmlException(content);
                }
                throw new InvalidSOAPException(ex);
            }
        }


        public static IEnumerable<XElement> GetResultElements(string pageName, XElement body)
        {

            // Three shapes are handled. With a ReadMultiple_Result child in the page namespace,
            // the records are the children of Body's first grandchild, e.g.
            // Body/ReadMultiple_Result/ReadMultiple_Result/AldeLinPage elements. Otherwise, if
            // Body has any child, its first child's children are returned, so
            // Body/Read_Result/AldeLinPage gives one record. An empty Body gives an empty
            // sequence.
            IEnumerable<XElement> items = body.Element(XName.Get("ReadMultiple_Result", GetPageXMLNamespace(pageName))) != null
                                             ? body.Elements()
                                                   .First()
                                                   .Elements()
                                                   .Take(1)
                                                   .Elements()
                                             : body.Elements().FirstOrDefault() != null
                                             ? body.Elements()
                                                   .First()
                                                   .Elements()
                                             : body.Elements();
            return items;
        }

		/// <summary>
		/// For example, "AldeLinPage" gives "urn:microsoft-dynamics-schemas/page/aldelinpage".
		/// </summary>
		public static string GetPageXMLNamespace(string pageName)
        {
            // Invariant lowercasing keeps the result independent of the current culture.
            string lcPageName = pageName.ToLowerInvariant();
            return "urn:microsoft-dynamics-schemas/page/" + lcPageName;
        }

    }
}
