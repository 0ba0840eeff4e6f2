/*
 * Parses filter expressions typed as text. ParseComparison finds one comparison operator and its
 * operand, ParseBetween splits a "min..max" range, and ParseOr splits alternatives on "|". Each
 * parser first asks GetApostrophes for the quoted ranges of the text and skips operators that fall
 * inside them, so quoted literals may hold operator characters. Quoting is only recognised in
 * SpaceRemovingType.TrimIfApostrophed mode; in every other mode the range list is empty and
 * operators match anywhere. ReplaceSpaces and RemoveAposthropes normalise the extracted values
 * under the same mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AldeLin.Database
{
    /// <summary>
    /// Result of ParseComparison. Value is the operand with the operator text removed, Operator is
    /// the normalised operator (a one-sided ".." becomes "&lt;="), and OperatorOriginal is the text
    /// actually matched.
    /// </summary>
    public class ComparisonParts
    {
        public string Value { get; set; }
        public string Operator { get; set; }
        public string OperatorOriginal { get; set; }
        /// <summary>
        /// True when the operator was not at index 0. "5.." and "5=" give true, while "..5" and
        /// "&lt;=5" give false.
        /// </summary>
        public bool ValueOperatorOrder { get; set; }
    }

    /// <summary>
    /// Bounds returned by ParseBetween; either may be empty when ".." sits at one end of the text.
    /// </summary>
    public class BetweenParts
    {
        public string MinValue { get; set; }
        public string MaxValue { get; set; }
    }

    public class OrOperatorParts
    {
        public string[] Values { get; set; }
    }

    public class ExpressionParser
    {
        public const string OPERATOR_EQUAL = "=";
        public const string OPERATOR_NOT_EQUAL = "<>";
        public const string OPERATOR_BETWEEN = "..";
        public const string OPERATOR_GREATER_THEN = ">";
        public const string OPERATOR_GREATER_THEN_OR_EQUAL = ">=";
        public const string OPERATOR_LESS_THEN = "<";
        public const string OPERATOR_LESS_THEN_OR_EQUAL = "<=";
        public const string OPERATOR_OR = "|";

        public const char APOSTROPHE = '\'';

        /// <summary>
        /// Order matters because the first match wins. ".." and the two-character operators come
        /// before "&lt;", "&gt;" and "=", so "&lt;=5" is read as "&lt;=" and not as "&lt;" or "=".
        /// </summary>
        private static readonly string[] OPERATORS = new string[] { OPERATOR_BETWEEN, OPERATOR_LESS_THEN_OR_EQUAL, OPERATOR_GREATER_THEN_OR_EQUAL, OPERATOR_NOT_EQUAL,
                                                           OPERATOR_LESS_THEN,OPERATOR_GREATER_THEN,OPERATOR_EQUAL, OPERATOR_OR};
        /// <summary>
        /// Used when parseOnlyEquals is set, so only "&lt;&gt;" and "=" can match.
        /// </summary>
        private static readonly string[] EQUAL_OPERATORS = new string[] { OPERATOR_NOT_EQUAL, OPERATOR_EQUAL };

        public ComparisonParts ParseComparison(string exp, SpaceRemovingType removeSpaces, bool parseOnlyEquals)
        {
            // Spaces are handled before apostrophes are located, so the ranges index the same
            // string that IndexOf searches.
            exp = ReplaceSpaces(exp, removeSpaces);

            IList<KeyValuePair<int, int>> apostrophes = GetApostrophes(exp, removeSpaces);

            foreach (string op in parseOnlyEquals ? EQUAL_OPERATORS : OPERATORS)
            {
                // Only the first occurrence of each operator is examined; if it lies inside
                // quotes, that operator is passed over.
                int opIndex = exp.IndexOf(op);
                if (opIndex >= 0 && !IsBetweenAposthropes(apostrophes, opIndex))
                {
                    if (op == OPERATOR_BETWEEN)
                    {
                        // In "1...5", opIndex moves from 1 to 2, so the operator is taken as the
                        // last two dots.
                        if (opIndex > 0 && exp.Length > opIndex + 2 && exp[opIndex + 2] == OPERATOR_BETWEEN[1])
                        {
                            opIndex++; //we found <...>, we need <..>
                        }
                        // "1..5" has text on both sides and goes on to the next operator. "..5"
                        // (index 0) and "5.." (index 1, not below 3 - 2) stay as one-sided bounds.
                        if (opIndex > 0 && opIndex < exp.Length - op.Length) continue; //Search for another op, this is a range between two values
                    }

                    // "|" can match here but never yields a comparison; alternatives are handled
                    // by ParseOr, and the loop ends with null.
                    if (op == OPERATOR_OR) continue;

                    // Every occurrence of the operator text is removed, not just the matched one.
                    // The result is space-handled again because removal can expose spaces: ">= 5"
                    // under Trim becomes " 5", then "5".
                    return new ComparisonParts()
                    {
                        ValueOperatorOrder = opIndex > 0,
                        Operator = OPERATOR_BETWEEN == op ? OPERATOR_LESS_THEN_OR_EQUAL : op,
                        OperatorOriginal = op,
                        Value = ReplaceSpaces(exp.Replace(op, string.Empty), removeSpaces)
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// Unlike ParseComparison, the whole text is not space-handled first; only the two halves
        /// are.
        /// </summary>
        public BetweenParts ParseBetween(string exp, SpaceRemovingType removeSpaces)
        {
            int opIndex = -1;

            IList<KeyValuePair<int, int>> apostrophes = GetApostrophes(exp, removeSpaces);

            while ((opIndex = exp.IndexOf(OPERATOR_BETWEEN, opIndex + 1)) > -1)
            {
                if (!IsBetweenAposthropes(apostrophes, opIndex))
                {
                    // "1...5" moves opIndex from 1 to 2, giving MinValue "1." and MaxValue "5".
                    if (exp.Length > opIndex + 2 && exp[opIndex + 2] == OPERATOR_BETWEEN[0])
                        opIndex++; //we found <...>, we need <..>
                    return new BetweenParts()
                    {
                        MinValue = ReplaceSpaces(exp.Substring(0, opIndex), removeSpaces),
                        MaxValue = ReplaceSpaces(exp.Substring(opIndex + OPERATOR_BETWEEN.Length), removeSpaces),
                    };
                }
            }
            // Null when no ".." exists or every one is quoted.
            return null;
        }

        /// <summary>
        /// Splits on every unquoted "|". "a|b|c" finds indices 1 and 3 and gives "a", "b", "c";
        /// "a|" gives "a" and "". Returns null when there is no unquoted "|".
        /// </summary>
        public OrOperatorParts ParseOr(string exp, SpaceRemovingType removeSpaces)
        {
            int opIndex = -1;
            IList<KeyValuePair<int, int>> apostrophes = GetApostrophes(exp, removeSpaces);
            List<int> foundOrOpr = new List<int>();

            while ((opIndex = exp.IndexOf(OPERATOR_OR, opIndex + 1)) > -1)
            {
                if (!IsBetweenAposthropes(apostrophes, opIndex))
                {
                    foundOrOpr.Add(opIndex);
                }
            }
            if (foundOrOpr.Count == 0) return null;

            OrOperatorParts result = new OrOperatorParts();
            List<string> valuesStr = new List<string>();

            // Starting at -1 makes the first piece begin at index 0.
            int prevValueIndex = -1;
            string value;
            foreach (int index in foundOrOpr)
            {
                value = exp.Substring(prevValueIndex + 1, index - prevValueIndex - 1);
                value = ReplaceSpaces(value, removeSpaces);
                valuesStr.Add(value);
                prevValueIndex = index;
            }
            value = exp.Substring(prevValueIndex + 1);
            value = ReplaceSpaces(value, removeSpaces);
            valuesStr.Add(value);
            result.Values = valuesStr.ToArray();

            return result;
        }

        /// <summary>
        /// ReplaceAll removes every space character and Trim trims both ends. TrimIfApostrophed
        /// trims an end only where the text between that end and the outermost quoted range is
        /// blank, so " a 'x' " keeps " a " but loses the trailing space. Any other mode returns the
        /// text unchanged.
        /// </summary>
        public static string ReplaceSpaces(string exp, SpaceRemovingType removeSpaces)
        {
            if (string.IsNullOrEmpty(exp)) return exp;
            if (removeSpaces == SpaceRemovingType.ReplaceAll) return exp.Replace(" ", string.Empty);
            if (removeSpaces == SpaceRemovingType.Trim) return exp.Trim();

            if (removeSpaces == SpaceRemovingType.TrimIfApostrophed)
            {
                IList<KeyValuePair<int, int>> apostrophes = GetApostrophes(exp, removeSpaces);
                if (apostrophes.Count > 0)
                {
                    if (exp.Substring(apostrophes.Last().Value + 1).Trim().Length == 0)
                    {
                        exp = exp.TrimEnd();
                    }
                    if (exp.Substring(0, apostrophes.First().Key).Trim().Length == 0)
                    {
                        exp = exp.TrimStart();
                    }
                }
            }
            return exp;
        }

        /// <summary>
        /// Pairs quote positions into inclusive (open, close) ranges. A quote right after a closing
        /// one is an escaped apostrophe, so the range stays open: "'a''b'" has quotes at 0, 2, 3, 5
        /// and gives (0, 5), while "'a' 'b'" gives (0, 2) and (4, 6).
        /// </summary>
        private static IList<KeyValuePair<int, int>> GetApostrophes(string exp, SpaceRemovingType removeSpaces)
        {
            IList<KeyValuePair<int, int>> result = new List<KeyValuePair<int, int>>();

            if (removeSpaces != SpaceRemovingType.TrimIfApostrophed) return result;

            int opIndex = -1;
            int? start = null;
            int? end = null;
            while ((opIndex = exp.IndexOf(APOSTROPHE, opIndex + 1)) >= 0)
            {
                if (start == null)
                    start = opIndex;
                else
                    if (end == null)
                        end = opIndex;
                    else
                        if (opIndex != end.Value + 1)
                        {
                            // A non-adjacent quote closes the pending range and opens a new one.
                            result.Add(new KeyValuePair<int, int>(start.Value, end.Value));
                            start = opIndex;
                            end = null;
                        }
                        else
                        {
                            // An adjacent quote means the last two were an escape, so the range
                            // stays open.
                            end = null;
                        }
            }

            // The final range is only recorded here, after the loop.
            if (start != null && end != null)
            {
                result.Add(new KeyValuePair<int, int>(start.Value, end.Value));
                start = null;
                end = null;
                return result;
            }
            else
                if (start != null)
                {
                    //Ignore missmatch on these conditions:
                    if (exp.Length == 1) return result; //If apostrophe is alone
                    if (start.Value == 0 && exp[1] != APOSTROPHE) return result;//It is on the beginning alone but there is not another apostrophe followed
                    if (start.Value == exp.Length - 1 && exp[exp.Length - 2] != APOSTROPHE) return result; //It is on the end and there is no another apostropehe to close the string
                    if (start.Value > 0 && exp[start.Value - 1] != APOSTROPHE && exp[start.Value + 1] != APOSTROPHE) return result; // It is not beginning of an empty string(''), no previous nor next char is apostrophe
                    // In "'''", the quote at 2 is read as an escape, the range opened at 0 never
                    // closes, and exp[1] is a quote, so none of the cases above applies. When a
                    // lone quote is ignored instead, earlier ranges are still returned.
                    throw new FormatException("Too many apostrophes");
                }

            return result;
        }

        /// <summary>
        /// Ranges are inclusive, so the quote characters themselves count as inside.
        /// </summary>
        private static bool IsBetweenAposthropes(IList<KeyValuePair<int, int>> apostrophes, int opIndex)
        {
            foreach (KeyValuePair<int, int> pair in apostrophes)
            {
                if (opIndex >= pair.Key && opIndex <= pair.Value) return true;
            }
            return false;
        }

        /// <summary>
        /// Strips the two bounding quotes of each range, then turns each doubled apostrophe into
        /// one: "'a''b'" becomes "a''b", then "a'b". Other modes return the value untouched.
        /// </summary>
        public static string RemoveAposthropes(string value, SpaceRemovingType removeSpaces)
        {
            if (removeSpaces != SpaceRemovingType.TrimIfApostrophed) return value;

            if (value.Length == 0) return value;

            IList<KeyValuePair<int, int>> apostrophes = GetApostrophes(value, removeSpaces);
            // Working from the last range back, and removing each close before its open, keeps the
            // indices still to be used valid.
            for (int i = apostrophes.Count - 1; i >= 0; i--)
            {
                value = value.Remove(apostrophes[i].Value, 1);
                value = value.Remove(apostrophes[i].Key, 1);
            }

            //remove double apostrophes
            value = value.Replace("'" + "'", "'");
            return value;
        }

        /// <summary>
        /// A lone "'" has length 1 and does not count.
        /// </summary>
        public static bool IsSourroundedWithApostrophes(string value)
        {
            return value.Length > 1 && value[0] == APOSTROPHE && value[value.Length - 1] == APOSTROPHE;
        }
    }
}
