/*
 * Returns the text of the first child of the first element in the SOAP body. A missing element or
 * a parse error becomes an InvalidSOAPException.
 */
namespace AldeLin.WebService.Parser
{
    using AldeLin.WebService.Exceptions;
    using System;
    using System.Linq;
    using System.Xml.Linq;
    
    public class GetVersionNavParser
    {
        internal static string Parse(string soap)
        {
            try
            {
                XElement body = ParserBase.ParseBody(soap);
                XElement xmlResult = body.Elements().First();
                XElement resultValue = xmlResult.Elements().First();
                return resultValue.Value;
            }
            catch (Exception ex)
            {
                throw new InvalidSOAPException(ex);
            }
        }
    }
}
