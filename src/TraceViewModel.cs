/*
 * View model behind a trace window. It holds the traced cell's formula text and its list of traced
 * parameters, and in dependents mode also the references of the selected dependent's own formula,
 * each given a color. InitializeWithProvider has to run first: it subscribes to workbook open and
 * close events, runs the trace through an ITraceDataProvider and builds the parameter list.
 * Selecting a parameter navigates to it. Opening a workbook reruns the trace, and closing one
 * drops cached file objects and remote parameters. RevertState undoes visibility changes, and
 * Dispose unsubscribes from the events.
 */
using System;
using System.Collections.Generic;
using Microsoft.Practices.Prism.ViewModel;
using FENDALIO.ExcelWrappers;
using System.Linq.Expressions;
using System.Linq;
using FENDALIO.OfficeAutomation;
using FENDALIO.Logging;
using FENDALIO.Exceptions;
using System.Collections.ObjectModel;
#pragma warning disable 1591

namespace LanbeLio.Excel.Trace
{
    using ExcelApplication = FENDALIO.ExcelWrappers.Application;
    using System.Windows.Media;
using MITEZA.Automators;

    public class TraceViewModel : NotificationObject, IDisposable
    {
        private string _traceTypeDescription;
        private ObservableCollection<TracedParameter> _formulaParameters;
        private string _formulaText;
        private ObservableCollection<TracedParameter> _dependentFormulaParameters;
        private TracedParameter _selectedParameter;
        /// <summary>
        /// Set by InitializeWithProvider. Only the dependent refresh in SelectedParameter,
        /// NavigateToSelectedParameter and RevertState check it for null before use.
        /// </summary>
        public ITraceDataProvider DataProvider;

        private bool _disposed = false;
        private ExcelApplication _application;
        public string TraceTypeDescription
        {
            get
            {
                return _traceTypeDescription;
            }
            set
            {
                _traceTypeDescription = value;
                RaisePropertyChanged(()=>TraceTypeDescription);
            }
        }
        public ObservableCollection<TracedParameter> FormulaParameters
        {
            get
            {
                return _formulaParameters;
            }
            set
            {
                _formulaParameters = value;
                RaisePropertyChanged(() => FormulaParameters);
            }
        }
        public string FormulaText
        {
            get
            {
                return _formulaText;
            }
            set
            {
                _formulaText = value;
                RaisePropertyChanged(() => FormulaText);
            }
        }
        
        public ObservableCollection<TracedParameter> DependentFormulaParameters
        {
            get
            {
                return _dependentFormulaParameters;
            }
            set
            {
                _dependentFormulaParameters = value;
                RaisePropertyChanged(() => DependentFormulaParameters);
            }
        }

        public int FormulaParameterIndex { get; set; }

        /// <summary>
        /// Work happens only when the new value differs by the != comparison. The order matters:
        /// the property change is raised, then navigation runs, and that may remove a parameter it
        /// cannot reach from FormulaParameters. Only then, in dependents mode, are the formula text
        /// and dependent list refreshed.
        /// </summary>
        public virtual TracedParameter SelectedParameter
        {
            get
            {
                return _selectedParameter;
            }
            set
            {
                if (value != SelectedParameter)
                {
                    _selectedParameter = value;
                    RaisePropertyChanged(() => SelectedParameter);
                    OnSelectedParameterChanged();

                    if (TraceType == TraceType.Dependents && DataProvider != null)
                    {
                        UpdateFormulaTextForDependent(value);
                    }
                }
            }
        }
        
        private TraceType TraceType { get; set; }

        /// <summary>
        /// The active cell captured at initialization. It is used for the origin formula, for
        /// Reinitialize and for reselecting in RevertState.
        /// </summary>
        private Range Range { get; set; }

        /// <summary>
        /// The active workbook at initialization. A closing workbook is compared with it by
        /// FullName.
        /// </summary>
        private Workbook Workbook { get; set; }

        public TraceViewModel()
        {
        }

        /// <summary>
        /// Dispose(false) skips Cleanup, so unsubscribing from events and disposing the helper
        /// happen only through an explicit Dispose.
        /// </summary>
        ~TraceViewModel()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    Cleanup();
                }
                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Initialize(ExcelApplication application, TraceType type)
        {
            InitializeWithProvider(application, type, null);
        }

        /// <summary>
        /// Without a provider, the active cell's TraceDataProvider is used.
        /// </summary>
        public void InitializeWithProvider(ExcelApplication application, TraceType type, ITraceDataProvider provider)
        {
            _application = application;
            application.WorkbookOpenEvent += Excel_WorkbookOpen;
            application.WorkbookCloseEvent += Excel_WorkbookClose;

            Cell cell = application.GetActiveCell();

            DataProvider = provider ?? new TraceDataProvider(cell, type);
            TraceType = type;
            TraceTypeDescription = type == TraceType.Precedents
                                       ? "Cell's Precedents:"
                                       : "Cell's Dependents:";
            Range = cell;
            FormulaText = cell.CellFormula;
            Workbook = application.GetActiveWorkbook();
            

            var parameters = DataProvider.RunTrace();
            FormulaParameters = new ObservableCollection<TracedParameter>(parameters);

            DataProvider.Helper.AutomationContextManager.SetActiveFor(typeof(ForegroundExcelComAutomator));
            OpenExcelApplicationCache.Instance.BuildCache();

            RefreshRemoteParameters();

        }

        /// <summary>
        /// Unlike selecting through SelectedParameter, a failure here is only logged and reported
        /// as false. The parameter is not removed from the list.
        /// </summary>
        public bool NavigateToSelectedParameter()
        {
            if (SelectedParameter == null || DataProvider == null) return false;
            
            try
            {
                return DataProvider.GoToSelection(SelectedParameter);
            }
            catch (Exception ex)
            {
                Logger.Default.Error("Failed to navigate to parameter: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Visibility changes are undone first, and then the origin cell is selected again. An
        /// edit-mode exception from Select is ignored, and ReHideAll itself skips re-hiding while
        /// Excel is in edit mode.
        /// </summary>
        public void RevertState()
        {
            if (DataProvider != null)
                DataProvider.ReHideAll();
            try
            {
                Range.Select();
            }
            catch (ApplicationInEditModeException)
            {
            }
        }

        /// <summary>
        /// Index 0 is always the origin token added by RunTrace, so more than one item means at
        /// least one real reference.
        /// </summary>
        public bool ReferencesAvailable { get { return FormulaParameters.Count > 1; } }

        #region Events
        public event Workbook.BeforeCloseDelegate WorkbookBeforeCloseEvent;

        /// <summary>
        /// Only edit-mode exceptions are caught here. Any other exception from navigation
        /// propagates out of the SelectedParameter setter.
        /// </summary>
        private void OnSelectedParameterChanged()
        {
            try
            {
                GoToTracedParameter(SelectedParameter);
            }
            catch (ApplicationInEditModeException ex)
            {
                FENDALIO.Notification.ToastNotification.ToastNotificationManager.Instance.Show(ex.Message, FENDALIO.Interfaces.ToastNotificationType.Warning);
            }
        }

        private void ComWorkbook_BeforeClose(ref bool cancel)
        {
            if (WorkbookBeforeCloseEvent != null)
                WorkbookBeforeCloseEvent(ref cancel);
        }

        private void Excel_WorkbookOpen(Workbook wb)
        {
            Reinitialize();
        }

        /// <summary>
        /// WorkbookBeforeCloseEvent is raised only when the closing workbook's FullName matches the
        /// traced workbook. After that, the closing path is removed from the foreground automator's
        /// file cache and remote parameters are refreshed for that path.
        /// </summary>
        private void Excel_WorkbookClose(Workbook wb)
        {
            if (wb != null && Workbook != null && wb.FullName != null && wb.FullName.Equals(Workbook.FullName))
            {
                bool cancel = false;
                ComWorkbook_BeforeClose(ref cancel);
            }

            if (DataProvider?.Helper?.AutomationContextManager == null) return;
            if (wb?.FullName == null) return;

            DataProvider.Helper.AutomationContextManager.SetActiveFor(typeof(ForegroundExcelComAutomator));
            ((ComApiOfficeAutomator<ExcelApplication, Workbook>)ForegroundExcelComAutomator.GetFromContext())
                .RemoveCachedFileObject(wb.FullName);

            RefreshRemoteParameters(wb.FullName);
        }
        #endregion

        private void UpdateFormulaTextForDependent(TracedParameter parameter)
        {
            if (parameter == null)
            {
                DependentFormulaParameters = null;
                return;
            }

            // IndexOf returns 0 for the origin token and -1 for a parameter not in the list. Index
            // 0 shows the traced cell's own formula and its references. Any other parameter shows
            // its target's formula, or its value when the target holds no formula.
            int idx = FormulaParameters?.IndexOf(parameter) ?? -1;

            if (idx == 0 && Range == null)
            {
                return;
            }
            
            if (idx == 0 && Range != null)
            {
                try
                {
                    string origFormula = Range.Formula?.ToString() ?? string.Empty;
                    FormulaText = origFormula;
                    if (!string.IsNullOrEmpty(origFormula) && origFormula.StartsWith("="))
                    {
                        try
                        {
                            // A separate helper is built with the origin range as its source, so
                            // references equal to that range get ShouldDrawRunSelected.
                            var origHelper = new TraceHelper(Range, TraceType.Precedents);
                            var origDeps = origHelper.ExtractDependentParameters(origFormula).ToList();
                            EnsureParametersHaveColors(origDeps);
                            DependentFormulaParameters = new ObservableCollection<TracedParameter>(origDeps);
                        }
                        catch (Exception ex)
                        {
                            Logger.Default.Error("Failed to extract parameters from origin formula '" + origFormula + "': " + ex.Message);
                            DependentFormulaParameters = null;
                        }
                    }
                    else
                    {
                        DependentFormulaParameters = null;
                    }
                }
                catch
                {
                    FormulaText = string.Empty;
                    DependentFormulaParameters = null;
                }
            }
            else if (parameter?.TargetRange != null)
            {
                try
                {
                    string targetFormula = parameter.TargetRange.Formula?.ToString() ?? string.Empty;
                    
                    // Only text beginning with "=" counts as a formula. Anything else falls
                    // through to showing the cell value with no reference list.
                    if (!string.IsNullOrEmpty(targetFormula) && targetFormula.StartsWith("="))
                    {
                        FormulaText = targetFormula;
                        
                        try
                        {
                            // The helper's source here is the dependent's own target range, so
                            // only references equal to that range are flagged as selected.
                            var dependentHelper = new TraceHelper(parameter.TargetRange, TraceType.Precedents);
                            var deps = dependentHelper.ExtractDependentParameters(targetFormula).ToList();
                            EnsureParametersHaveColors(deps);
                            DependentFormulaParameters = new ObservableCollection<TracedParameter>(deps);
                        }
                        catch (Exception ex)
                        {
                            Logger.Default.Error("Failed to extract parameters from dependent formula '" + targetFormula + "': " + ex.Message);
                            DependentFormulaParameters = null;
                        }
                    }
                    else
                    {
                        object targetValue = parameter.TargetRange.Value;
                        FormulaText = targetValue?.ToString() ?? string.Empty;
                        DependentFormulaParameters = null;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Default.Error("Failed to get formula text for dependent: " + ex.Message);
                    FormulaText = string.Empty;
                    DependentFormulaParameters = null;
                }
            }
            else
            {
                FormulaText = string.Empty;
                DependentFormulaParameters = null;
            }
        }

        /// <summary>
        /// Every non-null parameter gets a new brush, replacing any brush it already had. Colors
        /// cycle through the eight entries by position among non-null items. With ten parameters,
        /// the ninth gets index 8 % 8 = 0, DodgerBlue, and the tenth gets OrangeRed.
        /// </summary>
        private void EnsureParametersHaveColors(List<TracedParameter> parameters)
        {
            if (parameters == null || parameters.Count == 0) return;

            var colors = new[]
            {
                Colors.DodgerBlue,
                Colors.OrangeRed,
                Colors.ForestGreen,
                Colors.MediumPurple,
                Colors.DeepPink,
                Colors.Teal,
                Colors.Goldenrod,
                Colors.SaddleBrown
            };
            
            int colorIndex = 0;
            foreach (var param in parameters)
            {
                if (param != null)
                {
                    var color = colors[colorIndex % colors.Length];
                    param.HighlightBrush = new SolidColorBrush(color);
                    colorIndex++;
                }
            }
        }

        /// <summary>
        /// PromptResult values are carried over by list position, not by identity, so they stay
        /// correct only if the new trace returns the items in the same order. If there were 3 old
        /// items and the new trace returns 4, the first 3 receive the old values and the fourth
        /// keeps its own.
        /// </summary>
        private void Reinitialize()
        {
            var currentIndex = FormulaParameterIndex;
            var results = FormulaParameters.Select(x => new { x.PromptResult }).ToList();
            var parameters =DataProvider.RunTrace();
            
            FormulaText = Range.Formula.ToString();
            FormulaParameters = new ObservableCollection<TracedParameter>(parameters);
            for(int i = 0; i < FormulaParameters.Count && i < results.Count; ++i)
            {
                FormulaParameters[i].PromptResult = results[i].PromptResult;
            }
            FormulaParameterIndex = currentIndex;

            RefreshRemoteParameters();
        }

        /// <summary>
        /// RemovePath is called on every remote parameter, and with null when there is no closing
        /// workbook. In dependents mode, a closing path removes every remote parameter, not only
        /// those of the closing workbook. They are collected first and removed afterwards, because
        /// removing while enumerating the OfType query would invalidate it.
        /// </summary>
        private void RefreshRemoteParameters(string wbClosingPath = null)
        {
            List<RemoteTracedParameter> removed = new List<RemoteTracedParameter>();
            var remotes = FormulaParameters.OfType<RemoteTracedParameter>();
            foreach (RemoteTracedParameter remote in remotes)
            {
                remote.RemovePath(wbClosingPath);
                if (TraceType == TraceType.Dependents && wbClosingPath != null)
                {
                    removed.Add(remote);
                }
            }
            removed.ForEach(p => FormulaParameters.Remove(p));
        }

        /// <summary>
        /// COM failures while unsubscribing are ignored and a NullReferenceException is logged, so
        /// Cleanup still goes on to dispose the helper's source range.
        /// </summary>
        private void Cleanup()
        {
            if (_application != null)
            {
                try
                {
                    _application.WorkbookOpenEvent -= Excel_WorkbookOpen;
                    _application.WorkbookCloseEvent -= Excel_WorkbookClose;
                }
                catch (System.Runtime.InteropServices.COMException) { }
                catch (System.Runtime.InteropServices.InvalidComObjectException) { }
                catch (NullReferenceException ex)
                {
                    Logger.Default.Error(ex);
                }
            }

            DataProvider?.Helper.Dispose();
        }
        
        private bool CanGoTo()
        {
            if (SelectedParameter == null)
                return false;

            return true;
        }
        
        /// <summary>
        /// A parameter that cannot be reached is removed from FormulaParameters. CanGoTo checks
        /// SelectedParameter rather than p, and they are the same object when this is called from
        /// OnSelectedParameterChanged.
        /// </summary>
        private void GoToTracedParameter(TracedParameter p)
        {
            if (CanGoTo() && !DataProvider.GoToSelection(p)){
                FormulaParameters.Remove(p);               
            }
        }  
    }
}
