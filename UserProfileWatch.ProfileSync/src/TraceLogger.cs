/*
 * Static helpers that send every message to the shared trace writer under one fixed area and
 * category, tagged with the running assembly's file name. The overloads supply the severity: plain
 * messages are logged as Verbose, and messages with an exception as Exception.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security;
using System.Runtime.Serialization.Formatters;
using System.Diagnostics;

using WelroNix.SharePoint.Diagnostics;
using TraceSeverity = WelroNix.SharePoint.Diagnostics.TraceLogging.TraceSeverity;


namespace WelroNix.SharePoint.UserProfileWatch
{
    class TraceLogger
    {
        public static void LogMessage(string message)
        {
            TraceLogger.LogMessage(message, TraceSeverity.Verbose);
        }

        public static void LogMessage(string message, Exception ex)
        {
            TraceLogger.LogMessage(message, ex, TraceSeverity.Exception);
        }

        public static void LogMessage(string message, Exception ex, TraceSeverity severity)
        {
            // An empty message yields only the exception message and stack trace; a null ex throws
            // here.
            if (message != "")
                message = message + "  " + ex.Message + ".  " + ex.StackTrace;
            else
                message = ex.Message + "  " + ex.StackTrace;
            LogMessage(message, severity);
        }

        public static void LogMessage(string message, TraceSeverity severity)
        {
            TraceLogging.WriteTrace("aups", severity, exeName, 
                "ACC Profile Synchronization", "Timer Job", message);
        }

        /// <summary>
        /// Set once, when the class is first used.
        /// </summary>
        static string exeName = Path.GetFileName(Assembly.GetExecutingAssembly().Location);
    }
}
