// Stand-in for the Windows Event Log (System.Diagnostics.EventLog), which this platform lacks. It
// keeps each log as a text file in the folder EventLog under the temporary path: a registered source
// is a file "<source>.source" holding its log's name, and each entry is one tab-separated line of
// "<logName>.log".
using System.Globalization;
using System.IO;

namespace System.Diagnostics {
    internal enum EventLogEntryType {
        Error = 1,
        Warning = 2,
        Information = 4
    }

    /// <summary>
    /// Registers event sources and appends entries to the log each source belongs to.
    /// </summary>
    internal static class EventLog {
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "EventLog");

        public static bool SourceExists(string source) {
            return File.Exists(SourceFile(source));
        }

        public static void CreateEventSource(string source, string logName) {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(SourceFile(source), logName);
        }

        public static void WriteEntry(string source, string message, EventLogEntryType type, int eventID) {
            var logName = File.ReadAllText(SourceFile(source));
            var line = string.Join("\t", DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture), source, type.ToString(), eventID.ToString(CultureInfo.InvariantCulture), message);
            File.AppendAllText(Path.Combine(Folder, logName + ".log"), line + Environment.NewLine);
        }

        private static string SourceFile(string source) {
            return Path.Combine(Folder, source + ".source");
        }
    }
}
