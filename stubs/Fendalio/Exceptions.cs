// Stand-in for the maker's FENDALIO.Exceptions: the error for a spreadsheet in cell edit mode.
using System;

namespace FENDALIO.Exceptions
{
    public class ApplicationInEditModeException : Exception
    {
        public ApplicationInEditModeException()
            : base("The spreadsheet is in cell edit mode.")
        {
        }
    }
}
