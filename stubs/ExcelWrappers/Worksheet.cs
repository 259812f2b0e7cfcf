// Stand-in for the spreadsheet's worksheet (FENDALIO.ExcelWrappers): its cells, visibility,
// protection, hidden rows and columns, selection and dependents' arrows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using FENDALIO.OfficeWrappers.OfficeWrapperEnums;

namespace FENDALIO.ExcelWrappers
{
    public class Worksheet : IDisposable
    {
        private ExcelSheetVisibility _visible = ExcelSheetVisibility.xlSheetVisible;

        internal Worksheet(Workbook book, string name)
        {
            Book = book;
            SheetName = name;
            SelectionAreas = new[] { Area.Spanning(1, 1, 1, 1) };
        }

        internal Workbook Book { get; }

        internal string SheetName { get; }

        /// <summary>
        /// Each cell's content as written: a constant, or a formula starting with '='.
        /// </summary>
        internal Dictionary<(int Row, int Col), string> Cells { get; } = new Dictionary<(int Row, int Col), string>();

        internal SortedSet<int> HiddenRows { get; } = new SortedSet<int>();

        internal SortedSet<int> HiddenColumns { get; } = new SortedSet<int>();

        internal bool Protected { get; set; }

        internal IList<Area> SelectionAreas { get; set; }

        /// <summary>
        /// Dependents' arrows drawn from a cell: each arrow a list of links.
        /// </summary>
        internal Dictionary<(int Row, int Col), List<List<Range>>> Arrows { get; } = new Dictionary<(int Row, int Col), List<List<Range>>>();

        public string Name
        {
            get { Book.EnsureOpen(); return SheetName; }
        }

        public Workbook Workbook
        {
            get { Book.EnsureOpen(); return Book; }
        }

        public ExcelSheetVisibility Visible
        {
            get { Book.EnsureOpen(); return _visible; }
            set { Book.EnsureOpen(); _visible = value; }
        }

        public bool IsProtected
        {
            get { Book.EnsureOpen(); return Protected; }
        }

        public void ClearArrows()
        {
            Book.EnsureOpen();
            Arrows.Clear();
        }

        public Range GetRange(string address)
        {
            Book.EnsureOpen();
            return Book.Application.Resolve(address, this) ?? throw new COMException("'" + address + "' is not a range.", Range.ApplicationError);
        }

        public Range GetRange(Range first, Range second)
        {
            Area a = first.Areas[0];
            Area b = second.Areas[0];
            return new Range(this, Area.Spanning(Math.Min(a.Top, b.Top), Math.Min(a.Left, b.Left), Math.Max(a.Bottom, b.Bottom), Math.Max(a.Right, b.Right)));
        }

        /// <summary>
        /// The hidden rows (or columns) that cross the target, as entire rows (or columns), one
        /// area for each run of adjacent ones; null when none is hidden.
        /// </summary>
        public Range GetHiddenRowsColumnsOnActiveSheetWhenGroupesExpanded(RowsColumnsMode mode, bool includeGroups, Range target)
        {
            Book.EnsureOpen();
            bool rows = mode == RowsColumnsMode.Rows;
            var crossing = new SortedSet<int>();
            foreach (Area area in target.Areas)
            {
                SortedSet<int> hidden = rows ? HiddenRows : HiddenColumns;
                crossing.UnionWith(rows ? hidden.GetViewBetween(area.Top, area.Bottom) : hidden.GetViewBetween(area.Left, area.Right));
            }

            var runs = new List<Area>();
            foreach (int index in crossing)
            {
                Area last = runs.LastOrDefault();
                if (runs.Count > 0 && (rows ? last.Bottom : last.Right) == index - 1)
                {
                    runs[runs.Count - 1] = rows ? Area.Spanning(last.Top, 1, index, Area.MaxColumn) : Area.Spanning(1, last.Left, Area.MaxRow, index);
                }
                else
                {
                    runs.Add(rows ? Area.Spanning(index, 1, index, Area.MaxColumn) : Area.Spanning(1, index, Area.MaxRow, index));
                }
            }
            return runs.Count == 0 ? null : new Range(this, runs.ToArray());
        }

        public Worksheet Clone()
        {
            Book.EnsureOpen();
            return this;
        }

        public void Dispose()
        {
        }
    }
}
