/*
 * Severity levels numbered 0 (most severe) to 7, matching syslog severity codes.
 */
namespace IxmeVia.StandardLogging {
    public enum LogSeverity {
        Emergency = 0,
        Alert = 1,
        Critical = 2,
        Error = 3,
        Warning = 4,
        Notice = 5,
        Info = 6,
        Debug = 7
    }
}
