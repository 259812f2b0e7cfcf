// Stand-in for the maker's range helpers (FENDALIO.ExcelWrappers.Utils).
using System;
using System.Linq;

namespace FENDALIO.ExcelWrappers.Utils
{
    public static class RangeExtensions
    {
        /// <summary>
        /// The stand-in spreadsheet is never in cell edit mode.
        /// </summary>
        public static bool IsExcelEditMode(this Range range)
        {
            return false;
        }

        /// <summary>
        /// Calls the action with each area of the range as a range of its own.
        /// </summary>
        public static void ForEachArea(this Range range, Action<Range> action)
        {
            foreach (Area area in range.Areas.ToArray())
            {
                action(new Range(range.Live, area));
            }
        }
    }
}
