/*
 * Ranks range locations from narrowest scope, the same worksheet, to external.
 */
namespace LanbeLio.Excel.Trace
{
    public enum RangeSortOrder
    {
        SameWorksheet = 1
        , SameWorkbook = 2
        , External = 3
    }
}
