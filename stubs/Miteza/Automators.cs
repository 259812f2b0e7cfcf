// Stand-in for the maker's automators (MITEZA.Automators): the automator of the foreground
// stand-in spreadsheet program, reached through the automation context that is active.
using System;
using System.Collections.Generic;
using System.IO;
using FENDALIO.ExcelWrappers;
using FENDALIO.OfficeAutomation;

namespace MITEZA.Automators
{
    public class AutomationContextManager
    {
        private static AutomationContextManager s_active;
        private readonly Dictionary<Type, object> _automators = new Dictionary<Type, object>();
        private Type _activeType;

        /// <summary>
        /// Makes this context the active one, answering for the given automator type; the
        /// automator is made once for each context.
        /// </summary>
        public void SetActiveFor(Type automatorType)
        {
            if (!_automators.ContainsKey(automatorType))
            {
                _automators[automatorType] = Activator.CreateInstance(automatorType);
            }
            _activeType = automatorType;
            s_active = this;
        }

        internal static T GetActive<T>()
        {
            AutomationContextManager active = s_active;
            if (active == null || active._activeType != typeof(T))
            {
                throw new InvalidOperationException("No automation context is active for " + typeof(T).Name + ".");
            }
            return (T)active._automators[typeof(T)];
        }
    }

    public class ForegroundExcelComAutomator : ComApiOfficeAutomator<Application, Workbook>
    {
        private readonly Application _application = Application.Foreground;

        public static ForegroundExcelComAutomator GetFromContext()
        {
            return AutomationContextManager.GetActive<ForegroundExcelComAutomator>();
        }

        /// <summary>
        /// The workbook handed out before for that path, else the one open, else the file opened;
        /// it is made the active workbook. A missing file throws COMException.
        /// </summary>
        public Workbook GetOrOpenFile(string path, bool readOnly)
        {
            Workbook book;
            if (!CachedFiles.TryGetValue(Path.GetFullPath(path), out book))
            {
                book = _application.OpenWorkbook(path);
                CachedFiles[book.FullName] = book;
            }
            _application.Activate(book);
            return book;
        }
    }
}
