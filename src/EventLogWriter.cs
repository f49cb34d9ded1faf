/*
 * Writes a record to the Windows Application event log, registering the event source on first use
 * and mapping severity to an entry type.
 */
using System.Diagnostics;

namespace IxmeVia.StandardLogging {
    internal static class EventLogWriter {
        public static void Write(StructuredLogRecord record, string source) {
            // A blank source falls back to the same default the cmdlet uses.
            var eventSource = string.IsNullOrWhiteSpace(source) ? "IxmeVia Standard Logging" : source;

            if (!EventLog.SourceExists(eventSource)) {
                EventLog.CreateEventSource(eventSource, "Application");
            }

            // The event ID is 1000 plus the severity number, so Warning gives 1004.
            EventLog.WriteEntry(eventSource, record.Message, ToEntryType(record.Severity), 1000 + (int)record.Severity);
        }

        private static EventLogEntryType ToEntryType(LogSeverity severity) {
            switch (severity) {
                case LogSeverity.Emergency:
                case LogSeverity.Alert:
                case LogSeverity.Critical:
                case LogSeverity.Error:
                    return EventLogEntryType.Error;
                case LogSeverity.Warning:
                    return EventLogEntryType.Warning;
                // Notice, Info and Debug become Information entries.
                default:
                    return EventLogEntryType.Information;
            }
        }
    }
}
