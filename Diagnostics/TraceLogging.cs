using System.Diagnostics;

namespace WelroNix.SharePoint.Diagnostics
{
    /// <summary>
    /// Writes the trace lines of both parts through System.Diagnostics.Trace, one line per call.
    /// </summary>
    public static class TraceLogging
    {
        public enum TraceSeverity
        {
            Default,
            Verbose,
            InformationAndReport,
            High,
            Error,
            Exception,
            CriticalEvent
        }

        public static void WriteTrace(string tag, TraceSeverity severity, string exeName, string product, string category, string message)
        {
            Trace.WriteLine(string.Format("{0} {1} {2} [{3}] [{4}] {5}", tag, severity, exeName, product, category, message));
        }
    }
}
