/*
 * Checks references that lead outside the traced workbook: files named by folder or web address,
 * other open workbooks, and missing files. Picking such an entry opens the file if needed and goes
 * there. A failure warns with a toast and removes the entry. Other tests cover workbooks that open
 * or close while the dialog is shown. A closed workbook's references get their full text back, and
 * an opened one reruns the trace keeping prompt results. Closing the traced workbook closes the
 * dialog.
 */
using System.Linq;
using System.Windows.Forms;
using FENDALIO.ExcelWrappers;
using Xunit;

namespace LanbeLio.Excel.Trace.Tests
{
    public class RemoteTests
    {
        [Fact]
        public void PickingAReferenceToAClosedFileOpensItAndGoesThere()
        {
            using (var s = new Spreadsheet())
            {
                s.Write("Rates.txt", "sheet Rates\ncell B2 0.05\n");
                // {dir} is replaced by the test folder, so the second reference points to the
                // Rates.txt written above. The third points to a web address.
                s.Book("Book1.txt", "sheet Sheet1\ncell C3 =A1*'{dir}[Rates.txt]Rates'!B2+'https://example.com/files/[Rates.txt]Rates'!B2\nsheet Rates\n");
                s.Trace("C3", TraceType.Precedents);
                // The folder reference is listed with the folder written out in full.
                Assert.Equal(new[] { "Origin ($C$3)", "A1", "'" + s.Folder + "/[Rates.txt]Rates'!B2", "'https://example.com/files/[Rates.txt]Rates'!B2" }, s.Entries);

                s.Pick(2);

                // Picking the folder reference opens Rates.txt and selects B2 there.
                Assert.Equal("[Rates.txt]Rates!$B$2", s.Selection);
            }
        }

        [Fact]
        public void AReferenceToAFileThatDoesNotExistWarnsAndLeavesTheList()
        {
            using (var s = new Spreadsheet())
            {
                s.Book("Book1.txt", "sheet Sheet1\ncell C3 =A1*'{dir}[Missing.txt]Rates'!B2\n");
                s.Trace("C3", TraceType.Precedents);

                // Two Downs move onto entry 2, the missing file, so moving by keyboard also
                // navigates.
                s.Press(Keys.Down);
                s.Press(Keys.Down);

                // A missing file gives a Danger toast, unlike the Warning for an unreachable
                // workbook, and its entry is removed.
                Assert.Contains("Toast (Danger): '" + s.Folder + "/Missing.txt' could not be found. Check the spelling of the file name, and verify the location is correct.", s.Toasts);
                Assert.Equal(new[] { "Origin ($C$3)", "A1" }, s.Entries);
            }
        }

        [Fact]
        public void PickingAReferenceToAnOpenWorkbookGoesThere()
        {
            using (var s = new Spreadsheet())
            {
                s.Book("Book2.txt", "sheet Sheet1\ncell A1 4\n");
                s.Book("Book1.txt", "sheet Sheet1\ncell C3 =A1+[Book2.txt]Sheet1!A1\n");
                s.Trace("C3", TraceType.Precedents);
                // A reference to an open workbook is listed without its workbook name.
                Assert.Equal(new[] { "Origin ($C$3)", "A1", "Sheet1!A1" }, s.Entries);

                s.Pick(2);

                Assert.Equal("[Book2.txt]Sheet1!$A$1", s.Selection);
            }
        }

        [Fact]
        public void AWorkbookClosedMeanwhileGetsItsFullTextBackAndIsOpenedAgainWhenPicked()
        {
            using (var s = new Spreadsheet())
            {
                Workbook other = s.Book("Book2.txt", "sheet Sheet1\ncell A1 4\n");
                s.Book("Book1.txt", "sheet Sheet1\ncell C3 =A1+[Book2.txt]Sheet1!A1\n");
                s.Trace("C3", TraceType.Precedents);
                s.Pick(2);
                // Entry 2 is picked and then entry 1, so the selection is no longer in Book2 when
                // it closes.
                s.Pick(1);

                Spreadsheet.Ui(() => other.Close());

                // Once Book2 is closed, the entry's text carries the workbook name again, and
                // picking it again opens Book2 and selects A1.
                Assert.Equal("[Book2.txt]Sheet1!A1", s.ViewModel.FormulaParameters[2].Text);
                s.Pick(2);
                Assert.Equal("[Book2.txt]Sheet1!$A$1", s.Selection);
            }
        }

        [Fact]
        public void AWorkbookOpenedMeanwhileRunsTheTraceAgainKeepingThePromptResultsAndTheDialogShowsIt()
        {
            using (var s = new Spreadsheet())
            {
                s.Book("Book1.txt", "sheet Sheet1\ncell C3 5\ncell C5 =C3+1\ncell C7 =C3*3\n");
                s.Trace("C3", TraceType.Dependents);
                TracedParameter[] before = s.ViewModel.FormulaParameters.ToArray();
                // Prompt results are set on the current parameters so the rerun can be seen to
                // carry them over.
                before[1].PromptResult = DialogResult.Yes;
                before[2].PromptResult = DialogResult.No;

                // Opening Other.txt adds a dependent of C3 in another workbook, and the trace runs
                // again.
                s.Book("Other.txt", "sheet Main\ncell B3 =[Book1.txt]Sheet1!C3*2\n");

                TracedParameter[] after = s.ViewModel.FormulaParameters.ToArray();
                // The rerun builds new parameter objects, yet the prompt results match by position
                // and the new entry has none.
                Assert.NotSame(before[1], after[1]);
                Assert.Equal(new DialogResult?[] { null, DialogResult.Yes, DialogResult.No, null }, after.Select(p => p.PromptResult));
                Assert.Equal(new[] { "Origin ($C$3)", "$C$5", "$C$7", "[Other.txt]Main!$B$3" }, s.Entries);
                // The origin stays selected after the rerun.
                Assert.Equal("[Book1.txt]Sheet1!$C$3", s.Selection);
            }
        }

        [Fact]
        public void AMissingFileLeavesTheListAfterAPickOpenedAnotherFile()
        {
            using (var s = new Spreadsheet())
            {
                s.Write("Rates.txt", "sheet Rates\ncell B2 0.05\n");
                s.Book("Book1.txt", "sheet Sheet1\ncell C3 =A1*'{dir}[Rates.txt]Rates'!B2+'{dir}[Gone.txt]Rates'!B2\n");
                s.Trace("C3", TraceType.Precedents);

                // Picking entry 2 opens Rates.txt and selects B2 in it.
                s.Pick(2);
                Assert.Equal(2, s.Picked);
                Assert.Equal("[Rates.txt]Rates!$B$2", s.Selection);
                s.Pick(3);

                // Even with another workbook opened, Gone.txt is still looked for in the test
                // folder. The toast is matched as a prefix of the full message.
                Assert.Contains("Toast (Danger): '" + s.Folder + "/Gone.txt' could not be found.", s.Toasts);
                // With Rates.txt open, its entry is listed as Rates!B2, without folder or file
                // name.
                Assert.Equal(new[] { "Origin ($C$3)", "A1", "Rates!B2" }, s.Entries);
            }
        }

        [Fact]
        public void ClosingTheTracedWorkbookClosesTheDialog()
        {
            using (var s = new Spreadsheet())
            {
                Workbook book = s.Book("Book1.txt", "sheet Sheet1\ncell C3 =A1\n");
                s.Trace("C3", TraceType.Precedents);

                // Closing the traced workbook on the UI thread makes the dialog close itself.
                Spreadsheet.Ui(() => book.Close());

                s.WaitForClosingWork();
                Assert.Null(s.Dialog);
            }
        }
    }
}
