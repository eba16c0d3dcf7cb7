/*
 * Sends the app's log messages through one TraceLogging.WriteTrace call tagged with this
 * assembly's file name and a fixed category. The other overloads only choose a severity or fold an
 * exception into the text before delegating.
 */
using System;
using System.IO;
using System.Reflection;
using WelroNix.SharePoint.Diagnostics;
using TraceSeverity = WelroNix.SharePoint.Diagnostics.TraceLogging.TraceSeverity;

namespace WelroNix.SharePoint.UserProfileWatch
{
    class TraceLogger
    {
        private static string exeName = Path.GetFileName(Assembly.GetExecutingAssembly().Location);
        public static void LogMessage(String message)
        {
            LogMessage(message, TraceSeverity.Default);
        }
        public static void LogMessage(String message, Exception ex)
        {
            LogMessage(message, ex, TraceSeverity.InformationAndReport);
        }
        public static void LogMessage(String message, Exception ex, TraceSeverity severity)
        {
            // An empty message yields just the exception text, with no leading separator; ex is
            // dereferenced in both branches, so a null ex throws here.
            if (message != "")
                message += "  " + ex.Message + ".  " + ex.StackTrace;
            else
                message = ex.Message + "  " + ex.StackTrace;
            LogMessage(message, severity);
        }
        public static void LogMessage(String message, TraceSeverity severity)
        {
            TraceLogging.WriteTrace("aups", severity, exeName, "WelroNix Profile Synchronization", "Timer Job", message);
        }
    }
}
