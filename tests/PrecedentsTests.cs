/*
 * Checks the precedents trace against the formula itself. The listed references follow their order
 * in the formula. The formula box shows the formula text and highlights a picked reference. A
 * formula that cannot be parsed gives no dialog. The first test also shows that ShowWindow throws
 * a COM error before any workbook is open.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace LanbeLio.Excel.Trace.Tests
{
    public class PrecedentsTests
    {
        [Fact]
        public void ShowWindowListsTheFormulasReferencesAndEscapeSelectsTheOriginAgain()
        {
            using (var s = new Spreadsheet())
            {
                s.Write("Book1.txt", "sheet Sheet1\ncell A1 5\ncell C3 =A1+Sheet2!B2*SUM(A1:A3)\nsheet Sheet2\ncell B2 3\n");
                // With no workbook open yet, ShowWindow fails with a COMException at its base.
                Assert.IsType<COMException>(Record.Exception(() => Spreadsheet.Ui(() => TraceForm.ShowWindow(s.App, TraceType.Precedents))).GetBaseException());
                s.Open("Book1.txt");

                Assert.True(s.Trace("Sheet1!C3", TraceType.Precedents));

                Assert.Equal("Northwind Insight Trace", Spreadsheet.Ui(() => s.Dialog.Text));
                // Entries keep each reference as written in the formula, after the origin row.
                Assert.Equal(new[] { "Origin ($C$3)", "A1", "Sheet2!B2", "A1:A3" }, s.Entries);
                Assert.Equal("=A1+Sheet2!B2*SUM(A1:A3)", Spreadsheet.Ui(() => s.FormulaBox.Text));
                s.Press(Keys.Escape);
                s.WaitForClosingWork();
                Assert.Null(s.Dialog);
                Assert.Equal("[Book1.txt]Sheet1!$C$3", s.Selection);
            }
        }

        [Fact]
        public void PickingAReferenceSelectsItsTextInTheFormula()
        {
            using (var s = new Spreadsheet())
            {
                // Extra spaces and a quoted sheet name check that the selection offsets follow the
                // raw formula text.
                s.Book("Book1.txt", "sheet Sheet1\ncell C3 =A1 +  'My Sheet'!A1:B2*Sheet2!B2\nsheet My Sheet\nsheet Sheet2\n");
                s.Trace("C3", TraceType.Precedents);
                Assert.Equal(new[] { "Origin ($C$3)", "A1", "'My Sheet'!A1:B2", "Sheet2!B2" }, s.Entries);

                s.Pick(2);

                Assert.Equal("'[Book1.txt]My Sheet'!$A$1:$B$2", s.Selection);
                // 'My Sheet'!A1:B2 starts at index 7 of the formula text, counting the leading =,
                // and is 16 characters long.
                Assert.Equal((7, 16), Spreadsheet.Ui(() => (s.FormulaBox.SelectionStart, s.FormulaBox.SelectionLength)));
            }
        }

        [Fact]
        public void AFormulaThatDoesNotParseHasNoPrecedents()
        {
            using (var s = new Spreadsheet())
            {
                // C3 has an unclosed string and C4 an unclosed bracket.
                s.Book("Book1.txt", "sheet Sheet1\ncell C3 =A1&\"open\ncell C4 =SUM(A1\n");

                Assert.False(s.Trace("C3", TraceType.Precedents));
                Assert.False(s.Trace("C4", TraceType.Precedents));
                Assert.Null(s.Dialog);
                Assert.Contains("Toast (Default): No precedents found for the selected cell", s.Toasts);
            }
        }
    }
}
