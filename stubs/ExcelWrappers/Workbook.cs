// Stand-in for the spreadsheet's workbook and its sheet collection (FENDALIO.ExcelWrappers).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace FENDALIO.ExcelWrappers
{
    public class Workbook : IDisposable
    {
        public delegate void BeforeCloseDelegate(ref bool cancel);

        private readonly Application _application;
        private bool _closed;

        internal Workbook(Application application, string path)
        {
            _application = application;
            Path = path;
        }

        internal string Path { get; }

        internal List<Worksheet> Sheets { get; } = new List<Worksheet>();

        internal Worksheet ActiveSheet { get; set; }

        internal bool StructureProtected { get; set; }

        public Application Application
        {
            get { EnsureOpen(); return _application; }
        }

        public string FullName
        {
            get { EnsureOpen(); return Path; }
        }

        public string Name
        {
            get { return System.IO.Path.GetFileName(FullName); }
        }

        public bool IsStructureProtected
        {
            get { EnsureOpen(); return StructureProtected; }
        }

        public Worksheets Worksheets
        {
            get { EnsureOpen(); return new Worksheets(this); }
        }

        /// <summary>
        /// Closing in this stub never asks about saving, unlike Excel, which asks about unsaved
        /// changes unless told otherwise.
        /// </summary>
        public void Close()
        {
            EnsureOpen();
            _application.Close(this);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// A closed workbook, and all that is in it, answers "object required".
        /// </summary>
        internal void EnsureOpen()
        {
            if (_closed)
            {
                throw new COMException("Object required", unchecked((int)0x800A01A8));
            }
        }

        internal void MarkClosed()
        {
            _closed = true;
        }
    }

    public class Worksheets : IEnumerable<Worksheet>, IDisposable
    {
        private readonly Workbook _book;

        internal Worksheets(Workbook book)
        {
            _book = book;
        }

        public Worksheet this[string name]
        {
            get
            {
                _book.EnsureOpen();
                return _book.Sheets.FirstOrDefault(s => string.Equals(s.SheetName, name, StringComparison.OrdinalIgnoreCase))
                    ?? throw new COMException("Subscript out of range", unchecked((int)0x8002000B));
            }
        }

        public IEnumerator<Worksheet> GetEnumerator()
        {
            _book.EnsureOpen();
            return _book.Sheets.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }
}
