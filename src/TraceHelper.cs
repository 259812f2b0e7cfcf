/*
 * Traces the precedents or dependents of one source range and lets the caller jump to each result.
 * For precedents, RunTrace parses the source formula into tokens and turns each reference into a
 * local or remote TracedParameter. For dependents, it walks Excel's dependent arrows with
 * NavigateArrow. Either way an origin token is put first in the result. GoToSelection checks that
 * a target can be reached, unhides its sheet, rows and columns, and records each change in
 * _stuffToReHide. ReHideAll later replays and empties that list, so the list is shared state
 * between navigations.
 */
#pragma warning disable CA1416
using System.Collections.Generic;
using System.Linq;
using FENDALIO.Notification.ToastNotification;
using FENDALIO.Logging;
using FENDALIO.ExcelWrappers;
using FENDALIO.ExcelWrappers.Utils;
using FENDALIO.Formulas;
using FENDALIO.OfficeWrappers.OfficeWrapperEnums;
using FENDALIO.Exceptions;
using FENDALIO.ExcelWrappers.AddressParser;
using FENDALIO.Interfaces;
using System;
using Microsoft.Practices.Prism.ViewModel;
using System.IO;
using System.Collections;
using System.Windows.Forms;
using MITEZA.Automators;
using FENDALIO.OfficeAutomation;

namespace LanbeLio.Excel.Trace
{
    public class TraceHelper
    {
        /// <summary>
        /// One visibility change made to reach a trace target, kept so it can be undone. Source is
        /// the parameter whose navigation caused the change, or null for sheets unhidden during a
        /// dependents scan.
        /// </summary>
        private interface IRehideInfo
        {
            void ReHide();
            TracedParameter Source { get; }
        }

        private class SheetRehideInfo : IRehideInfo
        {
            private readonly Worksheet _sheet;
            /// <summary>
            /// The visibility the sheet had before it was forced visible, so ReHide restores
            /// whichever non-visible state it was in.
            /// </summary>
            private readonly ExcelSheetVisibility _oldVis;
            private readonly TracedParameter _source;

            public SheetRehideInfo(Worksheet targetSheet, ExcelSheetVisibility oldVisibility, TracedParameter source)
            {
                _sheet = targetSheet;
                _oldVis = oldVisibility;
                _source = source;
            }

            public void ReHide()
            {
                if (_sheet != null)
                {
                    _sheet.Visible = _oldVis;
                }
            }

            public TracedParameter Source
            {
                get { return _source; }
            }
        }

        private class RangeRehideInfo : IRehideInfo
        {
            /// <summary>
            /// Holds either an entire row or an entire column. ReHide only ever sets Hidden to
            /// true, because an entry is recorded only for a line that was found hidden.
            /// </summary>
            private readonly Range _row;
            private readonly TracedParameter _source;

            public RangeRehideInfo(Range row, TracedParameter source)
            {
                _row = row;
                _source = source;
            }

            public void ReHide()
            {
                if (_row != null)
                {
                    _row.Hidden = true;
                }
            }

            public TracedParameter Source
            {
                get { return _source; }
            }
        }

        private readonly Range _source;
        private readonly TraceType _type;
        /// <summary>
        /// Undo entries added by GoToSelection over any number of navigations. ReHideAll replays
        /// them in the order they were added and then clears the list.
        /// </summary>
        private readonly List<IRehideInfo> _stuffToReHide = new List<IRehideInfo>();

        public TraceHelper(Range source, TraceType type)
        {
            _source = source;
            _type = type;
        }

        /// <summary>
        /// Activating it for ForegroundExcelComAutomator lets remote references open their
        /// workbooks.
        /// </summary>
        public AutomationContextManager AutomationContextManager { get; } = new AutomationContextManager();

        /// <summary>
        /// TraceHelper declares no IDisposable, so callers must call this explicitly. It releases
        /// only the source range wrapper, not the sheets or ranges held in _stuffToReHide.
        /// </summary>
        public void Dispose()
        {
            _source.Dispose();
        }

        /// <summary>
        /// Screen updating is off for the whole trace and is turned back on in finally, even if
        /// tracing throws. In the dependents branch, ShowDependents draws the arrows that
        /// TraceDependents navigates, and ClearArrows removes them again afterwards.
        /// </summary>
        public IEnumerable<TracedParameter> RunTrace()
        {
            IEnumerable<TracedParameter> otherParams;
            try
            {
                _source.Application.ScreenUpdating = false;
                if (_type == TraceType.Precedents)
                {
                    otherParams = TracePrecedents();
                }
                else
                {
                    _source.ShowDependents();
                    otherParams = TraceDependents();
                }
                _source.Worksheet.ClearArrows();
            }
            finally
            {
                _source.Application.ScreenUpdating = true;
            }

            TracedParameter target = GetOriginToken();
            // The origin comes first, so callers can treat index 0 as the origin. The dependents
            // result is a deferred query, so its de-duplication and sorting only run, reading
            // range properties, when the caller enumerates it, which is after screen updating has
            // been restored.
            return (new[] { target }).Concat(otherParams);
        }

        /// <summary>
        /// A non-visible sheet is made visible in every case, but its old state is recorded only
        /// when trackReHide is true. With trackReHide false the method stops there, leaving hidden
        /// rows and columns untouched. On a protected sheet, hidden rows and columns are not
        /// changed.
        /// </summary>
        private void EnsureTokenTargetVisible(TracedParameter token, bool trackReHide = true)
        {
            Worksheet normalSheet = token.TargetRange.Worksheet;

            if (normalSheet.Visible != ExcelSheetVisibility.xlSheetVisible)
            {
                if (trackReHide)
                {
                    _stuffToReHide.Add(new SheetRehideInfo(normalSheet, normalSheet.Visible, token));
                }
                normalSheet.Visible = ExcelSheetVisibility.xlSheetVisible;
            }

            if (!trackReHide)
            {
                return;
            }

            if (normalSheet.IsProtected)
            {
                return;
            }

            // Each hidden row is recorded as an entire row before it is unhidden, so ReHideAll can
            // hide it again. The worksheet is fetched again for this block so the using statement
            // disposes only its own wrapper.
            using (Worksheet ws = token.TargetRange.Worksheet)
            {
                Range hiddenRows = ws.GetHiddenRowsColumnsOnActiveSheetWhenGroupesExpanded(RowsColumnsMode.Rows, false, token.TargetRange);
                if (hiddenRows != null)
                {
                    hiddenRows.ForEachArea(area =>
                    {
                        foreach (Range row in area.Rows)
                        {
                            _stuffToReHide.Add(new RangeRehideInfo(row.EntireRow, token));
                            row.EntireRow.Hidden = false;
                        }
                    });
                }
            }

            using (Worksheet wsCols = token.TargetRange.Worksheet)
            {
                // Columns follow the same pattern as rows: the range returned for the target is
                // walked area by area, and each column is recorded and then unhidden.
                Range hiddenCols = wsCols.GetHiddenRowsColumnsOnActiveSheetWhenGroupesExpanded(RowsColumnsMode.Columns, false, token.TargetRange);
                if (hiddenCols != null)
                {
                    hiddenCols.ForEachArea(area =>
                    {
                        foreach (Cell col in area.Columns)
                        {
                            _stuffToReHide.Add(new RangeRehideInfo(col.EntireColumn, token));
                            col.EntireColumn.Hidden = false;
                        }
                    });
                }
            }
        }

        /// <summary>
        /// While Excel is in edit mode nothing is re-hidden, but the list is still cleared. Those
        /// sheets, rows and columns therefore stay visible, and no later call will restore them.
        /// </summary>
        public void ReHideAll()
        {
            if (!_source.IsExcelEditMode())
            {
                _stuffToReHide.ForEach(x => x.ReHide());
            }
            _stuffToReHide.Clear();
        }

        /// <summary>
        /// The first probe may ask an unopened remote workbook to reopen, in which case it returns
        /// false without warning the user. The second probe, with retryOpen false, then checks the
        /// target again. Because &amp;&amp; short-circuits, the second probe runs only when the
        /// first fails. Visibility is fixed before selecting, since the target may sit on a hidden
        /// sheet, row or column.
        /// </summary>
        public bool GoToSelection(TracedParameter selectedParam)
        {
            if (!AccessRemoteTarget(selectedParam, true) && !AccessRemoteTarget(selectedParam, false))
            {
                return false;
            }

            EnsureTokenTargetVisible(selectedParam);
            selectedParam.TargetRange.SelectWithoutGoTo(true);

            return true;
        }

        private bool AccessRemoteTarget(TracedParameter p, bool retryOpen)
        {
            // Null for local parameters, which rules out the reopen path below.
            RemoteTracedParameter remoteRef = p as RemoteTracedParameter;
            try
            {
                // Reading MergeCells serves only as a probe: it throws when the target range
                // cannot be reached.
                _ = p.TargetRange.MergeCells;
            }
            catch (Exception x)
            {
                // A COM error with RemoteTracedParameter.ExcelApplicationError shows Excel's own
                // message and never triggers a reopen.
                if (x is System.Runtime.InteropServices.COMException com && com.ErrorCode == RemoteTracedParameter.ExcelApplicationError)
                {
                    ToastNotificationManager.Instance.Show(x.Message, ToastNotificationType.Warning);
                }
                else
                {
                    // A reopen is attempted only on the retrying call, for a remote parameter
                    // whose workbook is not open. It returns false with no toast, so the caller's
                    // second probe decides what the user sees.
                    if (retryOpen && remoteRef != null && !OfficeAutomator.IsFileOpen(remoteRef.WorkbookPath))
                    {
                        remoteRef.RetryOpen();
                        return false;
                    }
                    
                    ToastNotificationManager.Instance.Show("An error occured navigating to the target range.", ToastNotificationType.Warning);
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the origin entry from the source range itself. Its text is "Origin (" plus the
        /// cell part of the source address plus ")", with zero start and length, so it marks no
        /// span in the formula text, and it uses the system control-text brush.
        /// </summary>
        private TracedParameter GetOriginToken()
        {
            string sourceAddress = _source.Address.CellPart();
            
            var targetToken = new TracedParameter(_source)
            {
                StartPosition = 0,
                Text = string.Format("Origin ({0})", sourceAddress),
                Length = 0,
                HighlightBrush = System.Windows.SystemColors.ControlTextBrush
            };

            return targetToken;
        }

        /// <summary>
        /// Whitespace is preserved so that token start offsets match positions in the original
        /// formula string. A formula that fails to parse gives an empty sequence instead of an
        /// exception.
        /// </summary>
        private IEnumerable<TracedParameter> ExtractCellReferences(string formula, bool dontCreateRemoteRefs)
        {
            IFormula f;
            bool success = Formula.TryParse(formula, new FormulaParsingOptions { PreserveWhitespace = true }, out f);
            
            if (!success)
            {
                return Enumerable.Empty<TracedParameter>();
            }

            var tokens = f.Tokens.ToArray();
            var precedents = new List<TracedParameter>();
            TraverseTokens(tokens, precedents, dontCreateRemoteRefs);

            return precedents;
        }

        /// <summary>
        /// Remote references are never created here. Because ExtractCellReferences returns a list
        /// or an empty sequence, the ShouldDrawRunSelected flags set on the items stay on what is
        /// returned. The comparison uses full addresses, so only a reference whose full address
        /// equals the source's full address is flagged.
        /// </summary>
        public IEnumerable<TracedParameter> ExtractDependentParameters(string formula)
        {
            IEnumerable<TracedParameter> refs = ExtractCellReferences(formula, true);

            string sourceAddress = _source.Address.ToString(true);

            foreach (var token in refs)
            {
                if (token.TargetRange.Address.ToString(true) == sourceAddress)
                {
                    token.ShouldDrawRunSelected = true;
                }
            }

            return refs;
        }

        /// <summary>
        /// The source is selected before its formula is read and parsed, with remote references
        /// allowed.
        /// </summary>
        private IEnumerable<TracedParameter> TracePrecedents()
        {
            _source.Select();
            string formula = _source.Formula.ToString();

            return ExtractCellReferences(formula, false);
        }

        /// <summary>
        /// Walks the parsed tokens recursively, adding a TracedParameter to refs for each reference
        /// token. A container's direct leaf tokens are buffered. When a nested container appears,
        /// its tokens are processed together with the leaves buffered so far, and the buffer is
        /// emptied. Leaves left in the buffer at the end are processed last.
        /// </summary>
        private void TraverseTokens(IEnumerable<IFormulaToken> tokens, List<TracedParameter> refs, bool dontCreateRemoteRefs)
        {
            foreach (IFormulaToken tok in tokens.ToArray().SplitTokens(addEmptyWhitespaceTokensIfNeeded: true))
            {
                IFormulaTokenContainer subToken = tok as IFormulaTokenContainer;
                if (subToken == null)
                {
                    TracedParameter tracedRef = null;

                    // The trimmed text is used only for parsing. Position and display text come
                    // from the untrimmed token through PrettyToken.
                    string tokAsStr = tok.ToString().Trim();
                    string prettyStr = null;
                    Range localRange;
                    bool isLocalRef = _source.Application.TryParseAsRange(tokAsStr, out localRange);
                    bool isRemoteRef = false;
                    RangeReference remoteRangeRef = null;
                    // When remote references are not wanted, the address parser is skipped
                    // entirely, so isRemoteRef stays false.
                    if (!dontCreateRemoteRefs)
                    {
                        RangeReference r;
                        AddressParseTokens addressParts;
                        isRemoteRef = AddressParser.TryExtractElements(tokAsStr, out remoteRangeRef, out r, out addressParts);
                    }

                    // The cases are checked in order. With remote references disabled, any token
                    // the application can resolve becomes local. Otherwise a resolvable token
                    // without a workbook part becomes local. A token with a workbook part becomes
                    // remote. Anything else, such as a function name or a literal, adds nothing.
                    if (dontCreateRemoteRefs && isLocalRef)
                    {
                        tracedRef = new TracedParameter(localRange);
                    }
                    else if (isLocalRef && (remoteRangeRef == null || !isRemoteRef || remoteRangeRef.Workbook == null))
                    {
                        tracedRef = new TracedParameter(localRange);
                    }
                    else if (isRemoteRef && remoteRangeRef != null && remoteRangeRef.Workbook != null)
                    {
                        string remoteWorkbookPath = null;

                        // A rooted path or an http or https URL is used as written, with doubled
                        // quotes unescaped back to single ones.
                        if (Path.IsPathRooted(remoteRangeRef.Workbook) || remoteRangeRef.Workbook.StartsWith("http://") || remoteRangeRef.Workbook.StartsWith("https://"))
                        {
                            remoteWorkbookPath = remoteRangeRef.Workbook.Replace("''", "'");
                        }
                        else if (isLocalRef)
                        {
                            remoteWorkbookPath = localRange.Worksheet.Workbook.FullName;
                        }

                        if (remoteWorkbookPath != null)
                        {
                            tracedRef = new RemoteTracedParameter(tokAsStr, remoteWorkbookPath);
                        }
                    }

                    if (tracedRef != null)
                    {
                        int newStart = tok.TokenStart;
                        if (prettyStr == null)
                        {
                            prettyStr = PrettyToken(tok, out newStart);
                        }

                        // Length is set from the trimmed text, so StartPosition plus Length covers
                        // exactly the reference's characters in the formula.
                        tracedRef.Text = prettyStr;
                        tracedRef.StartPosition = newStart;
                        tracedRef.Length = prettyStr.Length;

                        refs.Add(tracedRef);

                        RemoteTracedParameter remoteParam = tracedRef as RemoteTracedParameter;
                        if (remoteParam != null)
                        {
                            // Called only after Text has been assigned, so it receives the trimmed
                            // display text.
                            remoteParam.SetOrigText(remoteParam.Text);
                        }
                    }
                }
                else
                {
                    List<IFormulaToken> newToks = new List<IFormulaToken>();
                    foreach (var tokInner in subToken.Tokens)
                    {
                        IFormulaTokenContainer innerCont = tokInner as IFormulaTokenContainer;
                        if (innerCont != null)
                        {
                            newToks.AddRange(innerCont.Tokens);
                            TraverseTokens(newToks, refs, dontCreateRemoteRefs);
                            newToks.Clear();
                        }
                        else
                        {
                            newToks.Add(tokInner);
                        }
                    }

                    TraverseTokens(newToks, refs, dontCreateRemoteRefs);
                }
            }
        }
        
        /// <summary>
        /// Trims only the space character, not other whitespace. The start shifts by the number of
        /// leading spaces removed. For example, the token " A1  " with TokenStart 5 gives
        /// untrimmedRight " A1" of length 3 and trimmed "A1" of length 2, so newStart is 5 + 1 = 6
        /// and "A1" is returned.
        /// </summary>
        private static string PrettyToken(IFormulaToken tok, out int newStart)
        {
            string untrimmedRight = tok.ToString().TrimEnd(' '); // Trim space character only, not all whitespace
            string trimmed = untrimmedRight.TrimStart(' ');
            newStart = tok.TokenStart + (untrimmedRight.Length - trimmed.Length);
            return trimmed;
        }

        /// <summary>
        /// From the reselected source, NavigateArrow is called with row and col as its second and
        /// third arguments. Each step that lands away from the source adds the selected range and
        /// moves to the next col. Landing back on the source, or any exception, ends that row. The
        /// scan stops when a row has no hit on its first step. For example, (1,1) and (1,2) are
        /// hits, (1,3) returns to the source so the scan moves to row 2, and (2,1) returns to the
        /// source, which ends the loop.
        /// </summary>
        private IEnumerable<TracedParameter> TraceDependents()
        {
            const int FirstSearchRow = 1;
            const int FirstSearchCol = 1;
            int row = FirstSearchRow;
            int col = FirstSearchCol;
            bool rowJustIncremented = false;
            var depRefs = new List<TracedParameter>();
            var stuffToReHide = new List<IRehideInfo>();
            
            Workbook wb;
            if (_source.Application.TryGetActiveWorkbook(out wb))
            {
                using (wb)
                using (var worksheets = wb.Worksheets)
                {
                    // Hidden sheets are unhidden only when the workbook structure is not
                    // protected. They are recorded in a local list, separate from _stuffToReHide,
                    // and restored when the scan ends. Clone keeps a usable sheet reference after
                    // the using statement disposes ws.
                    if (!wb.IsStructureProtected)
                    {
                        foreach (Worksheet ws in worksheets)
                        {
                            using (ws)
                            {
                                if (ws != null && ws.Visible != ExcelSheetVisibility.xlSheetVisible)
                                {
                                    stuffToReHide.Add(new SheetRehideInfo(ws.Clone(), ws.Visible, null));
                                    ws.Visible = ExcelSheetVisibility.xlSheetVisible;
                                }
                            }
                        }
                    }
                    

                    while (true)
                    {
                        try
                        {
                            // The source must be selected again on each pass, because a successful
                            // navigation moves the selection to the dependent.
                            _source.Select();

                            bool backAtSource;
                            using (Cell activeCell = _source.Application.GetActiveCell())
                            {
                                Range navResult = activeCell.NavigateArrow(false, row, col);
                                backAtSource = _source.Address.ToString(true) == navResult.Address.ToString(true);
                            }

                            if (!backAtSource)
                            {
                                using (Selection sel = _source.Application.Selection)
                                {
                                    Range selectedRange;
                                    if (sel.TryGetRange(out selectedRange))
                                    {
                                        using (selectedRange)
                                        {
                                            depRefs.Add(GetDependencyToken(_source, selectedRange));
                                            rowJustIncremented = false;
                                            ++col;
                                        }
                                    }
                                }
                                continue;
                            }
                        }
                        catch (System.Exception)
                        {
                        }

                        //No cells found this row
                        if (rowJustIncremented)
                        {
                            break;
                        }
                        col = FirstSearchCol;
                        rowJustIncremented = true;
                        ++row;
                    }

                    _source.Worksheet.ClearArrows();
                    stuffToReHide.ForEach(x => x.ReHide());
                }
            }
            
            // Duplicates are removed by TracedParameter.TextComparer, then the results are ordered
            // by SortOrder, worksheet name, column and row.
            return
                from x in depRefs.Distinct(TracedParameter.TextComparer)
                orderby x.SortOrder, x.TargetRange.WorksheetName, x.TargetRange.Column, x.TargetRange.Row
                select x;
        }

        /// <summary>
        /// The display text gets longer as the dependent gets further away. On the same sheet only
        /// the cell part is used, on another sheet in the same workbook Address.ToString(), and in
        /// another workbook ToString(true). Workbooks are matched by Name, not by full path.
        /// </summary>
        private TracedParameter GetDependencyToken(Range anchor, Range dep)
        {
            var dependencyToken = new TracedParameter(dep)
            {
                Length = 0,
                StartPosition = 0,
            };

            if (dep.Worksheet.Workbook.Name == anchor.Worksheet.Workbook.Name)
            {
                if (dep.Worksheet.Name == anchor.Worksheet.Name)
                {
                    dependencyToken.Text = dep.Address.CellPart();
                    dependencyToken.SortOrder = RangeSortOrder.SameWorksheet;
                }
                else
                {
                    dependencyToken.Text = dep.Address.ToString();
                    dependencyToken.SortOrder = RangeSortOrder.SameWorkbook;
                }
            }
            else
            {
                dependencyToken.Text = dep.Address.ToString(true);
                dependencyToken.SortOrder = RangeSortOrder.External;
            }
            return dependencyToken;
        }
    }

}
#pragma warning restore CA1416
