/*
 * Escapes text as XML element content by writing it through an XmlWriter; null or empty input
 * returns an empty string.
 */
using System.Text;
using System.Xml;

namespace AldeLin.Utils
{
    public static class XmlHelper
    {
        public static string EncodeString(string stringToEncode)
        {
            if (string.IsNullOrEmpty(stringToEncode))
            {
                return "";
            }
            StringBuilder sb = new StringBuilder(stringToEncode.Length);

            // Auto conformance allows bare text with no root element, and CheckCharacters false
            // turns off the writer's character validity checks.
            using (var writer = XmlWriter.Create(sb, new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Auto, CheckCharacters = false}))
            {
                writer.WriteString(stringToEncode);
            }
            return sb.ToString();
        }
    }
}
