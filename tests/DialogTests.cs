/*
 * Checks the trace dialog's window behaviour through the Spreadsheet helper. A cell with nothing
 * to list gives a toast instead of a dialog. The dialog reopens at stored bounds, and bounds that
 * do not fit are clamped or centred. Arrow keys move the list selection and the focus. Each test
 * owns a Spreadsheet in a using block, whose Dispose closes the dialog and restores the stored
 * bounds. Tests that store bounds call Save before tracing, since the dialog takes its bounds when
 * it opens.
 */
using System.Drawing;
using System.Windows.Forms;
using FENDALIO.Utilities.Helper;
using Xunit;

namespace LanbeLio.Excel.Trace.Tests
{
    public class DialogTests
    {
        [Fact]
        public void NoReferencesShowNoDialogButAToast()
        {
            using (var s = new Spreadsheet())
            {
                // A1 holds a constant and C3 refers to no cell, so C3 has no precedents and A1 has
                // no dependents.
                s.Book("Book1.txt", "sheet Sheet1\ncell A1 5\ncell C3 =1+2\n");

                // Trace returns false when no dialog is shown.
                Assert.False(s.Trace("C3", TraceType.Precedents));
                Assert.False(s.Trace("A1", TraceType.Dependents));

                Assert.Null(s.Dialog);
                // Toasts are read from the console output that Spreadsheet captures for the test.
                Assert.Contains("Toast (Default): No precedents found for the selected cell", s.Toasts);
                Assert.Contains("Toast (Default): No dependents found for the selected cell", s.Toasts);
            }
        }

        [Fact]
        public void TheDialogOpensWhereItWasLastClosed()
        {
            using (var s = new Spreadsheet())
            {
                s.Book("Book1.txt", "sheet Sheet1\ncell C3 =A1\n");
                // Stored before the trace so the new dialog opens at these bounds.
                Save(new Rectangle(40, 60, 700, 350));

                s.Trace("C3", TraceType.Precedents);
                Assert.Equal(new Rectangle(40, 60, 700, 350), Spreadsheet.Ui(() => s.Dialog.Bounds));
                Spreadsheet.Ui(() => s.Dialog.Bounds = new Rectangle(80, 90, 650, 320));
                s.Press(Keys.Escape);
                // Waits until the closed dialog's workbook event handlers are gone, so the second
                // trace starts with no dialog open.
                s.WaitForClosingWork();

                s.Trace("C3", TraceType.Precedents);
                // The reopened dialog takes the bounds it had when closed, not the ones stored at
                // the start.
                Assert.Equal(new Rectangle(80, 90, 650, 320), Spreadsheet.Ui(() => s.Dialog.Bounds));
            }
        }

        [Fact]
        public void TheSavedSizeIsClampedToTheScreenAndAPlaceOnNoScreenIsCentred()
        {
            using (var s = new Spreadsheet())
            {
                s.Book("Book1.txt", "sheet Sheet1\ncell C3 =A1\n");
                Rectangle screen = Screen.PrimaryScreen.WorkingArea;
                // Example: on a 1920x1040 working area at 0,0 this stores X as 2420, past the
                // right edge, a width of 2820 and a height of 100.
                Save(new Rectangle(screen.Right + 500, 60, screen.Width + 900, 100));

                s.Trace("C3", TraceType.Precedents);

                Rectangle bounds = Spreadsheet.Ui(() => s.Dialog.Bounds);
                // The width is clamped to the screen width, and the stored height of 100 comes
                // back raised to 200.
                Assert.Equal(new Size(screen.Width, 200), bounds.Size);
                // Because X lies off the screen, the dialog is centred. In the 1920x1040 example
                // the clamped width gives an X offset of 0, and Y is (1040 - 200) / 2 = 420.
                Assert.Equal(new Point(screen.X + (screen.Width - bounds.Width) / 2, screen.Y + (screen.Height - bounds.Height) / 2), bounds.Location);
            }
        }

        [Fact]
        public void DownAndUpWrapRoundTheListAndLeftAndRightMoveTheFocus()
        {
            using (var s = new Spreadsheet())
            {
                // The list holds the origin at 0, A1 at 1 and B1 at 2.
                s.Book("Book1.txt", "sheet Sheet1\ncell C3 =A1+B1\n");
                s.Trace("C3", TraceType.Precedents);
                s.Pick(1);

                s.Press(Keys.Down);
                Assert.Equal(2, s.Picked);
                // Down from the last entry wraps to the origin at 0.
                s.Press(Keys.Down);
                Assert.Equal(0, s.Picked);
                // Up from the origin wraps back to the last entry.
                s.Press(Keys.Up);
                Assert.Equal(2, s.Picked);
                // Moving with the keys also selects the entry's range in the workbook.
                Assert.Equal("[Book1.txt]Sheet1!$B$1", s.Selection);

                // Right moves the focus from the list to OK and then to Cancel. Two Lefts bring it
                // back to the list.
                s.Press(Keys.Right);
                Assert.Equal("&OK", Spreadsheet.Ui(() => s.Dialog.ActiveControl.Text));
                s.Press(Keys.Right);
                Assert.Equal("&Cancel", Spreadsheet.Ui(() => s.Dialog.ActiveControl.Text));
                s.Press(Keys.Left);
                s.Press(Keys.Left);
                Assert.IsType<ListView>(Spreadsheet.Ui(() => s.Dialog.ActiveControl));
            }
        }

        /// <summary>
        /// Writes the bounds into the shared settings the dialog uses, and Spreadsheet.Dispose puts
        /// the earlier values back.
        /// </summary>
        private static void Save(Rectangle bounds)
        {
            RegistryOfficeSettings.Default.TracePrecedentsFormLocationX = bounds.X;
            RegistryOfficeSettings.Default.TracePrecedentsFormLocationY = bounds.Y;
            RegistryOfficeSettings.Default.TracePrecedentsFormWidth = bounds.Width;
            RegistryOfficeSettings.Default.TracePrecedentsFormHeight = bounds.Height;
        }
    }
}
