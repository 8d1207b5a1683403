/*
 * Writes messages to the Windows Application event log under the source named by LoggingSource,
 * creating that source on first use. All three public methods go through WriteEventLog, which
 * reads LoggingSource on every call, so it should be set before the first write.
 */
using System;
using System.Diagnostics;

namespace DalnoVan.Updater.Shared
{
    public static class LoggingHelper
    {
        private const string LogName = "Application";

        public static string LoggingSource { get; set; }

        public static void WriteEventLogInformation(string message)
        {
            WriteEventLog(message, EventLogEntryType.Information);
        }

        public static void WriteEventLogWarning(string format, params object[] args)
        {
            WriteEventLog(string.Format(format, args), EventLogEntryType.Warning);
        }

        public static void WriteEventLogError(Exception exception, string message)
        {
            // The exception follows on its own line in its full string form, so the stack trace is
            // logged too.
            WriteEventLog(message + Environment.NewLine + exception, EventLogEntryType.Error);
        }

        private static void WriteEventLog(string message, EventLogEntryType entryType)
        {
            // Creating a source needs administrator rights; the updater runs with them.
            if (!EventLog.SourceExists(LoggingSource))
            {
                EventLog.CreateEventSource(LoggingSource, LogName);
            }

            EventLog.WriteEntry(LoggingSource, message, entryType);
        }
    }
}
