// The stand-in spreadsheet's workbook file: plain text, one entry a line, read in order. Blank
// lines and lines starting with # are skipped.
//   structure protected        the workbook's structure is protected
//   sheet NAME                 a new sheet; the lines below it are about it
//   visibility hidden          or veryhidden, or visible (the default)
//   protected                  the sheet is protected
//   hide rows 2 3              hidden rows, by number
//   hide columns B D           hidden columns, by letter
//   cell C3 =A1+Sheet2!B2      a cell's content: a formula starting with =, or a constant
using System;
using System.IO;
using System.Linq;
using FENDALIO.OfficeWrappers.OfficeWrapperEnums;
using Parser = FENDALIO.ExcelWrappers.AddressParser.AddressParser;

namespace FENDALIO.ExcelWrappers
{
    internal static class WorkbookFile
    {
        /// <summary>
        /// The workbook that the file holds; its first visible sheet is active, with A1 selected.
        /// </summary>
        public static Workbook Read(Application application, string path)
        {
            var book = new Workbook(application, path);
            Worksheet sheet = null;
            string[] lines = File.ReadAllLines(path);
            for (int number = 1; number <= lines.Length; number++)
            {
                string line = lines[number - 1].Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                int space = line.IndexOf(' ');
                string keyword = space < 0 ? line : line.Substring(0, space);
                string rest = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
                string[] words = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (keyword == "structure" && rest == "protected")
                {
                    book.StructureProtected = true;
                }
                else if (keyword == "sheet" && rest.Length > 0)
                {
                    sheet = new Worksheet(book, rest);
                    book.Sheets.Add(sheet);
                }
                else if (sheet == null)
                {
                    throw Error(path, number, "expected 'sheet NAME' or 'structure protected'");
                }
                else if (keyword == "visibility")
                {
                    sheet.Visible = rest == "visible" ? ExcelSheetVisibility.xlSheetVisible
                        : rest == "hidden" ? ExcelSheetVisibility.xlSheetHidden
                        : rest == "veryhidden" ? ExcelSheetVisibility.xlSheetVeryHidden
                        : throw Error(path, number, "visibility is visible, hidden or veryhidden");
                }
                else if (keyword == "protected" && rest.Length == 0)
                {
                    sheet.Protected = true;
                }
                else if (keyword == "hide" && words.Length > 1 && (words[0] == "rows" || words[0] == "columns"))
                {
                    bool rows = words[0] == "rows";
                    for (int i = 1; i < words.Length; i++)
                    {
                        int index = 0;
                        bool valid = rows ? int.TryParse(words[i], out index) && index >= 1 : words[i].All(char.IsLetter);
                        if (!valid)
                        {
                            throw Error(path, number, "'" + words[i] + "' is not a " + (rows ? "row number" : "column letter"));
                        }
                        (rows ? sheet.HiddenRows : sheet.HiddenColumns).Add(rows ? index : Parser.ColumnNumber(words[i]));
                    }
                }
                else if (keyword == "cell" && words.Length > 1)
                {
                    string address = words[0];
                    Range cell = address.IndexOfAny(new[] { '!', ':' }) < 0 ? application.Resolve(address, sheet) : null;
                    if (cell == null)
                    {
                        throw Error(path, number, "'" + address + "' is not a cell");
                    }
                    sheet.Cells[(cell.Areas[0].Top, cell.Areas[0].Left)] = rest.Substring(address.Length).Trim();
                }
                else
                {
                    throw Error(path, number, "unknown entry '" + line + "'");
                }
            }
            if (book.Sheets.Count == 0)
            {
                throw Error(path, lines.Length, "a workbook needs a sheet");
            }
            foreach (Worksheet s in book.Sheets)
            {
                if (book.ActiveSheet == null && s.Visible == ExcelSheetVisibility.xlSheetVisible)
                {
                    book.ActiveSheet = s;
                }
            }
            book.ActiveSheet = book.ActiveSheet ?? book.Sheets[0];
            return book;
        }

        private static FormatException Error(string path, int line, string message)
        {
            return new FormatException(path + ":" + line + ": " + message);
        }
    }
}
