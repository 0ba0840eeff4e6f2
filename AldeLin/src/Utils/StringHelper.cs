using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace AldeLin.Utils
{
    /// <summary>
    /// Contains helper methods related to strings, to facilitate portability.
    /// </summary>
    public static class StringHelper
    {
        /// <summary>
        /// Splits a string, where the substrings are separated by the specified delimiter string.
        /// </summary>
        /// <remarks>
        /// This method mimics the behaviour of <see cref="String.Split(string[], StringSplitOptions)" />, however WP 8.1
        /// runtime doesn't support the String.Split method overload where a string (and not a char) is specified as delimiter.
        /// </remarks>
        /// <param name="value">The string to split.</param>
        /// <param name="delimiter">The string delimiting the substrings.</param>
        /// <param name="skipEmpty">true to return only non-empty string segments, false if empty string segments should also be returned.</param>
        /// <returns>An array of the separated substrings.</returns>
        public static string[] Split(this string value, string delimiter, bool skipEmpty)
        {
            int i;
            var toSplit = value;
            var ret = new List<string>();
            // Example: "a,,b" with "," gives "a", "", "b", and skipEmpty gives "a", "b". The
            // remainder is always added, so "a," gives "a" and "".
            while ((i = toSplit.IndexOf(delimiter)) >= 0)
            {
                ret.Add(toSplit.Substring(0, i));
                toSplit = toSplit.Substring(i + delimiter.Length, toSplit.Length - (delimiter.Length + i));
            }

            ret.Add(toSplit);

            if (skipEmpty)
            {
                return ret.Where(s => s.Length > 0).ToArray();
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Prepare string for web client.
        /// Insert CR infront of LF unless a CR already exist.
        /// </summary>
        /// <param name="value"></param>
        public static string InsertCR(string value)
        {
            StringBuilder sb = new StringBuilder();
            char chLast = '\0';
            bool first = true;
            foreach (char ch in value)
            {
                // A leading LF is left without a CR. Example: "a\nb" becomes "a\r\nb", while
                // "a\r\nb" stays unchanged.
                if (!first && ch == '\n' && chLast != '\r')
                {
                    sb.Append('\r');
                }
                sb.Append(ch);
                chLast = ch;
                first = false;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Replace CR/LF with LF
        /// </summary>
        /// <param name="value"></param>
        public static string RemoveCR(string value)
        {
            // CRLF must be replaced first, so it becomes one LF rather than two. Example:
            // "a\r\nb\rc" becomes "a\nb\nc".
            return value.Replace("\r\n", "\n").Replace("\r", "\n");
        }

        /// <summary>
        /// Replace CR/LF with space
        /// </summary>
        /// <param name="value"></param>
        public static string RemoveNewLine(this string value)
        {
            // CRLF is replaced first, so each line break becomes a single space.
            return value.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
        }

        /// <summary>
        /// Replaces '\r' and '\n' with escaped
        /// </summary>
        /// <param name="value"></param>
        public static string ReplaceNewLineWithEscaped(string value)
        {
            // Backslashes already in the text are not escaped, so "\\n" and an escaped newline
            // look the same afterwards.
            return value.Replace("\r", @"\r").Replace("\n", @"\n");
        }

        /// <summary>
        /// Replace '\"' with '\\\"'
        /// </summary>
        /// <param name="value"></param>
        public static string ReplaceDoubleQuoteWithDoubleEscaped(string value)
        {
            return value.Replace("\"", "\\\"");
        }

        /// <summary>
        /// Replace ' with \'
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string ReplaceQuoteWithEscaped(string value)
        {
            return value.Replace("'", @"\'");
        }

        /// <summary>
        /// Replace ' with ''
        /// </summary>
        public static string ReplaceApostropheWithDoubleApostrophe(string value)
        {
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Replace \ with \\
        /// </summary>
        public static string ReplaceBackslashWithDoubleEscaped(string value)
        {
            return value.Replace(@"\", @"\\");
        }

        /// <summary>
        /// Html encode, but leave space as space.
        /// </summary>
        /// <param name="value"></param>
        public static string HtmlEncode(string value)
        {
            // WebUtility encodes markup characters but leaves spaces as they are.
            return WebUtility.HtmlEncode(value);
        }

        private static string SimpleHtmlEncode(string value)
        {
            if (value == null)
                return null;

            var result = new StringBuilder(value.Length);

            for (int i = 0, count = value.Length; i < count; i++)
            {
                switch (value[i])
                {
                    case '<':
                        result.Append("&lt;");
                        break;
                    case '>':
                        result.Append("&gt;");
                        break;
                    case '"':
                        result.Append("&quot;");
                        break;
                    case '&':
                        result.Append("&amp;");
                        break;
                    case '=':
                    default:
                        if (value[i] > 159)
                        {
                            result.Append("&#");
                            result.Append(((int)value[i]).ToString(CultureInfo.InvariantCulture));
                            result.Append(";");
                        }
                        else
                        {
                            result.Append(value[i]);
                        }

                        break;

                } 
            }
            return result.ToString();
        }
 
        /// <summary>
        /// Return true if all chars are in 0-9, a-f, A-F.
        /// </summary>
        public static bool IsHex(IEnumerable<char> chars)
        {
            // An empty sequence returns true.
            foreach (char c in chars)
            {
                bool isHex = ((c >= '0' && c <= '9') ||
                              (c >= 'a' && c <= 'f') || 
                              (c >= 'A' && c <= 'F'));

                if (!isHex)
                {
                    return false;
                }
            }

            return true;
        }

        public static string ReplaceCharacters(this string value, char[] charsToReplace, char newChar)
        {
            var sb = new StringBuilder(value);
            foreach (int c in charsToReplace)
            {
                // Characters are replaced one after another, so a later entry also affects
                // characters produced by an earlier replacement.
                sb.Replace((char)c, newChar);
            }
            return sb.ToString();
        }

        public static string Truncate(string value, int maxLength)
        {
            // Null and empty input are returned as they are. A negative maxLength throws.
            if (String.IsNullOrEmpty(value)) return value;
            return value.Substring(0, Math.Min(value.Length, maxLength));
        }

        public static string GetNumber(string value)
        {
            // Returns only the first run of digits, or an empty string if there is none. Example:
            // "No. 12-34" gives "12".
            return Regex.Match(value, @"\d+").Value;
        }

        public static IEnumerable<string> GetEnumValues(Enum enumeration)
        {
            // Returns all names of the enum's type, not the name of the given value.
            return Enum.GetNames(enumeration.GetType());
        }

        public static string Base64Encode(string plainText)
        {
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }

        public static string Base64Decode(string base64EncodedData)
        {
            // Both directions use UTF-8. Input that is not valid Base64 throws FormatException.
            byte[] base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
            return Encoding.UTF8.GetString(base64EncodedBytes, 0, base64EncodedBytes.Count());
        }
    }
}
