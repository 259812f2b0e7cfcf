using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FENDALIO.ExcelWrappers;
using FENDALIO.Utilities.Helper;
using LanbeLio.Excel.Trace;
using Xunit;
using Application = FENDALIO.ExcelWrappers.Application;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanbeLio.Excel.Trace.Tests
{
    /// <summary>
    /// One stand-in spreadsheet program with its workbook files in a folder of its own, driven
    /// on the single UI thread that every test shares, and the trace dialog as a user meets it.
    /// </summary>
    internal sealed class Spreadsheet : IDisposable
    {
        private static readonly Control s_ui = StartUiThread();
        private static readonly MethodInfo s_wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);
        private readonly StringWriter _stdout = new StringWriter();
        private readonly TextWriter _oldStdout = Console.Out;
        private readonly int[] _savedPlace = SavedPlace();

        public Spreadsheet()
        {
            Folder = Path.Combine(Path.GetTempPath(), "trace-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Console.SetOut(_stdout);
            App = Ui(() => new Application());
        }

        public string Folder { get; }

        public Application App { get; }

        /// <summary>
        /// What the toasts said so far.
        /// </summary>
        public string Toasts
        {
            get { return _stdout.ToString(); }
        }

        public TraceForm Dialog
        {
            get { return Ui(() => System.Windows.Forms.Application.OpenForms.OfType<TraceForm>().SingleOrDefault()); }
        }

        public TraceViewModel ViewModel
        {
            get { return Ui(() => (TraceViewModel)typeof(TraceForm).GetField("_viewModel", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Dialog)); }
        }

        public string[] Entries
        {
            get { return Ui(() => List.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray()); }
        }

        public int Picked
        {
            get { return Ui(() => List.SelectedIndices.Count == 0 ? -1 : List.SelectedIndices[0]); }
        }

        public RichTextBox FormulaBox
        {
            get { return Ui(() => Dialog.Controls.OfType<RichTextBox>().Single()); }
        }

        public string Selection
        {
            get { return Ui(() => App.Selection.TryGetRange(out Range r) ? r.Address.ToString(true) : null); }
        }

        private ListView List
        {
            get { return Dialog.Controls.OfType<ListView>().Single(); }
        }

        /// <summary>
        /// The fore and back colours of a run of the formula box.
        /// </summary>
        public (Color, Color) ColoursAt(int start, int length)
        {
            return Ui(() =>
            {
                RichTextBox box = FormulaBox;
                box.Select(start, length);
                return (box.SelectionColor, box.SelectionBackColor);
            });
        }

        public static T Ui<T>(Func<T> action)
        {
            return (T)s_ui.Invoke(action);
        }

        public static void Ui(Action action)
        {
            s_ui.Invoke(action);
        }

        /// <summary>
        /// Writes a workbook file; {dir} in the text stands for this spreadsheet's folder.
        /// </summary>
        public string Write(string name, string text)
        {
            string path = Path.Combine(Folder, name);
            File.WriteAllText(path, text.Replace("{dir}", Folder + "/"));
            return path;
        }

        public Workbook Book(string name, string text)
        {
            Write(name, text);
            return Open(name);
        }

        public Workbook Open(string name)
        {
            return Ui(() => App.OpenWorkbook(Path.Combine(Folder, name)));
        }

        /// <summary>
        /// Selects the cell, as written on the active sheet, and asks for the trace dialog.
        /// </summary>
        public bool Trace(string cell, TraceType type)
        {
            return Ui(() =>
            {
                Assert.True(App.TryParseAsRange(cell, out Range range), cell);
                range.Select();
                return TraceForm.ShowWindow(App, type);
            });
        }

        public void Pick(int index)
        {
            Ui(() =>
            {
                List.Items[index].Focused = true;
                List.Items[index].Selected = true;
            });
        }

        public void Click(string button)
        {
            Ui(() => Dialog.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick());
        }

        /// <summary>
        /// A key pressed on the focused control as the message loop hands it on: pre-processing
        /// first (PreviewKeyDown, the form's key handling), then the control's window procedure.
        /// </summary>
        public void Press(Keys key)
        {
            Ui(() =>
            {
                Control target = Dialog.ActiveControl ?? List;
                Message message = Message.Create(target.Handle, 0x0100, (IntPtr)(int)key, IntPtr.Zero);
                if (target.PreProcessControlMessage(ref message) != PreProcessControlState.MessageProcessed)
                {
                    s_wndProc.Invoke(target, new object[] { message });
                }
            });
        }

        /// <summary>
        /// Waits for a closed dialog's background work (hiding again, selecting the origin) to end.
        /// </summary>
        public void WaitForClosingWork()
        {
            for (int i = 0; i < 500 && App.HasWorkbookEventHandlers; i++)
            {
                Thread.Sleep(10);
            }
            Assert.False(App.HasWorkbookEventHandlers, "the closed dialog's work did not end");
        }

        public void Dispose()
        {
            Ui(() => TraceForm.EnsureCloseWindow(true));
            WaitForClosingWork();
            Console.SetOut(_oldStdout);
            Directory.Delete(Folder, true);
            RegistryOfficeSettings settings = RegistryOfficeSettings.Default;
            settings.TracePrecedentsFormWidth = _savedPlace[0];
            settings.TracePrecedentsFormHeight = _savedPlace[1];
            settings.TracePrecedentsFormLocationX = _savedPlace[2];
            settings.TracePrecedentsFormLocationY = _savedPlace[3];
        }

        /// <summary>
        /// The dialog's size and place in the user's settings, to put back after the test.
        /// </summary>
        private static int[] SavedPlace()
        {
            RegistryOfficeSettings settings = RegistryOfficeSettings.Default;
            return new[] { settings.TracePrecedentsFormWidth, settings.TracePrecedentsFormHeight, settings.TracePrecedentsFormLocationX, settings.TracePrecedentsFormLocationY };
        }

        private static Control StartUiThread()
        {
            Control ui = null;
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                ui = new Control();
                ui.CreateControl();
                _ = ui.Handle;
                ready.Set();
                System.Windows.Forms.Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
            return ui;
        }
    }
}
