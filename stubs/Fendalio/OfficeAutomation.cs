// Stand-in for the maker's office automation (FENDALIO.OfficeAutomation): which workbook files
// are open in the running stand-in spreadsheet programs, and an automator's cache of workbooks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FENDALIO.ExcelWrappers;

namespace FENDALIO.OfficeAutomation
{
    public sealed class OpenExcelApplicationCache
    {
        private Func<string, bool> _isOpen;

        public static OpenExcelApplicationCache Instance { get; } = new OpenExcelApplicationCache();

        /// <summary>
        /// Notes the files open now; IsFileOpen answers from that note until ReleaseCache.
        /// </summary>
        public void BuildCache()
        {
            var open = Application.OpenFiles().ToList();
            _isOpen = path => open.Contains(Path.GetFullPath(path), StringComparer.OrdinalIgnoreCase);
        }

        public bool IsFileOpen(string path)
        {
            return (_isOpen ?? OfficeAutomator.IsFileOpen)(path);
        }

        public void ReleaseCache()
        {
            _isOpen = null;
        }
    }

    public static class OfficeAutomator
    {
        public static bool IsFileOpen(string path)
        {
            return Application.OpenFiles().Contains(Path.GetFullPath(path), StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Keeps the workbooks that it has handed out, by full path.
    /// </summary>
    public abstract class ComApiOfficeAutomator<TApplication, TWorkbook>
    {
        protected Dictionary<string, TWorkbook> CachedFiles { get; } = new Dictionary<string, TWorkbook>(StringComparer.OrdinalIgnoreCase);

        public void RemoveCachedFileObject(string fullName)
        {
            CachedFiles.Remove(Path.GetFullPath(fullName));
        }
    }
}
