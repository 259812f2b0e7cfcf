/*
 * Checks what picking a trace entry and closing the dialog do to the workbook. The target sheet,
 * rows and columns are unhidden to reach an entry, and OK or Enter keep those changes. Cancel
 * hides them again and selects the origin. A new trace replaces the dialog without reverting it.
 * The Book1 text sets up a very hidden sheet and a protected hidden sheet with hidden rows and
 * columns. The Sheet helper prints a sheet's state on the UI thread, so assertions can compare it
 * as text.
 */
using System.Windows.Forms;
using FENDALIO.ExcelWrappers;
using FENDALIO.OfficeWrappers.OfficeWrapperEnums;
using Xunit;

namespace LanbeLio.Excel.Trace.Tests
{
    public class NavigationTests
    {
        /// <summary>
        /// C3 reads B5 on two sheets. Data is very hidden and hides rows 4 to 8 except 7, plus
        /// columns B and D. Locked is hidden, protected and hides row 5.
        /// </summary>
        private const string Book1 = "sheet Sheet1\ncell C3 =Data!B5+Locked!B5\ncell C4 7\n"
            + "sheet Data\nvisibility veryhidden\nhide rows 4 5 6 8\nhide columns B D\n"
            + "sheet Locked\nvisibility hidden\nprotected\nhide rows 5\n";

        [Fact]
        public void PickingAnEntryGoesThereUnhidingItsSheetAndTheRowsAndColumnsCrossingIt()
        {
            using (var s = new Spreadsheet())
            {
                Workbook book = s.Book("Book1.txt", Book1);
                s.Trace("C3", TraceType.Precedents);

                // Entry 1 is Data!B5. Reaching it makes the sheet visible and unhides only row 5
                // and column B, leaving rows 4, 6 and 8 and column D hidden.
                s.Pick(1);

                Assert.Equal("[Book1.txt]Data!$B$5", s.Selection);
                Assert.Equal("visible, hidden rows $4:$4,$6:$6,$8:$8, hidden columns $D:$D", Sheet(book, "Data"));
                s.Pick(2);
                Assert.Equal("[Book1.txt]Locked!$B$5", s.Selection);
                // On the protected sheet the sheet becomes visible but row 5 is still reported
                // hidden.
                Assert.Equal("visible, hidden rows $5:$5, hidden columns ", Sheet(book, "Locked"));
            }
        }

        [Fact]
        public void AnEntryThatCannotBeReachedWarnsAndLeavesTheList()
        {
            using (var s = new Spreadsheet())
            {
                // Book2 refers to Book1's C3, so the dependents of C3 include a cell in another
                // open workbook.
                Workbook other = s.Book("Book2.txt", "sheet Sheet1\ncell A1 =[Book1.txt]Sheet1!C3\n");
                s.Book("Book1.txt", "sheet Sheet1\ncell C3 5\ncell C4 =C3\n");
                s.Trace("C3", TraceType.Dependents);
                Assert.Equal(new[] { "Origin ($C$3)", "$C$4", "[Book2.txt]Sheet1!$A$1" }, s.Entries);
                // Closing Book2 after the trace leaves entry 2 pointing at a workbook that is no
                // longer open.
                Spreadsheet.Ui(() => other.Close());

                s.Pick(2);

                Assert.Contains("Toast (Warning): An error occured navigating to the target range.", s.Toasts);
                // Only the failed entry is removed, and the rest of the list stays in order.
                Assert.Equal(new[] { "Origin ($C$3)", "$C$4" }, s.Entries);
            }
        }

        [Fact]
        public void EnterGoesToThePickedEntryAndClosesKeepingWhatWasUnhidden()
        {
            using (var s = new Spreadsheet())
            {
                Workbook book = s.Book("Book1.txt", Book1);
                s.Trace("C3", TraceType.Precedents);
                s.Pick(1);

                // Enter acts like OK: the dialog closes and both the selection and what was
                // unhidden on Data stay as they are.
                s.Press(Keys.Enter);
                s.WaitForClosingWork();

                Assert.Null(s.Dialog);
                Assert.Equal("[Book1.txt]Data!$B$5", s.Selection);
                Assert.Equal("visible, hidden rows $4:$4,$6:$6,$8:$8, hidden columns $D:$D", Sheet(book, "Data"));
            }
        }

        [Fact]
        public void CancelHidesAgainAllThatWasUnhiddenAndSelectsTheOrigin()
        {
            using (var s = new Spreadsheet())
            {
                Workbook book = s.Book("Book1.txt", Book1);
                s.Trace("C3", TraceType.Precedents);
                s.Pick(1);
                // Both sheets are unhidden before Cancel, so reverting has to restore both of
                // them.
                s.Pick(2);

                s.Click("&Cancel");
                s.WaitForClosingWork();

                Assert.Null(s.Dialog);
                Assert.Equal("[Book1.txt]Sheet1!$C$3", s.Selection);
                // Data is very hidden again, and rows 4 to 6 now print as one block because row 5
                // is hidden again between 4 and 6.
                Assert.Equal("veryhidden, hidden rows $4:$6,$8:$8, hidden columns $B:$B,$D:$D", Sheet(book, "Data"));
                Assert.Equal("hidden, hidden rows $5:$5, hidden columns ", Sheet(book, "Locked"));
            }
        }

        [Fact]
        public void ANewTraceClosesTheOpenDialogWithoutRevertingIt()
        {
            using (var s = new Spreadsheet())
            {
                // C4 gets a formula so that the second trace has a precedent, C3.
                Workbook book = s.Book("Book1.txt", Book1.Replace("cell C4 7", "cell C4 =C3"));
                s.Trace("Sheet1!C3", TraceType.Precedents);
                s.Pick(1);

                // Tracing while a dialog is open still returns true, and the list shows the new
                // origin.
                Assert.True(s.Trace("Sheet1!C4", TraceType.Precedents));

                Assert.Equal(new[] { "Origin ($C$4)", "C3" }, s.Entries);
                s.Click("&OK");
                s.WaitForClosingWork();
                Assert.Equal("[Book1.txt]Sheet1!$C$4", s.Selection);
                // Data keeps the state from the first dialog's pick, so the new trace closed that
                // dialog without reverting it.
                Assert.Equal("visible, hidden rows $4:$4,$6:$6,$8:$8, hidden columns $D:$D", Sheet(book, "Data"));
            }
        }

        /// <summary>
        /// A sheet's visibility and hidden rows and columns, as the example prints them.
        /// </summary>
        private static string Sheet(Workbook book, string name)
        {
            // Both ranges are queried over the whole sheet, A1 to XFD1048576. A null range prints
            // as an empty address.
            return Spreadsheet.Ui(() =>
            {
                Worksheet sheet = book.Worksheets[name];
                Range all = sheet.GetRange("A1:XFD1048576");
                Range rows = sheet.GetHiddenRowsColumnsOnActiveSheetWhenGroupesExpanded(RowsColumnsMode.Rows, false, all);
                Range columns = sheet.GetHiddenRowsColumnsOnActiveSheetWhenGroupesExpanded(RowsColumnsMode.Columns, false, all);
                // Any visibility other than visible or hidden prints as veryhidden.
                string visibility = sheet.Visible == ExcelSheetVisibility.xlSheetVisible ? "visible"
                    : sheet.Visible == ExcelSheetVisibility.xlSheetHidden ? "hidden" : "veryhidden";
                return visibility + ", hidden rows " + rows?.Address.CellPart() + ", hidden columns " + columns?.Address.CellPart();
            });
        }
    }
}
