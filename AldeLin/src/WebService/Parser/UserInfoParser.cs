/*
 * Flattens the children of an XML element into a dictionary from local element name to text,
 * ignoring namespaces.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using AldeLin.WebService.Exceptions;

namespace AldeLin.WebService.Parser
{
    public static class UserInfoParser
    {
        public static Dictionary<string, string> Parse(XElement soap)
        {
            var lines = new Dictionary<string, string>();
            try
            {
                foreach (XElement item in soap.Elements())
                {
                    string name = item.Name.LocalName;
                    string value = item.Value;
                    // Value joins the text of all descendants. Elements with empty text are
                    // skipped, and a repeated name keeps the last value seen.
                    if (!String.IsNullOrEmpty(name) && !String.IsNullOrEmpty(value))
                        lines[name] = value;

                }

                return lines;
            }
            catch (Exception ex)
            {
                throw new InvalidSOAPException(ex);
            }
        }

    }
}
