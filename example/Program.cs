// The example plays the host: the spreadsheet program would load the add-in and call
// TraceForm.ShowWindow. It opens the workbook files in the stand-in spreadsheet, selects the cell,
// shows the trace dialog until it closes, then prints what the spreadsheet would show.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using FENDALIO.ExcelWrappers;
using FENDALIO.OfficeWrappers.OfficeWrapperEnums;
using LanbeLio.Excel.Trace;
using Application = FENDALIO.ExcelWrappers.Application;
using Forms = System.Windows.Forms;

internal static class Program
{
    /// <summary>
    /// Windows Forms expects its UI thread to be a single-threaded apartment, and the trace dialog
    /// runs on this thread. The exit code is 2 for bad arguments or a cell that does not resolve, 1
    /// when a workbook cannot be opened or the cell cannot be selected, and 0 otherwise.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // The trace type must be spelled exactly "precedents" or "dependents"; any other spelling
        // or case gives the usage message.
        if (args.Length < 3 || (args[2] != "precedents" && args[2] != "dependents"))
        {
            Console.Error.WriteLine("usage: run.sh BOOK CELL precedents|dependents [MORE_BOOKS...]");
            return 2;
        }
        TraceType type = args[2] == "precedents" ? TraceType.Precedents : TraceType.Dependents;

        var application = new Application();
        var books = new List<Workbook>();
        // The handler is kept in a variable so that the very same delegate can be removed after
        // the dialog closes. Until then, every workbook opened, here or during the trace, is added
        // to books.
        Action<Workbook> opened = books.Add;
        application.WorkbookOpenEvent += opened;
        try
        {
            // The extra workbooks open first so that the traced one, opened last, is active and
            // the cell resolves on its active sheet. For "run.sh a.txt B2 dependents b.txt", B2
            // means B2 on the first visible sheet of a.txt.
            foreach (string more in args.Skip(3))
            {
                application.OpenWorkbook(more);
            }
            application.OpenWorkbook(args[0]);
            Range cell;
            // A sheet or workbook may be written into the reference, such as Sheet2!C3. Anything
            // that does not resolve to a range ends the run with code 2.
            if (!application.TryParseAsRange(args[1], out cell))
            {
                Console.Error.WriteLine("'" + args[1] + "' is not a cell of " + args[0]);
                return 2;
            }
            cell.Select();
        }
        catch (Exception ex) when (ex is FormatException || ex is COMException)
        {
            // A malformed workbook file gives a FormatException. A missing file, or a cell on a
            // sheet that is not visible, gives a COMException.
            Console.Error.WriteLine(ex.Message);
            return 1;
        }

        // Only when the dialog was shown is there exactly one TraceForm to wait for, and Single
        // throws otherwise. Run without a form keeps the message loop going until the close
        // handler calls ExitThread.
        if (TraceForm.ShowWindow(application, type))
        {
            Forms.Form dialog = Forms.Application.OpenForms.OfType<TraceForm>().Single();
            dialog.FormClosed += (sender, e) => Forms.Application.ExitThread();
            Forms.Application.Run();
        }
        // Removing this handler first leaves only listeners added by the trace. The wait below
        // then ends when their work does, or after 500 sleeps of 10 ms (about five seconds) if a
        // listener remains.
        application.WorkbookOpenEvent -= opened;
        // A closed dialog hides again what it unhid and selects the origin in the background.
        for (int i = 0; i < 500 && application.HasWorkbookEventHandlers; i++)
        {
            Thread.Sleep(10);
        }

        Range selection;
        // With no active workbook, TryGetRange leaves selection null, and the printed line ends
        // after "Selection: ".
        application.Selection.TryGetRange(out selection);
        Console.WriteLine("Selection: " + selection?.Address.ToString(true));
        foreach (Workbook book in books.Distinct())
        {
            try
            {
                foreach (Worksheet sheet in book.Worksheets)
                {
                    PrintSheet(book, sheet);
                }
            }
            catch (COMException)
            {
                // Closed meanwhile.
            }
        }
        return 0;
    }

    private static void PrintSheet(Workbook book, Worksheet sheet)
    {
        // This range is the whole grid, 16384 columns by 1048576 rows, so hidden rows and columns
        // anywhere on the sheet are found. A null result leaves that part out of the printed line.
        Range all = sheet.GetRange("A1:XFD1048576");
        Range rows = sheet.GetHiddenRowsColumnsOnActiveSheetWhenGroupesExpanded(RowsColumnsMode.Rows, false, all);
        Range columns = sheet.GetHiddenRowsColumnsOnActiveSheetWhenGroupesExpanded(RowsColumnsMode.Columns, false, all);
        // Any value other than visible or hidden is printed as very hidden.
        string visibility = sheet.Visible == ExcelSheetVisibility.xlSheetVisible ? "visible"
            : sheet.Visible == ExcelSheetVisibility.xlSheetHidden ? "hidden" : "very hidden";
        Console.WriteLine("[" + book.Name + "]" + sheet.Name + ": " + visibility
            + (rows == null ? string.Empty : ", hidden rows " + rows.Address.CellPart())
            + (columns == null ? string.Empty : ", hidden columns " + columns.Address.CellPart()));
    }
}
