using LanbeLio.Excel.Trace;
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
                s.Open("Book1.txt");

                Assert.True(s.Trace("Sheet1!C3", TraceType.Precedents));

                Assert.Equal("Northwind Insight Trace", Spreadsheet.Ui(() => s.Dialog.Text));
                Assert.Equal(new[] { "Origin ($C$3)", "A1", "Sheet2!B2", "A1:A3" }, s.Entries);
                Assert.Equal("=A1+Sheet2!B2*SUM(A1:A3)", Spreadsheet.Ui(() => s.FormulaBox.Text));
                s.Pick(2);
                Assert.Equal("[Book1.txt]Sheet2!$B$2", s.Selection);
                s.Press(System.Windows.Forms.Keys.Escape);
                s.WaitForClosingWork();
                Assert.Null(s.Dialog);
                Assert.Equal("[Book1.txt]Sheet1!$C$3", s.Selection);
            }
        }
    }
}
