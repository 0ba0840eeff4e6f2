/*
 * Pulls results out of SOAP function responses in two ways. Parse loads the whole body and keeps
 * the text of the return_value child of the first body element. ParseAndSaveBlob streams a
 * response, decodes the base64Result element straight into the caller's stream, and returns the
 * fileName text found next to it. ReadBlob is the shared chunked base64 copier, and
 * MultipleFileDataParser also uses it.
 */
namespace AldeLin.WebService.Parser
{
    using AldeLin.Card;
    using AldeLin.Card.Exceptions;
    using AldeLin.Utils;
    using AldeLin.WebService.Exceptions;
    using System;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;

    public static class FunctionResultParser
    {
        private const string TAG_DATA = "base64Result";
        private const string TAG_NAME = "fileName";
        private const string TAG_RETURN_VALUE = "return_value";

        public static FunctionResult Parse(string soap)
        {
            FunctionResult funcResult = new FunctionResult();

            try
            {
                XElement body = ParserBase.ParseBody(soap);
                // The first child of the body is taken as the function response; an empty body
                // makes First throw, and that ends up as an InvalidSOAPException.
                XElement func = body.Elements().First();
                // If return_value appears more than once, the last one wins; if it is absent,
                // ReturnValue keeps its constructed value.
                foreach (var item in func.Elements())
                {
                    if (item.Name.LocalName == TAG_RETURN_VALUE)
                    {
                        funcResult.ReturnValue = item.Value;
                    }
                }
                return funcResult;
            }
            catch (HtmlException)
            {
                // HtmlException and InvalidSOAPException are rethrown unchanged, so only other
                // failures are wrapped in a new InvalidSOAPException.
                throw;
            }
            catch (InvalidSOAPException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidSOAPException(ex);
            }
        }

        public static string ParseAndSaveBlob(StreamReader reader, Stream output, string functionName)
        {
            byte[] buffer = new byte[1024];

            string fileName = null;
            bool hasData = false;

            using (XmlReader xmlReader = XmlReader.Create(reader))
            {
                // The search starts at the element named after the function plus "_Result"; if
                // that element never appears, nothing is read and NoFunctionResultException is
                // thrown below.
                if (xmlReader.ReadToFollowing(functionName + "_Result"))
                {
                    // positioned marks that the reader already sits on an unread node, so the loop
                    // must examine that node before calling Read again.
                    bool positioned = false;
                    while (positioned || xmlReader.Read())
                    {
                        positioned = false;
                        if (xmlReader.NodeType == XmlNodeType.Element)
                        {
                            if (xmlReader.Name == TAG_DATA)
                            {
                                try
                                {
                                    ReadBlob(output, buffer, xmlReader);
                                }
                                catch (XmlException xe)
                                {
                                    // A failure whose message contains "-1" is logged and reported
                                    // as NoFunctionResultException; any other XmlException
                                    // propagates as it is.
                                    if (xe.Message.Contains("-1"))
                                    {
                                        Trace.LogError(xe);
                                        throw new NoFunctionResultException();
                                    }
                                    else
                                    {
                                        throw;
                                    }
                                }

                                hasData = true;

                                // Data and file name may arrive in either order; the loop stops as
                                // soon as both have been seen.
                                if (fileName != null)
                                {
                                    break;
                                }
                            }
                            if (xmlReader.Name == TAG_NAME)
                            {
                                // ReadElementContentAsString leaves the reader on the node after
                                // this element, so positioned is set to keep the next iteration
                                // from skipping that node.
                                fileName = xmlReader.ReadElementContentAsString();
                                if (hasData) break;
                                positioned = true;
                            }
                        }
                    }
                }
            }

            if (!hasData)
            {
                throw new NoFunctionResultException();
            }

            // This is null when data arrived without a fileName element.
            return fileName;
        }
		
        /// <summary>
        /// Decodes the current element's base64 content into output, writing at most buffer.Length
        /// bytes per chunk, until the reader returns 0.
        /// </summary>
        public static void ReadBlob(Stream output, byte[] buffer, XmlReader xmlReader)
        {
            int count = 0;
            while ((count = xmlReader.ReadElementContentAsBase64(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, count);
            }
        }
    }
}
