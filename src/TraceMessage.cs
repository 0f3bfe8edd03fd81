/*
 * Creates timestamped trace lines whose text starts with a level word: INFO, WARNING or ERROR.
 * Every factory goes through Create, which stamps the current local time together with its UTC
 * offset.
 */
using System;

namespace dorvaFen.AdapterManagement.Service
{
    public class TraceMessage
    {
        public DateTimeOffset TimeOccured { get; set; }
        public string Message { get; set; }

        public static TraceMessage CreateInfo(string message)
        {
            return Create(string.Format("INFO {0}", message));
        }

        public static TraceMessage CreateWarning(string message)
        {
            return Create(string.Format("WARNING {0}", message));
        }

        public static TraceMessage CreateError(string message, Exception ex)
        {
            // The exception's message and stack trace follow the text, joined by a dash, e.g.
            // "ERROR Load failed Access denied-   at ...".
            return Create(string.Format("ERROR {0} {1}-{2}", message, ex.Message, ex.StackTrace));
        }

        public static TraceMessage CreateError(string message)
        {
            return Create(string.Format("ERROR {0}", message));
        }

        private static TraceMessage Create(string message)
        {
            return new TraceMessage
            {
                Message = message,
                TimeOccured = DateTimeOffset.Now
            };
        }
    }
}
