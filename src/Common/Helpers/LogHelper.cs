using System;
using System.Diagnostics;
using System.Linq;

namespace dorvaFen.Adapter.Common.Helpers
{
    /// <summary>
    /// Writes time-stamped log entries through System.Diagnostics.Trace.
    /// </summary>
    public static class LogHelper
    {
        /// <summary>
        /// adds a console listener once, so entries show when the service runs in a console
        /// </summary>
        public static void Configure()
        {
            Trace.AutoFlush = true;
            if (!Trace.Listeners.OfType<ConsoleTraceListener>().Any())
            {
                Trace.Listeners.Add(new ConsoleTraceListener());
            }
        }

        public static void WriteInfo(string message)
        {
            Write("INFO", message);
        }

        public static void WriteWarning(string message)
        {
            Write("WARNING", message);
        }

        public static void WriteException(Exception ex)
        {
            Write("ERROR", ex.ToString());
        }

        public static void WriteException(Exception ex, string message)
        {
            Write("ERROR", message + " " + ex);
        }

        private static void Write(string level, string message)
        {
            Trace.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}", DateTime.Now, level, message));
        }
    }
}
