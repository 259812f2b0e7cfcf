// Stand-in for the spreadsheet program as the maker's wrapper (FENDALIO.ExcelWrappers) shows it:
// a plain program that holds workbooks read from text files (see WorkbookFile.cs), resolves
// references, selects ranges and raises the open and close events. Each Application is one
// running program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Parser = FENDALIO.ExcelWrappers.AddressParser.AddressParser;

namespace FENDALIO.ExcelWrappers
{
    public class Application : IDisposable
    {
        private static readonly List<Application> s_running = new List<Application>();
        private readonly List<Workbook> _workbooks = new List<Workbook>();
        private Workbook _activeWorkbook;

        public Application()
        {
            lock (s_running)
            {
                s_running.Add(this);
            }
        }

        public event Action<Workbook> WorkbookOpenEvent;

        public event Action<Workbook> WorkbookCloseEvent;

        public bool ScreenUpdating { get; set; } = true;

        public bool Interactive { get; set; } = true;

        /// <summary>
        /// There is no native window: 0.
        /// </summary>
        public int Hwnd
        {
            get { return 0; }
        }

        public string Version
        {
            get { return "16.0"; }
        }

        /// <summary>
        /// True while something listens to the open or close events; the example and the tests
        /// wait on it for a closed dialog's work to end.
        /// </summary>
        public bool HasWorkbookEventHandlers
        {
            get { return WorkbookOpenEvent != null || WorkbookCloseEvent != null; }
        }

        public Window ActiveWindow
        {
            get { return _activeWorkbook == null ? null : new Window(_activeWorkbook); }
        }

        public Selection Selection
        {
            get { return new Selection(_activeWorkbook?.ActiveSheet); }
        }

        internal static Application Foreground
        {
            get
            {
                lock (s_running)
                {
                    return s_running.LastOrDefault();
                }
            }
        }

        internal IEnumerable<Workbook> Workbooks
        {
            get { return _workbooks.ToArray(); }
        }

        public Cell GetActiveCell()
        {
            Worksheet sheet = _activeWorkbook?.ActiveSheet ?? throw new COMException("No workbook is open.", Range.ApplicationError);
            return new Cell(sheet, sheet.SelectionAreas.First().TopLeft);
        }

        public Workbook GetActiveWorkbook()
        {
            return _activeWorkbook;
        }

        public bool TryGetActiveWorkbook(out Workbook workbook)
        {
            workbook = _activeWorkbook;
            return workbook != null;
        }

        /// <summary>
        /// Resolves a reference as a formula on the active sheet would; false for anything else.
        /// </summary>
        public bool TryParseAsRange(string text, out Range range)
        {
            range = Resolve(text, _activeWorkbook?.ActiveSheet);
            return range != null;
        }

        /// <summary>
        /// No names are defined here, so only references evaluate to a range; null otherwise.
        /// </summary>
        public Range EvaluateAsRange(string text)
        {
            return Resolve(text, _activeWorkbook?.ActiveSheet);
        }

        /// <summary>
        /// Opens a workbook file and makes it active; one already open is only made active.
        /// </summary>
        public Workbook OpenWorkbook(string path)
        {
            string fullName = Path.GetFullPath(path);
            Workbook book = _workbooks.FirstOrDefault(b => SamePath(b.Path, fullName));
            if (book != null)
            {
                Activate(book);
                return book;
            }
            if (!File.Exists(fullName))
            {
                throw new COMException("'" + path + "' could not be found.", Range.ApplicationError);
            }

            book = WorkbookFile.Read(this, fullName);
            _workbooks.Add(book);
            Activate(book);
            WorkbookOpenEvent?.Invoke(book);
            return book;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The full paths of the workbooks open in every running program.
        /// </summary>
        internal static IEnumerable<string> OpenFiles()
        {
            lock (s_running)
            {
                return s_running.SelectMany(app => app._workbooks.Select(b => b.Path)).ToList();
            }
        }

        internal void Activate(Workbook book)
        {
            book.EnsureOpen();
            _activeWorkbook = book;
        }

        /// <summary>
        /// The close event comes while the workbook is still listed; after it, the workbook and
        /// everything in it answer "object required".
        /// </summary>
        internal void Close(Workbook book)
        {
            WorkbookCloseEvent?.Invoke(book);
            _workbooks.Remove(book);
            book.MarkClosed();
            if (_activeWorkbook == book)
            {
                _activeWorkbook = _workbooks.LastOrDefault();
            }
        }

        /// <summary>
        /// A reference without a sheet is on the context sheet, without a workbook in the context's
        /// workbook; another workbook is found by file name, or by full path when one is written,
        /// among the open ones only.
        /// </summary>
        internal Range Resolve(string text, Worksheet context)
        {
            AddressParser.RangeReference first, second;
            AddressParser.AddressParseTokens tokens;
            if (context == null || !Parser.TryExtractElements(text?.Trim(), out first, out second, out tokens))
            {
                return null;
            }

            Workbook book = context.Book;
            if (first.Workbook != null)
            {
                string name = first.Workbook.Replace("''", "'");
                book = _workbooks.FirstOrDefault(b => Path.IsPathRooted(name)
                    ? SamePath(b.Path, Path.GetFullPath(name))
                    : string.Equals(System.IO.Path.GetFileName(b.Path), name, StringComparison.OrdinalIgnoreCase));
            }
            Worksheet sheet = first.Worksheet == null
                ? context
                : book?.Sheets.FirstOrDefault(s => string.Equals(s.SheetName, first.Worksheet, StringComparison.OrdinalIgnoreCase));
            if (sheet == null)
            {
                return null;
            }

            second = second ?? first;
            return new Range(sheet, Area.Spanning(first.Row, Parser.ColumnNumber(first.Col), second.Row, Parser.ColumnNumber(second.Col)));
        }

        private static bool SamePath(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class Window : IDisposable
    {
        private readonly Workbook _book;

        internal Window(Workbook book)
        {
            _book = book;
        }

        public void Activate()
        {
            _book.Application.Activate(_book);
        }

        public void Dispose()
        {
        }
    }

    public class Selection : IDisposable
    {
        private readonly Worksheet _sheet;

        internal Selection(Worksheet sheet)
        {
            _sheet = sheet;
        }

        public bool TryGetRange(out Range range)
        {
            range = _sheet == null ? null : new Range(_sheet, _sheet.SelectionAreas.ToArray());
            return range != null;
        }

        public void Dispose()
        {
        }
    }
}
