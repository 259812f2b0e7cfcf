/*
 * Declares what a trace source supplies: running a trace into traced parameters, selecting one,
 * dependent formula details, re-hiding, and its trace direction.
 */
using System.Collections.Generic;


namespace LanbeLio.Excel.Trace
{
    public interface ITraceDataProvider
    {
        TraceHelper Helper { get; set; }

        IEnumerable<TracedParameter> RunTrace();

        bool GoToSelection(TracedParameter parameter);

        void ReHideAll();

        (string, IEnumerable<TracedParameter>) GetDependentFormulaInfo(TracedParameter parameter);

        TraceType TraceType { get; }
    }
}
