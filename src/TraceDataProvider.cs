using System.Collections.Generic;
using FENDALIO.ExcelWrappers;

namespace LanbeLio.Excel.Trace
{
    /// <summary>
    /// Traces one cell through a TraceHelper made for it.
    /// </summary>
    public class TraceDataProvider : ITraceDataProvider
    {
        public TraceDataProvider(Range cell, TraceType type)
        {
            Helper = new TraceHelper(cell, type);
            TraceType = type;
        }

        public TraceHelper Helper { get; set; }

        public TraceType TraceType { get; }

        public IEnumerable<TracedParameter> RunTrace()
        {
            return Helper.RunTrace();
        }

        public bool GoToSelection(TracedParameter parameter)
        {
            return Helper.GoToSelection(parameter);
        }

        public void ReHideAll()
        {
            Helper.ReHideAll();
        }

        /// <summary>
        /// The target cell's formula, and the references in it; those to the traced cell are
        /// flagged to be drawn selected.
        /// </summary>
        public (string, IEnumerable<TracedParameter>) GetDependentFormulaInfo(TracedParameter parameter)
        {
            string formula = parameter.TargetRange.Formula.ToString();
            return (formula, Helper.ExtractDependentParameters(formula));
        }
    }
}
