/*
 * Routes trace output to subscribers of MyTrace: Write passes text on unchanged, WriteLine appends
 * Environment.NewLine, and both TraceEvent overloads build one line of the form "Type: text" and
 * send it through WriteLine.
 */
using System;
using System.Diagnostics;

namespace Vallator.QUANOMEX.OWLSrv
{
    /// <summary>
    /// Trace listener that hands every traced text to MyTrace. WriteLine adds the line end, so each
    /// call carries its own.
    /// </summary>
    class TraceListnerBase : TraceListener
    {
        public delegate void ChangeHandlerMyTrace(string sText);
        public event ChangeHandlerMyTrace MyTrace;

        public override void Write(string message)
        {
            MyTrace?.Invoke(message);
        }

        public override void WriteLine(string message)
        {
            MyTrace?.Invoke(message + Environment.NewLine);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            // With no Filter set, every event passes. When args is null or empty, format is used
            // as literal text, so braces in a plain message are not parsed; for example,
            // TraceError("x") arrives as "Error: x" plus a line end.
            if (Filter == null || Filter.ShouldTrace(eventCache, source, eventType, id, format, args, null, null))
                WriteLine(eventType + ": " + (args == null || args.Length == 0 ? format : string.Format(format, args)));
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            TraceEvent(eventCache, source, eventType, id, message, null);
        }
    }
}
