/*
 * Pulls the faultstring text from the first element of a SOAP fault body, returning null when that
 * element is absent.
 */
using System.Linq;
using System.Xml.Linq;
using AldeLin.WebService.Exceptions;

namespace AldeLin.WebService.Parser
{
    public static class FaultParser
    {
        public static string Parse(string soap)
        {
            XElement body = ParserBase.ParseBody(soap);
            // faultstring is looked up without a namespace, and an empty body makes First() throw.
            return (string)body.Elements().First().Element("faultstring");
        }
    }
}
