/*
 * Selects the trace direction, with precedents as 0 and dependents as 1.
 */
namespace LanbeLio.Excel.Trace
{
    public enum TraceType
    {
        Precedents = 0,
        Dependents = 1
    }
}
