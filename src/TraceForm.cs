/*
 * Shows a small owned dialog over the Excel window that lists the cells a formula refers to, or
 * that refer to a cell, and lets the user pick one to jump to. The static ShowWindowWithProvider
 * closes any earlier dialog, builds a TraceViewModel that runs the trace, and shows the form only
 * when references exist; otherwise it disposes everything and shows a toast. While the dialog is
 * open, each list selection pushes the picked parameter and index into the view model, reloads and
 * recolors the formula text, and highlights the matching span. The view model's property and
 * collection events rebind the list or remove rows from it. OK closes without reverting only when
 * navigation succeeds; any other close reverts the view model's state on a background task,
 * disposes it, and hands keyboard focus back to Excel. A static field tracks the single open
 * dialog, and the saved size and location are read on open and written on close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using FENDALIO.ExcelWrappers;
using FENDALIO.Logging;
using FENDALIO.Notification.ToastNotification;
using FENDALIO.Utilities.Helper;
using FENDALIO.Interfaces;
using Application = FENDALIO.ExcelWrappers.Application;

namespace LanbeLio.Excel.Trace
{
    /// <summary>
    /// Instances are created only through the static ShowWindow methods, because both constructors
    /// are private.
    /// </summary>
    public class TraceForm : Form
    {
        /// <summary>
        /// Set to null in OnFormClosing once it is handed to the background cleanup task, which is
        /// why later handlers check it for null.
        /// </summary>
        private TraceViewModel _viewModel;
        private RichTextBox _formulaTextBox;
        private ListView _parametersListView;
        private Button _okButton;
        private Button _cancelButton;
        private Label _formulaLabel;
        private Label _parametersLabel;
        /// <summary>
        /// Started at the top of the constructor and stopped the first time the form becomes
        /// visible, so the logged launch time includes running the trace and building the controls.
        /// </summary>
        private Stopwatch _stopwatch;
        /// <summary>
        /// Restarted on every selection and stopped in the callback posted from the selection
        /// handler, so the logged time also covers the queued refocus work.
        /// </summary>
        private Stopwatch _selectionChangeStopwatch;
        private readonly TraceType _traceType;
        /// <summary>
        /// OnVisibleChanged fires on every show and hide, so this keeps the launch time to a single
        /// log entry.
        /// </summary>
        private bool _hasLoggedTiming = false;
        /// <summary>
        /// Set by EnsureCloseWindow when a new dialog replaces this one; when true, both the
        /// synchronous and the delayed focus restoration are skipped on close.
        /// </summary>
        private bool _skipFocusRestoration = false;
        /// <summary>
        /// Row index selected before the key was handled, or -1 when nothing was selected; KeyDown
        /// compares it with the ends of the list to decide whether to wrap around.
        /// </summary>
        private int _indexBeforeKey = -1;
        /// <summary>
        /// Client size used by InitializeComponents and the outer size used as the fallback when
        /// loading the saved size fails.
        /// </summary>
        private const int DEFAULT_WIDTH = 636;
        private const int DEFAULT_HEIGHT = 300;
        /// <summary>
        /// Excel main window handle taken from Application.Hwnd; while it is Zero no owner is set
        /// and focus restoration does nothing.
        /// </summary>
        private IntPtr _excelWindowHandle = IntPtr.Zero;
        private Application _excelApplication;
        /// <summary>
        /// Assigned only after a successful show and cleared both by EnsureCloseWindow and by
        /// OnFormClosing, so at most one dialog is tracked at a time.
        /// </summary>
        private static TraceForm s_openWindow;

        /// <summary>
        /// 32-bit entry point; the SetWindowLongPtr wrapper below chooses between this and the
        /// 64-bit one by process bitness.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern IntPtr SetWindowLong32(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr SetFocus(IntPtr hWnd);

        /// <summary>
        /// Joining the input state of two threads lets SetFocus target a window owned by another
        /// thread; RestoreKeyboardFocusAsync attaches only for the duration of that call.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        private static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// WM_UPDATEUISTATE takes the action in the high word of wParam and the UISF flags in the
        /// low word, as EnsureFocusCues builds it.
        /// </summary>
        private const int WM_UPDATEUISTATE = 0x0128;
        private const int UIS_CLEAR = 2;
        private const int UISF_HIDEFOCUS = 0x1;
        private const int UISF_HIDEACCEL = 0x2;
        /// <summary>
        /// Stays true unless OK navigates successfully or EnsureCloseWindow replaces the dialog, so
        /// only Cancel, Escape, the close box or a closing workbook revert the view model.
        /// </summary>
        private bool _shouldRevertToOrigin = true;
        /// <summary>
        /// Captured at the start of ShowWindowWithProvider and reset to Zero on each of its exit
        /// paths.
        /// </summary>
        private static IntPtr s_targetWorkbookHandle = IntPtr.Zero;
        /// <summary>
        /// Guards against a nested call while a dialog is being shown; Application.DoEvents in the
        /// show sequence can process queued messages, so a second request returns false instead of
        /// opening another dialog.
        /// </summary>
        private static bool s_isShowingWindow = false;

        private TraceForm(Application application, TraceType type)
            : this(application, type, null)
        {
        }

        /// <summary>
        /// The view model is initialized before the controls so BindData has data to show; owner
        /// and saved placement are applied last, so the saved size replaces the default ClientSize
        /// set in InitializeComponents.
        /// </summary>
        private TraceForm(Application application, TraceType type, ITraceDataProvider provider)
        {
            try
            {
                _stopwatch = Stopwatch.StartNew();
                _traceType = type;
                _excelApplication = application;
                this.SuspendLayout();
                _viewModel = new TraceViewModel();
                _viewModel.InitializeWithProvider(application, type, provider);
                _viewModel.WorkbookBeforeCloseEvent += this.OnWorkbookBeforeClose;
                _viewModel.PropertyChanged += this.ViewModel_PropertyChanged;
                InitializeComponents();
                BindData();
                // SetOwnerWindow reads this.Handle, which creates the native window at this point
                // if it does not exist yet.
                this.SetOwnerWindow(application);
                LoadFormPositionAndSize();
                this.ResumeLayout(false);
            }
            catch (Exception)
            {
                // The caller never receives a form it could close, so the view model is disposed
                // here before the exception is rethrown.
                if (_viewModel != null)
                {
                    _viewModel.Dispose();
                    _viewModel = null;
                }
                throw;
            }
        }

        private void InitializeComponents()
        {
            this.SuspendLayout();
            Text = "Northwind Insight Trace";
            ClientSize = new Size(DEFAULT_WIDTH, DEFAULT_HEIGHT);
            StartPosition = FormStartPosition.Manual;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            // Also the lower bound when the saved size is loaded or stored.
            this.MinimumSize = new System.Drawing.Size(400, 200);
            this.BackColor = System.Drawing.ColorTranslator.FromHtml("#F0F0F0");
            ShowIcon = false;
            _formulaLabel = new Label
            {
                Text = "Formula:",
                AutoSize = false,
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top
            };
            // HideSelection is off so the highlighted part of the formula stays visible while the
            // parameter list has the focus.
            _formulaTextBox = new NonSelectableRichTextBox
            {
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top,
                ReadOnly = true,
                ScrollBars = RichTextBoxScrollBars.Both,
                WordWrap = true,
                BackColor = System.Drawing.Color.White,
                HideSelection = false
            };
            _parametersLabel = new Label
            {
                AutoSize = false,
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top
            };
            // Owner-drawn so each row can use its parameter's highlight color; the single column
            // is kept at the list's client width by LayoutControls and the Resize handler, so no
            // header is needed.
            _parametersListView = new ListView
            {
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom,
                View = View.Details,
                FullRowSelect = true,
                HeaderStyle = ColumnHeaderStyle.None,
                MultiSelect = false,
                HideSelection = false,
                OwnerDraw = true,
                Scrollable = true
            };
            // The width of 100 is only a starting value; LayoutControls overwrites it with the
            // list's client width.
            _parametersListView.Columns.Add("Parameters", 100);
            _parametersListView.SelectedIndexChanged += new System.EventHandler(this.ParametersListView_SelectedIndexChanged);
            _parametersListView.DoubleClick += new EventHandler(ParametersListView_DoubleClick);
            // PreviewKeyDown runs before KeyDown, which lets the handler record the selected index
            // before the key is processed.
            _parametersListView.PreviewKeyDown += new PreviewKeyDownEventHandler(ParametersListView_PreviewKeyDown);
            _parametersListView.KeyDown += new KeyEventHandler(ParametersListView_KeyDown);
            _parametersListView.DrawItem += new DrawListViewItemEventHandler(ParametersListView_DrawItem);
            _parametersListView.DrawColumnHeader += new DrawListViewColumnHeaderEventHandler(ParametersListView_DrawColumnHeader);
            _parametersListView.Resize += new EventHandler(ParametersListView_Resize);
            _cancelButton = new Button
            {
                Text = "&Cancel",
                Anchor = AnchorStyles.Right | AnchorStyles.Bottom,
                BackColor = System.Drawing.ColorTranslator.FromHtml("#DDDDDD"),
                FlatStyle = FlatStyle.Flat
            };
            _cancelButton.FlatAppearance.MouseOverBackColor = System.Drawing.ColorTranslator.FromHtml("#BEE6FD");
            _cancelButton.Click += new EventHandler(CancelButton_Click);
            _okButton = new Button
            {
                Text = "&OK",
                Anchor = AnchorStyles.Right | AnchorStyles.Bottom,
                BackColor = System.Drawing.ColorTranslator.FromHtml("#DDDDDD"),
                FlatStyle = FlatStyle.Flat
            };
            _okButton.FlatAppearance.MouseOverBackColor = System.Drawing.ColorTranslator.FromHtml("#BEE6FD");
            _okButton.Click += new EventHandler(OkButton_Click);
            Controls.Add(_formulaLabel);
            Controls.Add(_formulaTextBox);
            Controls.Add(_parametersLabel);
            Controls.Add(_parametersListView);
            Controls.Add(_okButton);
            Controls.Add(_cancelButton);
            // Enter anywhere on the form triggers OK; the list view's KeyDown also handles Return
            // itself and marks it handled.
            AcceptButton = _okButton;
            CancelButton = _cancelButton;
            // DoubleBuffered is a protected property, so it is set through reflection to cut
            // flicker while rows are owner-drawn; the null-conditional call does nothing if the
            // property is not found.
            typeof(ListView).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.SetValue(_parametersListView, true, null);
            // Runs once here; OnSizeChanged repeats the layout for every later resize.
            LayoutControls();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Stacks the controls top to bottom with fixed margins and gives the list all remaining
        /// height. With the 636 by 300 client size: width 606, formula label at y 15, text box at y
        /// 41 with height 60, parameters label at y 112, list at y 143, buttons at y 300-15-30 =
        /// 255, list height 255-143-10 = 102, Cancel at x 636-15-125 = 496 and OK at x 496-10-125 =
        /// 361.
        /// </summary>
        private void LayoutControls()
        {
            const int leftMargin = 15;
            const int rightMargin = 15;
            const int topMargin = 15;
            const int bottomMargin = 15;
            const int labelFormulaSpacing = 6;
            const int formulaBoxSpacing = 11;
            const int buttonSpacing = 10;
            const int buttonHeight = 30;
            const int buttonWidth = 125;

            int availableWidth = ClientSize.Width - leftMargin - rightMargin;
            int currentY = topMargin;
            _formulaLabel.Location = new System.Drawing.Point(leftMargin, currentY);
            _formulaLabel.Size = new Size(availableWidth, 20);
            currentY += 20 + labelFormulaSpacing;

            _formulaTextBox.Location = new System.Drawing.Point(leftMargin, currentY);
            _formulaTextBox.Size = new Size(availableWidth, 60);
            currentY += 60 + formulaBoxSpacing;

            _parametersLabel.Location = new System.Drawing.Point(leftMargin, currentY);
            _parametersLabel.Size = new Size(availableWidth, 20);
            currentY += 20 + formulaBoxSpacing;
            int buttonY = ClientSize.Height - bottomMargin - buttonHeight;
            int listViewHeight = buttonY - currentY - buttonSpacing;

            _parametersListView.Location = new System.Drawing.Point(leftMargin, currentY);
            _parametersListView.Size = new Size(availableWidth, listViewHeight);
            if (_parametersListView.Columns.Count > 0)
            {
                // Keeps the only column as wide as the list's client area so rows span the full
                // width and no horizontal scroll bar appears.
                _parametersListView.Columns[0].Width = _parametersListView.ClientSize.Width;
            }
            _cancelButton.Size = new Size(buttonWidth, buttonHeight);
            _cancelButton.Location = new System.Drawing.Point(ClientSize.Width - rightMargin - buttonWidth, buttonY);

            _okButton.Size = new Size(buttonWidth, buttonHeight);
            _okButton.Location = new System.Drawing.Point(_cancelButton.Left - buttonSpacing - buttonWidth, buttonY);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Setting ClientSize in InitializeComponents raises this before any control exists;
            // _formulaLabel is the first control created, so its null check skips layout until
            // then.
            if (_formulaLabel != null)
            {
                LayoutControls();
            }
        }

        /// <summary>
        /// Writing GWLP_HWNDPARENT makes the Excel window the owner, so the dialog stays above
        /// Excel and follows it when minimized. Also called again after each selection change; a
        /// failure is logged and the form stays unowned.
        /// </summary>
        private void SetOwnerWindow(Application application)
        {
            try
            {
                _excelWindowHandle = new IntPtr(application.Hwnd);
                if (_excelWindowHandle != IntPtr.Zero)
                {
                    const int GWLP_HWNDPARENT = -8;
                    SetWindowLongPtr(this.Handle, GWLP_HWNDPARENT, _excelWindowHandle);
                }
            }
            catch (Exception ex)
            {
                Logger.Default.Error($"Failed to set owner window for TracePrecedents form: {ex.Message}");
            }
        }

        /// <summary>
        /// 32-bit user32 does not export SetWindowLongPtr, so the 32-bit process calls
        /// SetWindowLong with the same arguments.
        /// </summary>
        private static IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong)
        {
            if (Environment.Is64BitProcess)
            {
                return SetWindowLongPtr64(hWnd, nIndex, dwNewLong);
            }
            else
            {
                return SetWindowLong32(hWnd, nIndex, dwNewLong);
            }
        }

        /// <summary>
        /// Clamps the saved size between MinimumSize and the primary screen's working area, e.g. a
        /// saved width of 3000 on a 1920-wide working area becomes 1920 and a saved width of 100
        /// becomes 400. The saved location is used only when both coordinates are non-negative and
        /// the form would overlap some screen's working area; otherwise the form is centered. Any
        /// exception falls back to the default size, centered.
        /// </summary>
        private void LoadFormPositionAndSize()
        {
            try
            {
                int width = RegistryOfficeSettings.Default.TracePrecedentsFormWidth;
                int height = RegistryOfficeSettings.Default.TracePrecedentsFormHeight;

                width = Math.Max(MinimumSize.Width, Math.Min(width, System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width));
                height = Math.Max(MinimumSize.Height, Math.Min(height, System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height));

                Size = new Size(width, height);
                int locationX = RegistryOfficeSettings.Default.TracePrecedentsFormLocationX;
                int locationY = RegistryOfficeSettings.Default.TracePrecedentsFormLocationY;
                
                if (locationX >= 0 && locationY >= 0)
                {
                    var savedLocation = new System.Drawing.Point(locationX, locationY);
                    bool locationVisible = false;
                    foreach (var screen in System.Windows.Forms.Screen.AllScreens)
                    {
                        var workingArea = screen.WorkingArea;
                        // Rectangle overlap test: with a working area from 0 to 1920, a saved X of
                        // 1900 and width 636 still overlaps, while an X of 2000 does not.
                        if (savedLocation.X < workingArea.Right && savedLocation.X + Width > workingArea.Left &&
                            savedLocation.Y < workingArea.Bottom && savedLocation.Y + Height > workingArea.Top)
                        {
                            locationVisible = true;
                            break;
                        }
                    }

                    if (locationVisible)
                    {
                        Location = savedLocation;
                    }
                    else
                    {
                        CenterToScreen();
                    }
                }
                else
                {
                    // A negative coordinate, such as one on a monitor left of the primary screen,
                    // also ends up here and is centered.
                    CenterToScreen();
                }
            }
            catch (Exception ex)
            {
                Logger.Default.Error($"Failed to load TracePrecedents form position/size: {ex.Message}");
                Size = new Size(DEFAULT_WIDTH, DEFAULT_HEIGHT);
                CenterToScreen();
            }
        }

        /// <summary>
        /// Only a Normal window state is stored, so the size and location of a minimized or
        /// maximized window never overwrite the saved values.
        /// </summary>
        private void SaveFormPositionAndSize()
        {
            try
            {
                if (WindowState == FormWindowState.Normal)
                {
                    int widthToSave = Math.Max(Width, MinimumSize.Width);
                    int heightToSave = Math.Max(Height, MinimumSize.Height);
                    RegistryOfficeSettings.Default.TracePrecedentsFormWidth = widthToSave;
                    RegistryOfficeSettings.Default.TracePrecedentsFormHeight = heightToSave;
                    RegistryOfficeSettings.Default.TracePrecedentsFormLocationX = Location.X;
                    RegistryOfficeSettings.Default.TracePrecedentsFormLocationY = Location.Y;
                }
            }
            catch (Exception ex)
            {
                Logger.Default.Error($"Failed to save TracePrecedents form position/size: {ex.Message}");
            }
        }

        private void ParametersListView_Resize(object sender, EventArgs e)
        {
            if (_parametersListView.Columns.Count > 0)
            {
                _parametersListView.Columns[0].Width = _parametersListView.ClientSize.Width;
            }
        }
        /// <summary>
        /// The default header drawing is suppressed; the header is also hidden by HeaderStyle.None.
        /// </summary>
        private void ParametersListView_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            e.DrawDefault = false;
        }
        /// <summary>
        /// Rows tagged with a TracedParameter are painted here: a selected row uses the system
        /// highlight colors, any other row uses the parameter's brush color on the list background.
        /// Rows without such a tag fall back to default drawing.
        /// </summary>
        private void ParametersListView_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
            if (e.Item.Tag is TracedParameter parameter)
            {
                Color backgroundColor = e.Item.Selected ? SystemColors.Highlight : _parametersListView.BackColor;
                Color textColor = ConvertBrushToColor(parameter.HighlightBrush);
                if (e.Item.Selected)
                {
                    textColor = SystemColors.HighlightText;
                }
                using (var backgroundBrush = new SolidBrush(backgroundColor))
                {
                    e.Graphics.FillRectangle(backgroundBrush, e.Bounds);
                }

                // Insets the text 2 pixels on each side; TextFormatFlags.EndEllipsis trims text
                // that does not fit with an ellipsis.
                var textRect = new Rectangle(e.Bounds.X + 2, e.Bounds.Y + 2, e.Bounds.Width - 4, e.Bounds.Height - 4);
                TextRenderer.DrawText(e.Graphics, e.Item.Text, _parametersListView.Font,
                    textRect, textColor, backgroundColor,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

                // The focus rectangle is drawn only while the list itself has the focus, matching
                // standard list behavior.
                if (e.Item.Selected && _parametersListView.Focused)
                {
                    ControlPaint.DrawFocusRectangle(e.Graphics, e.Bounds);
                }
            }
            else
            {
                e.DrawDefault = true;
            }
        }

        /// <summary>
        /// Rebuilds the whole list from the view model's current FormulaParameters and reselects
        /// the view model's stored index. Runs from the constructor and, posted through
        /// BeginInvoke, whenever the view model reports a new parameter collection. Layout and list
        /// updates are suspended until the finally block so the rebuild paints once.
        /// </summary>
        private void BindData()
        {
            if (_viewModel == null)
            {
                return;
            }
            _formulaTextBox.SuspendLayout();
            _parametersListView.BeginUpdate();

            try
            {
                // A null formula shows as an empty box rather than failing.
                _formulaTextBox.Text = _viewModel.FormulaText ?? string.Empty;
                ColorizeFormula();
                _parametersLabel.Text = _viewModel.TraceTypeDescription ?? string.Empty;
                _parametersListView.Items.Clear();
                if (_viewModel.FormulaParameters != null)
                {
                    // Removals from this collection are mirrored into the list by
                    // FormulaParameters_CollectionChanged.
                    _viewModel.FormulaParameters.CollectionChanged += FormulaParameters_CollectionChanged;
                    foreach (var parameter in _viewModel.FormulaParameters)
                    {
                        var item = new ListViewItem(parameter.ToString())
                        {
                            Tag = parameter
                        };
                        _parametersListView.Items.Add(item);
                    }
                    if (_parametersListView.Items.Count > 0)
                    {
                        // Falls back to the first row when the stored index is out of range, e.g.
                        // an index of 5 with 3 rows selects row 0.
                        int selectedIndex = _viewModel.FormulaParameterIndex >= 0 && _viewModel.FormulaParameterIndex < _parametersListView.Items.Count
                            ? _viewModel.FormulaParameterIndex
                            : 0;
                        _parametersListView.Items[selectedIndex].Selected = true;
                        _parametersListView.Items[selectedIndex].Focused = true;
                        _parametersListView.EnsureVisible(selectedIndex);
                    }
                }
            }
            finally
            {
                _parametersListView.EndUpdate();
                _formulaTextBox.ResumeLayout();
            }
        }
        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A workbook that opens re-runs the trace, which replaces the list. A pick that opens
            // one does so inside the list's selection change, so the list is bound again after it.
            if (e.PropertyName == nameof(TraceViewModel.FormulaParameters))
            {
                // BeginInvoke both defers the rebind until the current message is done and runs it
                // on the form's thread if the event was raised elsewhere.
                this.BeginInvoke(new System.Action(BindData));
            }
        }

        /// <summary>
        /// Dependents traces color by DependentFormulaParameters when it exists; every other case
        /// uses FormulaParameters. All text is reset to black first so colors from an earlier pick
        /// do not linger, then each span with a non-negative start and a positive length that fits
        /// in the text gets its parameter's color. With text length 10, start 1 length 2 colors
        /// characters 1 and 2, while start 9 length 3 is skipped because 12 exceeds 10.
        /// </summary>
        private void ColorizeFormula()
        {
            var collectionToColorize = _traceType == TraceType.Dependents && _viewModel?.DependentFormulaParameters != null
                ? _viewModel.DependentFormulaParameters
                : _viewModel?.FormulaParameters;

            if (collectionToColorize == null || collectionToColorize.Count == 0)
                return;

            _formulaTextBox.SelectAll();
            _formulaTextBox.SelectionColor = Color.Black;
            _formulaTextBox.Select(0, 0);

            var paramsToProcess = collectionToColorize.Where(p => p.StartPosition >= 0 && p.Length > 0);

            foreach (var paramInfo in paramsToProcess)
            {
                if (paramInfo.StartPosition + paramInfo.Length <= _formulaTextBox.Text.Length)
                {
                    _formulaTextBox.Select(paramInfo.StartPosition, paramInfo.Length);

                    Color highlightColor = ConvertBrushToColor(paramInfo.HighlightBrush);

                    _formulaTextBox.SelectionColor = highlightColor;
                }
            }

            // Leaves an empty selection at the start so the last colored span does not stay
            // selected.
            _formulaTextBox.Select(0, 0);
        }

        /// <summary>
        /// Only solid WPF brushes carry a single color; their ARGB values are copied into a GDI+
        /// color. Any other brush, or null, yields black.
        /// </summary>
        private Color ConvertBrushToColor(System.Windows.Media.Brush brush)
        {
            if (brush is System.Windows.Media.SolidColorBrush solidBrush)
            {
                var mediaColor = solidBrush.Color;
                return Color.FromArgb(mediaColor.A, mediaColor.R, mediaColor.G, mediaColor.B);
            }
            return Color.Black;
        }

        /// <summary>
        /// Marshals to the list's UI thread when needed, then handles only Remove actions; other
        /// actions are ignored here, and a whole new collection arrives through
        /// ViewModel_PropertyChanged instead.
        /// </summary>
        private void FormulaParameters_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (_parametersListView.InvokeRequired)
            {
                _parametersListView.BeginInvoke(new System.Action(() => FormulaParameters_CollectionChanged(sender, e)));
                return;
            }

            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove && e.OldItems != null)
            {
                _parametersListView.BeginUpdate();
                try
                {
                    foreach (TracedParameter item in e.OldItems)
                    {
                        ListViewItem existingItem = null;
                        foreach (ListViewItem listViewItem in _parametersListView.Items)
                        {
                            // Tag is typed as object, so this compares references: only the row
                            // holding this exact TracedParameter instance matches.
                            if (listViewItem.Tag == item)
                            {
                                existingItem = listViewItem;
                                break;
                            }
                        }
                        if (existingItem != null)
                        {
                            // Removed once the selection change that led here has finished: after
                            // it, Mono's list view still focuses the picked index.
                            this.BeginInvoke(new System.Action(() => _parametersListView.Items.Remove(existingItem)));
                        }
                    }
                }
                finally
                {
                    _parametersListView.EndUpdate();
                }
            }
        }

        /// <summary>
        /// Pushes the picked parameter and its row index into the view model, then re-reads the
        /// formula text from the view model, recolors it and highlights the picked part. A change
        /// that leaves nothing selected is ignored.
        /// </summary>
        private void ParametersListView_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_parametersListView.SelectedItems.Count > 0)
            {
                if (_selectionChangeStopwatch == null)
                {
                    _selectionChangeStopwatch = Stopwatch.StartNew();
                }
                else
                {
                    _selectionChangeStopwatch.Restart();
                }
                var selectedItem = _parametersListView.SelectedItems[0];
                var selectedParam = selectedItem.Tag as TracedParameter;

                if (selectedParam != null)
                {
                    _viewModel.SelectedParameter = selectedParam;
                    _viewModel.FormulaParameterIndex = selectedItem.Index;

                    if (_formulaTextBox != null && !_formulaTextBox.IsDisposed)
                    {
                        _formulaTextBox.Text = _viewModel.FormulaText ?? string.Empty;
                        ColorizeFormula();
                    }

                    HighlightFormulaSection(selectedParam);
                    if (_parametersListView.IsHandleCreated)
                    {
                        // BeginInvoke needs a window handle, so the deferred refocus is skipped
                        // until the list has one. The posted callback re-applies the owner window,
                        // returns focus to the list and logs how long the whole selection took.
                        this.BeginInvoke(new System.Action(() =>
                        {
                            if (_parametersListView != null && !_parametersListView.IsDisposed)
                            {
                                SetOwnerWindow(_excelApplication);
                                _parametersListView.Focus();
                                if (_selectionChangeStopwatch != null && _selectionChangeStopwatch.IsRunning)
                                {
                                    _selectionChangeStopwatch.Stop();
                                    Logger.Default.Info($"{_traceType} selection change took {_selectionChangeStopwatch.ElapsedMilliseconds}ms");
                                }
                            }
                        }));
                    }
                }
            }
        }
        /// <summary>
        /// For a Precedents trace, selects the picked parameter's span and scrolls to it; a span
        /// with no position clears the selection and a span past the end of the text is ignored.
        /// For a Dependents trace, the first entry of FormulaParameters is the origin; picking any
        /// other entry selects and shades every span in DependentFormulaParameters whose address
        /// equals the origin's address.
        /// </summary>
        private void HighlightFormulaSection(TracedParameter parameter)
        {
            if (parameter == null || _formulaTextBox == null)
            {
                return;
            }
            if (_traceType == TraceType.Precedents)
            {
                if (parameter.StartPosition >= 0 && parameter.Length > 0)
                {
                    if (parameter.StartPosition + parameter.Length <= _formulaTextBox.Text.Length)
                    {
                        try
                        {
                            _formulaTextBox.Select(parameter.StartPosition, parameter.Length);
                            _formulaTextBox.ScrollToCaret();
                        }
                        catch
                        {
                        }
                    }
                }
                else
                {
                    try
                    {
                        _formulaTextBox.Select(0, 0);
                    }
                    catch
                    {
                    }
                }
            }
            else if (_traceType == TraceType.Dependents)
            {
                if (_viewModel != null && _viewModel.FormulaParameters != null)
                {
                    // An empty collection yields no origin, so nothing is highlighted.
                    var originParameter = _viewModel.FormulaParameters.Count > 0 ? _viewModel.FormulaParameters[0] : null;
                    if (originParameter != null && parameter != originParameter && originParameter.TargetRange != null)
                    {
                        string originAddress = null;
                        try 
                        { 
                            originAddress = originParameter.TargetRange.Address?.ToString(); 
                        }
                        catch (Exception ex)
                        {
                            Logger.Default.Error($"Failed to get origin address: {ex.Message}");
                        }

                        if (!string.IsNullOrEmpty(originAddress) && _viewModel.DependentFormulaParameters != null)
                        {
                            foreach (var dependentParam in _viewModel.DependentFormulaParameters)
                            {
                                if (dependentParam != null && dependentParam.TargetRange != null)
                                {
                                    try
                                    {
                                        string dependentAddress = dependentParam.TargetRange.Address?.ToString();
                                        // Dollar signs are removed and case is ignored, so "$A$1"
                                        // and "a1" count as the same address.
                                        string cleanOriginAddress = originAddress?.Replace("$", "");
                                        string cleanDependentAddress = dependentAddress?.Replace("$", "");

                                        if (!string.IsNullOrEmpty(cleanOriginAddress) &&
                                            !string.IsNullOrEmpty(cleanDependentAddress) &&
                                            cleanOriginAddress.Equals(cleanDependentAddress, StringComparison.OrdinalIgnoreCase))
                                        {
                                            if (dependentParam.StartPosition >= 0 && dependentParam.Length > 0 &&
                                                dependentParam.StartPosition + dependentParam.Length <= _formulaTextBox.Text.Length)
                                            {
                                                try
                                                {
                                                    // When several spans match, each is selected and
                                                    // shaded in turn; the shading stays on all of them
                                                    // and the selection ends on the last.
                                                    _formulaTextBox.Select(dependentParam.StartPosition, dependentParam.Length);
                                                    _formulaTextBox.ScrollToCaret();
                                                    _formulaTextBox.SelectionBackColor = ColorTranslator.FromHtml("#C3E4FD");
                                                }
                                                catch (Exception ex)
                                                {
                                                    Logger.Default.Error($"Failed to select origin parameter: {ex.Message}");
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Default.Error($"Error comparing dependent parameter: {ex.Message}");
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private void ParametersListView_DoubleClick(object sender, EventArgs e)
        {
        }

        private void ParametersListView_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            // Noted before the list view can move its selection: Mono's moves it before KeyDown.
            _indexBeforeKey = _parametersListView.SelectedItems.Count > 0 ? _parametersListView.SelectedItems[0].Index : -1;
        }

        /// <summary>
        /// Return runs the OK action; Down on the last row wraps to the first and Up on the first
        /// row wraps to the last. With 4 rows and index 3 recorded before Down, row 0 becomes
        /// selected and focused; marking the key handled stops the default move. Because
        /// MultiSelect is off, selecting the new row deselects the old one.
        /// </summary>
        private void ParametersListView_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                ProcessOkAction();
            }
            else if (e.KeyCode == Keys.Down && _parametersListView.SelectedItems.Count > 0)
            {
                if (_indexBeforeKey == _parametersListView.Items.Count - 1)
                {
                    e.Handled = true;
                    _parametersListView.Items[0].Selected = true;
                    _parametersListView.Items[0].Focused = true;
                    _parametersListView.EnsureVisible(0);
                }
            }
            else if (e.KeyCode == Keys.Up && _parametersListView.SelectedItems.Count > 0)
            {
                if (_indexBeforeKey == 0)
                {
                    e.Handled = true;
                    int lastIndex = _parametersListView.Items.Count - 1;
                    _parametersListView.Items[lastIndex].Selected = true;
                    _parametersListView.Items[lastIndex].Focused = true;
                    _parametersListView.EnsureVisible(lastIndex);
                }
            }
        }

        /// <summary>
        /// Same action as pressing Return in the list.
        /// </summary>
        private void OkButton_Click(object sender, EventArgs e)
        {
            ProcessOkAction();
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The dialog closes only when navigation succeeds, and then without reverting the view
        /// model; a failed navigation leaves the dialog open.
        /// </summary>
        private void ProcessOkAction()
        {
            if (_viewModel.NavigateToSelectedParameter())
            {
                _shouldRevertToOrigin = false;
                Close();
            }
        }

        /// <summary>
        /// With UIS_CLEAR = 2 and both flags, wParam is (2 &lt;&lt; 16) | 3 = 0x20003, which tells
        /// the form to show focus rectangles and accelerator underlines even when they were hidden
        /// after mouse use.
        /// </summary>
        private void EnsureFocusCues()
        {
            int wParam = (UIS_CLEAR << 16) | (UISF_HIDEFOCUS | UISF_HIDEACCEL);
            SendMessage(this.Handle, WM_UPDATEUISTATE, (IntPtr)wParam, IntPtr.Zero);
        }

        /// <summary>
        /// Left and Right move the focus through the controls in tab order, forward and backward,
        /// wrapping at the ends and skipping nested controls, instead of reaching the focused
        /// control. The return value tells whether focus moved.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Right)
            {
                EnsureFocusCues();
                return this.SelectNextControl(this.ActiveControl, true, true, false, true);
            }
            if (keyData == Keys.Left)
            {
                EnsureFocusCues();
                return this.SelectNextControl(this.ActiveControl, false, true, false, true);
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Runs cleanup in a fixed order: stop the timers, save placement, unhook the view model's
        /// events so no rebind or close follows, give focus back to Excel while this window still
        /// exists, clear the static reference and unhook the control events. After the base call
        /// the view model is handed to a thread-pool task that reverts it unless OK or a
        /// replacement set _shouldRevertToOrigin to false, and then disposes it.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_stopwatch != null)
            {
                if (_stopwatch.IsRunning)
                {
                    _stopwatch.Stop();
                }
                _stopwatch = null;
            }
            if (_selectionChangeStopwatch != null)
            {
                if (_selectionChangeStopwatch.IsRunning)
                {
                    _selectionChangeStopwatch.Stop();
                }
                _selectionChangeStopwatch = null;
            }
            SaveFormPositionAndSize();
            if (_viewModel != null)
            {
                _viewModel.WorkbookBeforeCloseEvent -= this.OnWorkbookBeforeClose;
                _viewModel.PropertyChanged -= this.ViewModel_PropertyChanged;
                if (_viewModel.FormulaParameters != null)
                {
                    _viewModel.FormulaParameters.CollectionChanged -= FormulaParameters_CollectionChanged;
                }
            }
            RestoreExcelFocusSynchronously();
            // Also cleared here so closes that do not go through EnsureCloseWindow stop being
            // tracked as the open dialog.
            s_openWindow = null;
            try
            {
                if (_parametersListView != null)
                {
                    _parametersListView.SelectedIndexChanged -= new EventHandler(ParametersListView_SelectedIndexChanged);
                    _parametersListView.DoubleClick -= new EventHandler(ParametersListView_DoubleClick);
                    _parametersListView.KeyDown -= new KeyEventHandler(ParametersListView_KeyDown);
                    _parametersListView.DrawItem -= new DrawListViewItemEventHandler(ParametersListView_DrawItem);
                    _parametersListView.DrawColumnHeader -= new DrawListViewColumnHeaderEventHandler(ParametersListView_DrawColumnHeader);
                    _parametersListView.Resize -= new EventHandler(ParametersListView_Resize);
                }
                if (_okButton != null)
                {
                    _okButton.Click -= new EventHandler(OkButton_Click);
                }
                if (_cancelButton != null)
                {
                    _cancelButton.Click -= new EventHandler(CancelButton_Click);
                }
            }
            catch { }

            base.OnFormClosing(e);

            // _viewModel is cleared before the task starts, so handlers that run afterwards see
            // null and do nothing.
            TraceViewModel viewModelToCleanup = _viewModel;
            _viewModel = null;

            if (viewModelToCleanup != null)
            {
                // Copied into a local so the background task uses the value as it was at closing
                // time.
                bool shouldRevert = _shouldRevertToOrigin;
                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        if (shouldRevert)
                        {
                            viewModelToCleanup.RevertState();
                        }
                    }
                    catch { }
                    // Disposed even when the revert fails (its workbook closed), so that it no
                    // longer listens to the workbook events.
                    viewModelToCleanup.Dispose();
                });
            }
        }

        /// <summary>
        /// Brings the Excel window to the foreground, makes Excel interactive again, activates its
        /// active window and gives it keyboard focus. Skipped when a replacement dialog is opening
        /// or when the stored handle no longer names a window; any failure is swallowed so closing
        /// continues.
        /// </summary>
        private void RestoreExcelFocusSynchronously()
        {
            if (_skipFocusRestoration)
            {
                return;
            }
            if (_excelWindowHandle == IntPtr.Zero || !IsWindow(_excelWindowHandle))
            {
                return;
            }
            try
            {
                FENDALIO.PlatformInvoke.User32.ForceSetForegroundWindow(_excelWindowHandle);
                if (_excelApplication != null)
                {
                    try
                    {
                        _excelApplication.Interactive = true;
                        // The wrapper for the active window is disposed right after Activate
                        // through the using block.
                        using (var window = _excelApplication.ActiveWindow)
                        {
                            window?.Activate();
                        }
                    }
                    catch { }
                }

                SetFocus(_excelWindowHandle);
            }
            catch { }
        }

        /// <summary>
        /// After the form is gone, a thread-pool task waits 150 ms and makes a second attempt at
        /// giving Excel keyboard focus. The application and handle are copied to locals because the
        /// task runs after this method returns.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            if (_skipFocusRestoration)
            {
                return;
            }
            var excelApp = _excelApplication;
            var excelHandle = _excelWindowHandle;

            System.Threading.Tasks.Task.Run(async () =>
            {
                await System.Threading.Tasks.Task.Delay(150);
                
                try
                {
                    await RestoreKeyboardFocusAsync(excelHandle, excelApp);
                }
                catch (Exception ex)
                {
                    Logger.Default.Error($"Failed to restore Excel keyboard focus: {ex.Message}");
                }
            });
        }
        /// <summary>
        /// Does nothing if the Excel window is gone or minimized. Activates Excel's active window,
        /// waits 50 ms, then calls SetFocus. SetFocus only affects windows attached to the calling
        /// thread's input, so when this thread differs from the one that owns the Excel window,
        /// their input is attached for the call and detached afterwards, and only when the attach
        /// succeeded.
        /// </summary>
        private async System.Threading.Tasks.Task RestoreKeyboardFocusAsync(IntPtr excelHandle, Application excelApp)
        {
            if (excelHandle == IntPtr.Zero || !IsWindow(excelHandle) || IsIconic(excelHandle))
            {
                return;
            }
            if (excelApp != null)
            {
                try
                {
                    using (var window = excelApp.ActiveWindow)
                    {
                        window?.Activate();
                    }
                }
                catch { }
            }

            await System.Threading.Tasks.Task.Delay(50);
            // Read after the last await, so the attach, SetFocus and detach below run on the same
            // thread without another await in between.
            uint currentThreadId = GetCurrentThreadId();
            uint excelThreadId = GetWindowThreadProcessId(excelHandle, out _);
            try
            {
                bool attached = false;
                if (currentThreadId != excelThreadId)
                {
                    attached = AttachThreadInput(currentThreadId, excelThreadId, true);
                }
                SetFocus(excelHandle);
                if (attached && currentThreadId != excelThreadId)
                {
                    AttachThreadInput(currentThreadId, excelThreadId, false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Closes the dialog when its workbook is about to close; cancel is left unchanged, so the
        /// workbook still closes.
        /// </summary>
        private void OnWorkbookBeforeClose(ref bool cancel)
        {
            this.Close();
        }

        /// <summary>
        /// On the first time the form becomes visible, switches the data provider's automation
        /// context to the foreground automator and logs the launch time once. Whenever the form is
        /// visible and the list has rows, focus goes to the list.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible && !_hasLoggedTiming && _stopwatch != null && _stopwatch.IsRunning)
            {
                _viewModel.DataProvider.Helper.AutomationContextManager.SetActiveFor(typeof(MITEZA.Automators.ForegroundExcelComAutomator));
                _stopwatch.Stop();
                Logger.Default.Info($"TracePrecedents launch took {_stopwatch.ElapsedMilliseconds}ms (Type: {_traceType})");
                _hasLoggedTiming = true;
            }
            if (Visible && _parametersListView != null && _parametersListView.Items.Count > 0)
            {
                _parametersListView.Focus();
            }
        }

        /// <summary>
        /// Each activation puts keyboard focus back on the list so the arrow keys and Return work
        /// right away.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            if (_parametersListView != null && _parametersListView.Items.Count > 0)
            {
                _parametersListView.Focus();
            }
        }

        public static bool ShowWindow(Application application, TraceType type, ITraceDataProvider provider = null)
        {
            return ShowWindowWithProvider(application, type, provider);
        }

        /// <summary>
        /// Returns false when another show is in progress or the trace found no references, and
        /// true once the dialog is shown; other failures are logged and rethrown. Before closing
        /// any earlier dialog it records whether the target workbook window is in the foreground,
        /// and if it is not, forces it to the foreground so the new dialog opens over it.
        /// </summary>
        public static bool ShowWindowWithProvider(Application application, TraceType type, ITraceDataProvider provider)
        {
            if (s_isShowingWindow)
            {
                return false;
            }

            try
            {
                s_isShowingWindow = true;
                s_targetWorkbookHandle = CaptureTargetWorkbookHandle(application);
                bool isTargetWorkbookNotInFocus = false;
                if (s_targetWorkbookHandle != IntPtr.Zero && FENDALIO.PlatformInvoke.User32.IsWindow(s_targetWorkbookHandle))
                {
                    IntPtr currentForegroundWindow = FENDALIO.PlatformInvoke.User32.GetForegroundWindow();
                    isTargetWorkbookNotInFocus = (currentForegroundWindow != s_targetWorkbookHandle);
                }
                // Passing true keeps the closing dialog from pulling focus back to Excel while the
                // new one is being shown.
                EnsureCloseWindow(true);
                if (isTargetWorkbookNotInFocus && s_targetWorkbookHandle != IntPtr.Zero && FENDALIO.PlatformInvoke.User32.IsWindow(s_targetWorkbookHandle))
                {
                    FENDALIO.PlatformInvoke.User32.ForceSetForegroundWindow(s_targetWorkbookHandle);
                }
                
                // Constructing the form runs the trace through the view model; ReferencesAvailable
                // below decides whether anything is shown.
                var traceForm = new TraceForm(application, type, provider);
                if (traceForm._viewModel.ReferencesAvailable)
                {
                    s_openWindow = traceForm;
                    // Reading Handle forces the native window to be created before layout and
                    // Show.
                    _ = traceForm.Handle;
                    traceForm.PerformLayout();
                    // Shows, raises and activates the form, pumps pending messages, repaints, and
                    // raises and activates it again; a posted callback then focuses the list after
                    // the queued messages have run.
                    traceForm.Show();
                    BringWindowToTop(traceForm.Handle);
                    traceForm.Activate();
                    System.Windows.Forms.Application.DoEvents();
                    traceForm.Refresh();
                    BringWindowToTop(traceForm.Handle);
                    traceForm.Activate();
                    traceForm.BeginInvoke(new System.Action(() =>
                    {
                        if (traceForm._parametersListView != null && traceForm._parametersListView.Items.Count > 0)
                        {
                            traceForm._parametersListView.Focus();
                        }
                    }));
                    s_targetWorkbookHandle = IntPtr.Zero;
                    return true;
                }
                else
                {
                    // No references: the launch time is logged with that outcome, the view model
                    // and form are disposed, and a toast tells the user, worded by trace type.
                    if (traceForm._stopwatch != null && traceForm._stopwatch.IsRunning)
                    {
                        traceForm._stopwatch.Stop();
                        Logger.Default.Info($"TracePrecedents launch took {traceForm._stopwatch.ElapsedMilliseconds}ms (Type: {type}, No references available)");
                    }
                    if (traceForm._viewModel != null)
                    {
                        // The form's Dispose override disposes only the child controls, so the
                        // view model is disposed explicitly here.
                        traceForm._viewModel.Dispose();
                    }
                    traceForm.Dispose();
                    string noReferencesMessage = type == TraceType.Precedents
                        ? "No precedents found for the selected cell"
                        : "No dependents found for the selected cell";
                    ToastNotificationManager.Instance.Show(noReferencesMessage, ToastNotificationType.Default);
                    s_targetWorkbookHandle = IntPtr.Zero;
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Default.Error($"TracePrecedents launch failed: {ex.Message}");
                s_targetWorkbookHandle = IntPtr.Zero;
                throw;
            }
            finally
            {
                s_isShowingWindow = false;
            }
        }

        /// <summary>
        /// Returns the foreground window only when Excel's major version is 15 or higher and that
        /// window's class is "XLMAIN", otherwise Zero. A version such as "16.0" splits to major 16
        /// and passes; a missing or unparseable version, or any exception, gives Zero.
        /// </summary>
        private static IntPtr CaptureTargetWorkbookHandle(Application application)
        {
            try
            {
                bool isExcel2013OrLater = false;
                try
                {
                    string officeVersion = application.Version;
                    if (!string.IsNullOrEmpty(officeVersion))
                    {
                        var versionParts = officeVersion.Split('.');
                        if (versionParts.Length > 0 && int.TryParse(versionParts[0], out int majorVersion))
                        {
                            isExcel2013OrLater = majorVersion >= 15;
                        }
                    }
                }
                catch
                {
                    isExcel2013OrLater = false;
                }

                if (isExcel2013OrLater)
                {
                    IntPtr foregroundWindow = FENDALIO.PlatformInvoke.User32.GetForegroundWindow();
                    string windowClassName = FENDALIO.PlatformInvoke.User32.GetClassName(foregroundWindow);

                    if (windowClassName == "XLMAIN")
                    {
                        return foregroundWindow;
                    }
                }
            }
            catch (Exception)
            {
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Clears the static reference before closing, so OnFormClosing and any re-entrant call see
        /// no open dialog. The closed dialog never reverts its view model, and skipFocusRestoration
        /// decides whether it gives focus back to Excel. Errors while closing or disposing are
        /// swallowed.
        /// </summary>
        public static void EnsureCloseWindow(bool skipFocusRestoration = false)
        {
            if (s_openWindow != null)
            {
                var window = s_openWindow;
                s_openWindow = null;
                try
                {
                    window._shouldRevertToOrigin = false;
                    window._skipFocusRestoration = skipFocusRestoration;
                    if (!window.IsDisposed)
                    {
                        window.Close();
                        window.Dispose();
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Disposes the child controls when disposing; the view model is not disposed here, since
        /// OnFormClosing or ShowWindowWithProvider takes care of it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _formulaTextBox?.Dispose();
                _parametersListView?.Dispose();
                _okButton?.Dispose();
                _cancelButton?.Dispose();
                _formulaLabel?.Dispose();
                _parametersLabel?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
