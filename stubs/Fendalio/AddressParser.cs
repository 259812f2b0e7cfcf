// Stand-in for the maker's reference parser (FENDALIO.ExcelWrappers.AddressParser): splits a
// reference such as '/data/[Rates.txt]Rates'!B2 or Sheet1!A1:B3 into its parts.
using System.Text.RegularExpressions;
using FENDALIO.Formulas;

namespace FENDALIO.ExcelWrappers.AddressParser
{
    public class RangeReference
    {
        /// <summary>
        /// Path and file name joined, as written (quotes still doubled); null when absent.
        /// </summary>
        public string Workbook { get; set; }

        public string Worksheet { get; set; }

        public string Col { get; set; }

        public int Row { get; set; }
    }

    /// <summary>
    /// Where the parts of a parsed reference stand in its text.
    /// </summary>
    public class AddressParseTokens
    {
        internal string Worksheet { get; set; }

        internal string Cells { get; set; }
    }

    public static class AddressParser
    {
        private static readonly Regex s_cells = new Regex(@"^\$?([A-Za-z]{1,3})\$?([0-9]{1,7})(?::\$?([A-Za-z]{1,3})\$?([0-9]{1,7}))?$");

        /// <summary>
        /// True for a cell or range reference, with or without its sheet and workbook parts.
        /// </summary>
        public static bool TryExtractElements(string text, out RangeReference first, out RangeReference second, out AddressParseTokens tokens)
        {
            first = null;
            second = null;
            tokens = null;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            string prefix = null;
            string cells = text;
            if (text[0] == '\'')
            {
                int end = 0;
                if (!Formula.SkipQuoted(text, ref end) || end >= text.Length || text[end] != '!')
                {
                    return false;
                }
                prefix = text.Substring(1, end - 2);
                cells = text.Substring(end + 1);
            }
            else if (text.LastIndexOf('!') >= 0)
            {
                prefix = text.Substring(0, text.LastIndexOf('!'));
                cells = text.Substring(prefix.Length + 1);
            }

            Match match = s_cells.Match(cells);
            if (!match.Success || !IsCell(match.Groups[1].Value, match.Groups[2].Value)
                || (match.Groups[3].Success && !IsCell(match.Groups[3].Value, match.Groups[4].Value)))
            {
                return false;
            }

            string workbook = null;
            string sheet = prefix;
            if (prefix != null && prefix.IndexOf('[') >= 0)
            {
                int open = prefix.IndexOf('[');
                int close = prefix.IndexOf(']', open);
                if (close < 0)
                {
                    return false;
                }
                workbook = prefix.Substring(0, open) + prefix.Substring(open + 1, close - open - 1);
                sheet = prefix.Substring(close + 1);
            }
            if (sheet != null)
            {
                sheet = sheet.Replace("''", "'");
                if (sheet.Length == 0)
                {
                    return false;
                }
            }

            first = new RangeReference { Workbook = workbook, Worksheet = sheet, Col = match.Groups[1].Value.ToUpperInvariant(), Row = int.Parse(match.Groups[2].Value) };
            if (match.Groups[3].Success)
            {
                second = new RangeReference { Workbook = workbook, Worksheet = sheet, Col = match.Groups[3].Value.ToUpperInvariant(), Row = int.Parse(match.Groups[4].Value) };
            }
            tokens = new AddressParseTokens { Worksheet = sheet, Cells = cells };
            return true;
        }

        /// <summary>
        /// The reference without its workbook part; the text unchanged without tokens.
        /// </summary>
        public static string CustomRemoveWorkbookName(string text, AddressParseTokens tokens)
        {
            if (tokens == null)
            {
                return text;
            }
            return tokens.Worksheet == null ? tokens.Cells : QuoteSheet(tokens.Worksheet) + "!" + tokens.Cells;
        }

        /// <summary>
        /// A sheet name as a reference writes it: quoted unless it is a plain name.
        /// </summary>
        internal static string QuoteSheet(string name)
        {
            return Regex.IsMatch(name, @"^[A-Za-z_][A-Za-z0-9_.]*$") ? name : "'" + name.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Column letters as a number: A is 1, XFD (16384) the last.
        /// </summary>
        internal static int ColumnNumber(string letters)
        {
            int number = 0;
            foreach (char c in letters.ToUpperInvariant())
            {
                number = number * 26 + (c - 'A' + 1);
            }
            return number;
        }

        internal static string ColumnLetters(int number)
        {
            string letters = string.Empty;
            for (; number > 0; number = (number - 1) / 26)
            {
                letters = (char)('A' + (number - 1) % 26) + letters;
            }
            return letters;
        }

        private static bool IsCell(string col, string row)
        {
            int rowNumber = int.Parse(row);
            return ColumnNumber(col) <= 16384 && rowNumber >= 1 && rowNumber <= 1048576;
        }
    }
}
