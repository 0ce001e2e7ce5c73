/*
 * Formats a message as "class : method - text", wraps it in a LogEntry with a category and event
 * type, and appends the entry's text to one log file under the configuration path. The public
 * methods differ only in the category and event type they pass, and every write goes through one
 * helper that discards write failures.
 */
using System;
using System.Diagnostics;
using System.IO;
using ConfigurationManagement.TalmeNix;

namespace ConfigurationManagement.Common
{
    public class LoggerMessage
    {
        private static string LOGNAME = "ConfigurationClient.log";
        /// <summary>
        /// Computed once, when the class is first used, so the file location is fixed for the life
        /// of the process.
        /// </summary>
        private static string PATHLOG = System.IO.Path.Combine(ConfigurationResolvePath.GetPathConfiguration(), LOGNAME);

        public static void loggerInfo(string methodName, string msg, string className) {
            logWrite(getlog(string.Format("{0} : {1} - {2}", className, methodName, msg), "Trace", "Information"));
        }

        public static void loggerError(string methodName, string msg, string className) {
            logWrite(getlog(string.Format("{0} : {1} - {2}", className, methodName, msg), "Trace", "Error"));
        }

        public static void loggerCritical(string methodName, string msg, string className) { 
            logWrite(getlog(string.Format("{0} : {1} - {2}", className, methodName, msg), "Exception", "Critical"));
        }

        private static void logWrite(string log)
        {
            // Failures to write the log are swallowed so a logging problem never breaks the
            // caller.
            try
            {
                LogFileManager.WriteIntoLogFile(PATHLOG, log);
            }
            catch (Exception)
            {
                return;
            }
        }

        private static string getlog(string title, string category, string traceEventType)
        {
            LogEntry logEntry = new LogEntry();

            logEntry.category = category;
            logEntry.traceEventType = traceEventType;
            logEntry.title = title;

            return logEntry.ToString();
        }
    }
}
