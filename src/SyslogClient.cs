using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace IxmeVia.StandardLogging {
    internal static class SyslogClient {
        /// <summary>
        /// Facility 1 is user-level in the syslog facility table.
        /// </summary>
        private const int UserFacility = 1;

        public static void Send(StructuredLogRecord record, Uri endpoint, int retryCount, CancellationToken cancellationToken) {
            if (record == null) {
                throw new ArgumentNullException("record");
            }

            if (endpoint == null) {
                throw new ArgumentNullException("endpoint");
            }

            if (!endpoint.IsAbsoluteUri || !string.Equals(endpoint.Scheme, "udp", StringComparison.OrdinalIgnoreCase)) {
                throw new ArgumentException("SyslogUri must be an absolute udp:// URI.", "endpoint");
            }

            if (string.IsNullOrWhiteSpace(endpoint.Host)) {
                throw new ArgumentException("SyslogUri must include a host.", "endpoint");
            }

            int port = endpoint.Port > 0 ? endpoint.Port : 514;
            var payload = Encoding.UTF8.GetBytes(Format(record));
            var attempts = Math.Max(1, retryCount);
            int backoffSeconds = 1;

            for (var attempt = 1; attempt <= attempts; attempt++) {
                try {
                    cancellationToken.ThrowIfCancellationRequested();
                    using (var client = new UdpClient()) {
                        // UDP reports only local send errors, so a successful Send does not mean a
                        // collector received the message, and retries cover only failures raised
                        // on this machine.
                        client.Client.SendTimeout = 5000;
                        client.Connect(endpoint.Host, port);
                        client.Send(payload, payload.Length);
                        break;
                    }
                }
                catch when (attempt < attempts && !cancellationToken.IsCancellationRequested) {
                    WaitBeforeRetry(backoffSeconds, cancellationToken);
                    backoffSeconds *= 2;
                }
            }
        }

        private static void WaitBeforeRetry(int backoffSeconds, CancellationToken cancellationToken) {
            if (cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(backoffSeconds))) {
                throw new OperationCanceledException(cancellationToken);
            }
        }

        private static string Format(StructuredLogRecord record) {
            // PRI is facility times eight plus severity, so Warning (4) gives 8 + 4 = 12, written
            // as <12>.
            int priority = (UserFacility << 3) + (int)record.Severity;
            // Six fractional digits and a +hh:mm offset, with the invariant culture so local
            // settings cannot change the digits or separators.
            string timestamp = record.Timestamp.ToString("yyyy-MM-ddTHH:mm:ss.ffffffzzz", CultureInfo.InvariantCulture);
            string structuredData = BuildStructuredData(record);

            return string.Format(
                "<{0}>1 {1} {2} {3} {4} - {5} {6}",
                priority,
                timestamp,
                SanitizeHeaderValue(record.Hostname, 255),
                SanitizeHeaderValue(record.ProcessName, 48),
                record.ProcessId,
                structuredData,
                NormalizeMessage(record.Message));
        }

        private static string BuildStructuredData(StructuredLogRecord record) {
            // The element opens with a fixed SD-ID and always closes with ], even when it has no
            // parameters.
            var structuredData = new StringBuilder("[ixmevia@18912");
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Standard values are added before custom fields, so under first-name-wins they beat a
            // field named customerid or service.
            if (record.CustomerId.HasValue) {
                AppendStructuredDataParameter(structuredData, names, "CustomerID", record.CustomerId.Value.ToString());
            }

            if (!string.IsNullOrWhiteSpace(record.CustomerName)) {
                AppendStructuredDataParameter(structuredData, names, "CustomerName", record.CustomerName);
            }

            if (!string.IsNullOrWhiteSpace(record.Service)) {
                AppendStructuredDataParameter(structuredData, names, "Service", record.Service);
            }

            foreach (var field in record.Fields) {
                // Null field values are skipped here, although the Datadog payload keeps them.
                if (field.Value == null) {
                    continue;
                }

                AppendStructuredDataParameter(structuredData, names, field.Key, field.Value.ToString());
            }

            structuredData.Append(']');
            return structuredData.ToString();
        }

        private static string EscapeStructuredData(string value) {
            // Backslashes are escaped first so the ones added before quotes and brackets are not
            // doubled; a"b becomes a\"b.
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("]", "\\]");
        }

        private static void AppendStructuredDataParameter(StringBuilder builder, HashSet<string> names, string name, string value) {
            var safeName = SanitizeStructuredDataName(name);

            // A name that sanitizes to empty, or that matches an earlier name ignoring case, is
            // dropped.
            if (safeName.Length == 0 || !names.Add(safeName)) {
                return;
            }

            builder.Append(' ').Append(safeName).Append("=\"").Append(EscapeStructuredData(value ?? string.Empty)).Append('"');
        }

        private static string SanitizeHeaderValue(string value, int maxLength) {
            if (string.IsNullOrWhiteSpace(value)) {
                return "-";
            }

            var result = new StringBuilder(value.Length);
            var trimmed = value.Trim();

            for (var index = 0; index < trimmed.Length; index++) {
                var character = trimmed[index];
                // Anything outside printable ASCII, including inner spaces, becomes an underscore,
                // so "my host" turns into my_host.
                result.Append(character > ' ' && character < 127 ? character : '_');
            }

            var sanitized = result.ToString();

            if (sanitized.Length == 0) {
                return "-";
            }

            // The value is cut to the header limit passed in: 255 for HOSTNAME and 48 for
            // APP-NAME.
            return sanitized.Length <= maxLength ? sanitized : sanitized.Substring(0, maxLength);
        }

        private static string SanitizeStructuredDataName(string value) {
            if (string.IsNullOrWhiteSpace(value)) {
                return string.Empty;
            }

            var result = new StringBuilder(value.Length);
            var trimmed = value.Trim();

            for (var index = 0; index < trimmed.Length; index++) {
                var character = trimmed[index];
                // Besides non-printable and non-ASCII characters, =, ] and " would break the
                // name="value" syntax, so they become underscores. "order id" gives order_id, and
                // names over 32 characters are cut.
                result.Append(character > ' ' && character < 127 && character != '=' && character != ']' && character != '"' ? character : '_');
            }

            var sanitized = result.ToString();
            return sanitized.Length <= 32 ? sanitized : sanitized.Substring(0, 32);
        }

        private static string NormalizeMessage(string value) {
            // Line breaks become spaces so each message stays on one line.
            return (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ');
        }
    }
}
