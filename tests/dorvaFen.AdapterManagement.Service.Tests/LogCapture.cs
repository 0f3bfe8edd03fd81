/*
 * Adds a TextWriterTraceListener over a StringWriter on construction and removes it on Dispose, so
 * Text holds everything traced in between. Trace.Listeners is shared across the process, so output
 * from other concurrent work is captured too.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace dorvaFen.AdapterManagement.Service.Tests
{
    /// <summary>
    /// collects what LogHelper writes while it is alive
    /// </summary>
    sealed class LogCapture : IDisposable
    {
        private readonly StringWriter _writer = new StringWriter();
        private readonly TextWriterTraceListener _listener;

        public LogCapture()
        {
            _listener = new TextWriterTraceListener(_writer);
            Trace.Listeners.Add(_listener);
        }

        public string Text
        {
            get { return _writer.ToString(); }
        }

        public void Dispose()
        {
            Trace.Listeners.Remove(_listener);
        }
    }
}
