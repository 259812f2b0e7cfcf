// Stand-in for the spreadsheet's ranges, cells and addresses (FENDALIO.ExcelWrappers).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using FENDALIO.Formulas;
using FENDALIO.OfficeWrappers.OfficeWrapperEnums;
using Parser = FENDALIO.ExcelWrappers.AddressParser.AddressParser;

namespace FENDALIO.ExcelWrappers
{
    /// <summary>
    /// One rectangle of cells, rows and columns counted from 1.
    /// </summary>
    internal struct Area
    {
        public const int MaxRow = 1048576;
        public const int MaxColumn = 16384;

        public int Top, Left, Bottom, Right;

        public static Area Spanning(int top, int left, int bottom, int right)
        {
            return new Area { Top = Math.Min(top, bottom), Left = Math.Min(left, right), Bottom = Math.Max(top, bottom), Right = Math.Max(left, right) };
        }

        public Area TopLeft
        {
            get { return Spanning(Top, Left, Top, Left); }
        }

        public bool Contains(int row, int col)
        {
            return row >= Top && row <= Bottom && col >= Left && col <= Right;
        }
    }

    public class Range : IDisposable
    {
        internal const int ApplicationError = unchecked((int)0x800A03EC);

        private readonly Worksheet _sheet;

        internal Range(Worksheet sheet, params Area[] areas)
        {
            _sheet = sheet;
            Areas = areas;
        }

        internal Area[] Areas { get; }

        public Application Application
        {
            get { return Live.Book.Application; }
        }

        public Worksheet Worksheet
        {
            get { return Live; }
        }

        public string WorksheetName
        {
            get { return Live.SheetName; }
        }

        public int Row
        {
            get { _sheet.Book.EnsureOpen(); return Areas[0].Top; }
        }

        public int Column
        {
            get { _sheet.Book.EnsureOpen(); return Areas[0].Left; }
        }

        public Address Address
        {
            get { return new Address(Live, Areas); }
        }

        /// <summary>
        /// The top left cell's formula with its '=', or its constant as text.
        /// </summary>
        public object Formula
        {
            // For a range of several cells, this stub gives only the top left cell's content,
            // whereas Excel gives an array holding the content of every cell.
            get
            {
                string content;
                return Live.Cells.TryGetValue((Areas[0].Top, Areas[0].Left), out content) ? content : string.Empty;
            }
        }

        /// <summary>
        /// The top left cell's constant, a number where it reads as one; formulas are not
        /// calculated, so a formula cell has none.
        /// </summary>
        public object Value
        {
            get
            {
                // A formula cell gives null in this stub because nothing is calculated, whereas
                // Excel gives the formula's calculated result.
                string content = (string)Formula;
                double number;
                if (content.Length == 0 || content.StartsWith("="))
                {
                    return null;
                }
                return double.TryParse(content, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? (object)number : content;
            }
        }

        public bool? MergeCells
        {
            // No cell is ever merged in this stub, so every range gives false. Excel gives true
            // for merged cells and null for a range that is only partly merged.
            get { _sheet.Book.EnsureOpen(); return false; }
        }

        /// <summary>
        /// Hides or shows the entire rows (or entire columns) of this range; the spreadsheet
        /// refuses it for any other range and on a protected sheet.
        /// </summary>
        public bool Hidden
        {
            set
            {
                int first, last;
                // Only the first area is hidden or shown in this stub, whereas Excel applies the
                // change to every area of the range.
                SortedSet<int> hidden = HiddenSet(out first, out last);
                if (_sheet.Protected)
                {
                    throw new COMException("The sheet is protected.", ApplicationError);
                }
                for (int i = first; i <= last; i++)
                {
                    if (value)
                    {
                        hidden.Add(i);
                    }
                    else
                    {
                        hidden.Remove(i);
                    }
                }
            }
        }

        public Range EntireRow
        {
            get { return new Range(Live, Areas.Select(a => Area.Spanning(a.Top, 1, a.Bottom, Area.MaxColumn)).ToArray()); }
        }

        public Range EntireColumn
        {
            get { return new Range(Live, Areas.Select(a => Area.Spanning(1, a.Left, Area.MaxRow, a.Right)).ToArray()); }
        }

        public IEnumerable<Cell> Rows
        {
            get { return Areas.SelectMany(a => Enumerable.Range(a.Top, a.Bottom - a.Top + 1).Select(r => new Cell(Live, Area.Spanning(r, a.Left, r, a.Right)))).ToList(); }
        }

        public IEnumerable<Cell> Columns
        {
            get { return Areas.SelectMany(a => Enumerable.Range(a.Left, a.Right - a.Left + 1).Select(c => new Cell(Live, Area.Spanning(a.Top, c, a.Bottom, c)))).ToList(); }
        }

        /// <summary>
        /// Makes the range's workbook and sheet active and the range the selection; refused on a
        /// sheet that is not visible.
        /// </summary>
        public void Select()
        {
            Worksheet sheet = Live;
            if (sheet.Visible != ExcelSheetVisibility.xlSheetVisible)
            {
                throw new COMException("Select method of Range class failed", ApplicationError);
            }
            sheet.Book.Application.Activate(sheet.Book);
            sheet.Book.ActiveSheet = sheet;
            sheet.SelectionAreas = Areas;
        }

        public void SelectWithoutGoTo(bool activateSheet)
        {
            Select();
        }

        /// <summary>
        /// Draws arrows from the top left cell to every formula cell of the open workbooks whose
        /// references contain it: one arrow for each on this sheet, then one arrow with a link
        /// for each elsewhere, those on sheets that are not visible last.
        /// </summary>
        public void ShowDependents()
        {
            Worksheet sheet = Live;
            Area cell = Areas[0].TopLeft;
            var arrows = new List<List<Range>>();
            var elsewhere = new List<Range>();
            foreach (Workbook book in sheet.Book.Application.Workbooks)
            {
                foreach (Worksheet other in book.Sheets)
                {
                    foreach (var entry in other.Cells.OrderBy(e => e.Key.Row).ThenBy(e => e.Key.Col))
                    {
                        if ((other == sheet && cell.Contains(entry.Key.Row, entry.Key.Col)) || !ReadsCell(entry.Value, other, sheet, cell))
                        {
                            continue;
                        }
                        var dependent = new Range(other, Area.Spanning(entry.Key.Row, entry.Key.Col, entry.Key.Row, entry.Key.Col));
                        if (other == sheet)
                        {
                            arrows.Add(new List<Range> { dependent });
                        }
                        else
                        {
                            elsewhere.Add(dependent);
                        }
                    }
                }
            }
            if (elsewhere.Count > 0)
            {
                arrows.Add(elsewhere.OrderBy(d => d._sheet.Visible == ExcelSheetVisibility.xlSheetVisible ? 0 : 1).ToList());
            }
            sheet.Arrows[(cell.Top, cell.Left)] = arrows;
        }

        /// <summary>
        /// Selects and returns the cell at the end of a dependents' arrow's link; where there is
        /// none, this cell.
        /// </summary>
        public Range NavigateArrow(bool towardPrecedent, int arrowNumber, int linkNumber)
        {
            List<List<Range>> arrows;
            // A towardPrecedent of true always returns this cell unselected in this stub, unlike
            // Excel, which follows the precedent arrows.
            if (!towardPrecedent && Live.Arrows.TryGetValue((Areas[0].Top, Areas[0].Left), out arrows)
                && arrowNumber >= 1 && arrowNumber <= arrows.Count
                && linkNumber >= 1 && linkNumber <= arrows[arrowNumber - 1].Count)
            {
                Range target = arrows[arrowNumber - 1][linkNumber - 1].Clone();
                target.Select();
                return target;
            }
            return Clone();
        }

        public Range Clone()
        {
            return new Range(Live, Areas);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The sheet, once its workbook is known to be open.
        /// </summary>
        internal Worksheet Live
        {
            get
            {
                _sheet.Book.EnsureOpen();
                return _sheet;
            }
        }

        private static bool ReadsCell(string content, Worksheet context, Worksheet sheet, Area cell)
        {
            IFormula formula;
            if (!content.StartsWith("=") || !FENDALIO.Formulas.Formula.TryParse(content, new FormulaParsingOptions(), out formula))
            {
                return false;
            }
            return formula.Tokens.Leaves()
                .Select(t => context.Book.Application.Resolve(t.ToString(), context))
                .Any(r => r != null && r._sheet == sheet && r.Areas.Any(a => a.Contains(cell.Top, cell.Left)));
        }

        private SortedSet<int> HiddenSet(out int first, out int last)
        {
            Area area = Areas[0];
            if (area.Left == 1 && area.Right == Area.MaxColumn)
            {
                first = area.Top;
                last = area.Bottom;
                return Live.HiddenRows;
            }
            if (area.Top == 1 && area.Bottom == Area.MaxRow)
            {
                first = area.Left;
                last = area.Right;
                return Live.HiddenColumns;
            }
            throw new COMException("Only entire rows or columns can be hidden.", ApplicationError);
        }
    }

    public class Cell : Range
    {
        internal Cell(Worksheet sheet, Area area)
            : base(sheet, area)
        {
        }

        public string CellFormula
        {
            get { return (string)Formula; }
        }
    }

    public class Address
    {
        private readonly Worksheet _sheet;
        private readonly Area[] _areas;

        internal Address(Worksheet sheet, Area[] areas)
        {
            _sheet = sheet;
            _areas = areas;
        }

        /// <summary>
        /// $B$2, $A$1:$B$3, $2:$3 for entire rows, $B:$B for entire columns.
        /// </summary>
        public string CellPart()
        {
            return string.Join(",", _areas.Select(Format));
        }

        /// <summary>
        /// Sheet1!$B$2, or 'My Sheet'!$B$2.
        /// </summary>
        public override string ToString()
        {
            return Parser.QuoteSheet(_sheet.SheetName) + "!" + CellPart();
        }

        /// <summary>
        /// With the workbook: [Book1.txt]Sheet1!$B$2, or '[Book1.txt]My Sheet'!$B$2.
        /// </summary>
        public string ToString(bool external)
        {
            if (!external)
            {
                return ToString();
            }
            string prefix = "[" + _sheet.Book.Name + "]" + _sheet.SheetName;
            bool plain = Parser.QuoteSheet(_sheet.SheetName) == _sheet.SheetName && Parser.QuoteSheet(_sheet.Book.Name) == _sheet.Book.Name;
            return (plain ? prefix : "'" + prefix.Replace("'", "''") + "'") + "!" + CellPart();
        }

        private static string Format(Area a)
        {
            if (a.Left == 1 && a.Right == Area.MaxColumn)
            {
                return "$" + a.Top + ":$" + a.Bottom;
            }
            if (a.Top == 1 && a.Bottom == Area.MaxRow)
            {
                return "$" + Parser.ColumnLetters(a.Left) + ":$" + Parser.ColumnLetters(a.Right);
            }
            string first = "$" + Parser.ColumnLetters(a.Left) + "$" + a.Top;
            return a.Top == a.Bottom && a.Left == a.Right ? first : first + ":$" + Parser.ColumnLetters(a.Right) + "$" + a.Bottom;
        }
    }
}
