// Stand-in for the maker's logging library (FENDALIO.Logging): writes each entry to stderr.
using System;

namespace FENDALIO.Logging
{
    public sealed class Logger
    {
        public static Logger Default { get; } = new Logger();

        public void Info(string message)
        {
            Console.Error.WriteLine("INFO  " + message);
        }

        public void Error(string message)
        {
            Console.Error.WriteLine("ERROR " + message);
        }

        public void Error(Exception exception)
        {
            Error(exception.ToString());
        }
    }
}
