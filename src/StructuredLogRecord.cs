/*
 * Immutable log record that captures the time, host name and process identity when it is built. It
 * also carries the caller's message, severity, customer and routing values, plus custom fields.
 * The writers read its properties to build their own formats, and ToPsObject turns it into a
 * PowerShell object for pipeline output.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management.Automation;
using System.Net;

namespace IxmeVia.StandardLogging {
    public sealed class StructuredLogRecord {
        public StructuredLogRecord(
            string message,
            LogSeverity severity,
            string appName,
            int? customerId,
            string customerName,
            string service,
            string source,
            IDictionary customFields) {
            // Time, host and process are read here, so a record is stamped when it is built, not
            // when a writer sends it.
            Timestamp = DateTimeOffset.Now;
            Hostname = Dns.GetHostName();
            ProcessId = Process.GetCurrentProcess().Id;
            // A blank appName falls back to the current process name, which then becomes the
            // syslog APP-NAME and the Datadog logger.name.
            ProcessName = string.IsNullOrWhiteSpace(appName) ? Process.GetCurrentProcess().ProcessName : appName;
            // A null message becomes empty, so writers need no null check on Message.
            Message = message ?? string.Empty;
            Severity = severity;
            CustomerId = customerId;
            CustomerName = customerName;
            Service = service;
            Source = source;
            Fields = ToStringDictionary(customFields);
        }

        public DateTimeOffset Timestamp { get; }

        public string Hostname { get; }

        public int ProcessId { get; }

        public string ProcessName { get; }

        public string Message { get; }

        public LogSeverity Severity { get; }

        public int? CustomerId { get; }

        public string CustomerName { get; }

        public string Service { get; }

        public string Source { get; }

        public IDictionary<string, object> Fields { get; }

        public PSObject ToPsObject() {
            var result = new PSObject();
            result.Properties.Add(new PSNoteProperty("Timestamp", Timestamp));
            result.Properties.Add(new PSNoteProperty("Hostname", Hostname));
            result.Properties.Add(new PSNoteProperty("ProcessId", ProcessId));
            result.Properties.Add(new PSNoteProperty("ProcessName", ProcessName));
            result.Properties.Add(new PSNoteProperty("Message", Message));
            result.Properties.Add(new PSNoteProperty("Severity", Severity.ToString()));
            result.Properties.Add(new PSNoteProperty("CustomerId", CustomerId));
            result.Properties.Add(new PSNoteProperty("CustomerName", CustomerName));
            result.Properties.Add(new PSNoteProperty("Service", Service));
            result.Properties.Add(new PSNoteProperty("Source", Source));
            // Fields is the record's own dictionary instance, not a copy.
            result.Properties.Add(new PSNoteProperty("Fields", Fields));
            return result;
        }

        /// <summary>
        /// Converts a non-generic dictionary such as a PowerShell hashtable. Keys become strings
        /// through ToString and null keys are skipped. Keys that differ only in case collapse into
        /// one, and the later one in enumeration order wins.
        /// </summary>
        private static IDictionary<string, object> ToStringDictionary(IDictionary source) {
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            if (source == null) {
                return result;
            }

            foreach (DictionaryEntry entry in source) {
                if (entry.Key == null) {
                    continue;
                }

                result[entry.Key.ToString()] = entry.Value;
            }

            return result;
        }
    }
}
