using System.Drawing;
using System.Linq;
using FENDALIO.ExcelWrappers;
using FENDALIO.OfficeWrappers.OfficeWrapperEnums;
using Xunit;

namespace LanbeLio.Excel.Trace.Tests
{
    public class DependentsTests
    {
        private const string Book1 = "sheet Sheet1\ncell A1 5\ncell C3 =A1*2\ncell C5 =C3+1\n"
            + "cell B9 =SUM(C1:C4)+C3+A1+A2+A3+A4+A5+A6+C3\n"
            + "sheet Hidden\nvisibility hidden\ncell A1 =Sheet1!C3\nsheet Data\ncell B2 =Sheet1!C3*2\n";

        [Fact]
        public void DependentsAreListedOnceByPlaceAndHiddenSheetsAreHiddenAgain()
        {
            using (var s = new Spreadsheet())
            {
                s.Book("Book2.txt", "sheet Sheet1\ncell A1 =[Book1.txt]Sheet1!C3\ncell A2 7\n");
                Workbook book = s.Book("Book1.txt", Book1);

                Assert.True(s.Trace("Sheet1!C3", TraceType.Dependents));

                // B9 is listed once despite its three references to C3. The expected order is the
                // origin, then same-sheet cells by address ($B$9 before $C$5), then other sheets
                // by name, then the other workbook, even though Book2 was loaded first.
                Assert.Equal(new[] { "Origin ($C$3)", "$B$9", "$C$5", "Data!$B$2", "Hidden!$A$1", "[Book2.txt]Sheet1!$A$1" }, s.Entries);
                Assert.Equal(ExcelSheetVisibility.xlSheetHidden, Spreadsheet.Ui(() => book.Worksheets["Hidden"].Visible));
                Assert.Equal("[Book1.txt]Sheet1!$C$3", s.Selection);
            }
        }

        [Fact]
        public void SheetsOfAWorkbookWithProtectedStructureAreNotSearched()
        {
            using (var s = new Spreadsheet())
            {
                Workbook book = s.Book("Book1.txt", "structure protected\n" + Book1);

                s.Trace("Sheet1!C3", TraceType.Dependents);

                // Book2 is not loaded in this test, so the only entry protection removes is
                // Hidden!$A$1.
                Assert.Equal(new[] { "Origin ($C$3)", "$B$9", "$C$5", "Data!$B$2" }, s.Entries);
                Assert.Equal(ExcelSheetVisibility.xlSheetHidden, Spreadsheet.Ui(() => book.Worksheets["Hidden"].Visible));
            }
        }

        [Fact]
        public void PickingADependentShowsItsFormulaWithEachReferenceColouredAndTheOriginOnLightBlue()
        {
            using (var s = new Spreadsheet())
            {
                s.Book("Book1.txt", Book1);
                s.Trace("Sheet1!C3", TraceType.Dependents);

                s.Pick(1);

                Assert.Equal("=SUM(C1:C4)+C3+A1+A2+A3+A4+A5+A6+C3", Spreadsheet.Ui(() => s.FormulaBox.Text));
                // Offsets in "=SUM(C1:C4)+C3+...+A6+C3" are: C1:C4 at 5, C3 at 12, A1 to A6 at 15
                // to 30, and the last C3 at 33, which is what the selection covers.
                Assert.Equal((33, 2), Spreadsheet.Ui(() => (s.FormulaBox.SelectionStart, s.FormulaBox.SelectionLength)));
                // There are nine references but eight colours, so the ninth, the last C3, takes
                // DodgerBlue again.
                var expected = new[] { Color.DodgerBlue, Color.OrangeRed, Color.ForestGreen, Color.MediumPurple, Color.DeepPink, Color.Teal, Color.Goldenrod, Color.SaddleBrown, Color.DodgerBlue };
                var starts = new[] { 5, 12, 15, 18, 21, 24, 27, 30, 33 };
                for (int i = 0; i < starts.Length; i++)
                {
                    Assert.Equal(expected[i].ToArgb(), s.ColoursAt(starts[i], 2).Item1.ToArgb());
                }
                Color lightBlue = ColorTranslator.FromHtml("#C3E4FD");
                // Only the two C3 references, the origin, get the light blue background.
                Assert.Equal(lightBlue.ToArgb(), s.ColoursAt(12, 2).Item2.ToArgb());
                Assert.Equal(lightBlue.ToArgb(), s.ColoursAt(33, 2).Item2.ToArgb());

                s.Pick(4);
                Assert.Equal("=Sheet1!C3", Spreadsheet.Ui(() => s.FormulaBox.Text));
                // In "=Sheet1!C3" the whole sheet-qualified reference, 9 characters from offset 1,
                // takes one colour.
                Assert.Equal(Color.DodgerBlue.ToArgb(), s.ColoursAt(1, 9).Item1.ToArgb());
                Assert.Equal(lightBlue.ToArgb(), s.ColoursAt(1, 9).Item2.ToArgb());

                // Entry 0 is the origin, whose own formula is shown.
                s.Pick(0);
                Assert.Equal("=A1*2", Spreadsheet.Ui(() => s.FormulaBox.Text));
                Assert.Equal(Color.DodgerBlue.ToArgb(), s.ColoursAt(1, 2).Item1.ToArgb());
            }
        }
    }
}
