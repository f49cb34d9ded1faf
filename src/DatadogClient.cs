/*
 * Sends one log record to a Datadog HTTP intake endpoint. Send checks its arguments and has
 * BuildPayload turn the record into a flat, case-insensitive dictionary. It serializes that
 * dictionary once as a one-element JSON array and posts the body with the API key in a request
 * header. Failed posts are retried with doubling waits, and WaitBeforeRetry lets a cancellation
 * cut a wait short. ToDatadogStatus supplies the status field, and one HttpClient is shared by
 * every call in the process.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace IxmeVia.StandardLogging {
    internal static class DatadogClient {
        /// <summary>
        /// Shared for the life of the process, with a 30-second limit on each request.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public static void Send(StructuredLogRecord record, string apiKey, Uri endpoint, string[] tags, int retryCount, CancellationToken cancellationToken) {
            if (record == null) {
                throw new ArgumentNullException("record");
            }

            if (string.IsNullOrWhiteSpace(apiKey)) {
                throw new ArgumentException("Datadog API key is required.", "apiKey");
            }

            if (endpoint == null) {
                throw new ArgumentNullException("endpoint");
            }

            // Only absolute https URIs are accepted, so the API key header never goes out over
            // plain HTTP.
            if (!endpoint.IsAbsoluteUri || !string.Equals(endpoint.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) {
                throw new ArgumentException("DatadogUri must be an absolute HTTPS URI.", "endpoint");
            }

            var payload = BuildPayload(record, tags);
            var serializer = new JavaScriptSerializer();
            var json = serializer.Serialize(new[] { payload });
            // RetryCount is the total number of attempts, with a floor of one. A value of 3 tries
            // at once, again after 1s and again after a further 2s; 0 still makes one attempt.
            var attempts = Math.Max(1, retryCount);
            int backoffSeconds = 1;

            for (var attempt = 1; attempt <= attempts; attempt++) {
                try {
                    cancellationToken.ThrowIfCancellationRequested();
                    // A new request message is built for each attempt because a sent
                    // HttpRequestMessage cannot be sent again.
                    using (var request = new HttpRequestMessage(HttpMethod.Post, endpoint)) {
                        request.Headers.Add("DD-API-KEY", apiKey);
                        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                        using (var response = Client.SendAsync(request, cancellationToken).GetAwaiter().GetResult()) {
                            response.EnsureSuccessStatusCode();
                            break;
                        }
                    }
                }
                catch when (attempt < attempts && !cancellationToken.IsCancellationRequested) {
                    WaitBeforeRetry(backoffSeconds, cancellationToken);
                    backoffSeconds *= 2;
                }
            }
        }

        private static void WaitBeforeRetry(int backoffSeconds, CancellationToken cancellationToken) {
            // WaitOne returns true when the token is signalled, so a cancel during the backoff
            // ends it early and surfaces as OperationCanceledException instead of starting another
            // attempt.
            if (cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(backoffSeconds))) {
                throw new OperationCanceledException(cancellationToken);
            }
        }

        private static IDictionary<string, object> BuildPayload(StructuredLogRecord record, string[] tags) {
            // Keys compare case-insensitively, so a custom field named Message or STATUS replaces
            // the built-in entry.
            var payload = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) {
                { "timestamp", record.Timestamp.ToUnixTimeMilliseconds() },
                { "message", record.Message },
                { "status", ToDatadogStatus(record.Severity) },
                { "hostname", record.Hostname },
                { "logger.name", record.ProcessName },
                { "process_id", record.ProcessId },
                { "severity", record.Severity.ToString() }
            };

            if (!string.IsNullOrWhiteSpace(record.Service)) {
                payload["service"] = record.Service;
            }

            if (!string.IsNullOrWhiteSpace(record.Source)) {
                payload["ddsource"] = record.Source;
            }

            // Blank tags are dropped and the rest trimmed, so [" env:prod ", "", "team:a"] becomes
            // ddtags "env:prod,team:a". If nothing is left, ddtags is omitted.
            if (tags != null && tags.Length > 0) {
                var tagValues = new List<string>();
                foreach (var tag in tags) {
                    if (!string.IsNullOrWhiteSpace(tag)) {
                        tagValues.Add(tag.Trim());
                    }
                }

                if (tagValues.Count > 0) {
                    payload["ddtags"] = string.Join(",", tagValues.ToArray());
                }
            }

            if (record.CustomerId.HasValue) {
                payload["customer_id"] = record.CustomerId.Value;
            }

            if (!string.IsNullOrWhiteSpace(record.CustomerName)) {
                payload["customer_name"] = record.CustomerName;
            }

            // Custom fields are applied last, so they overwrite any standard key of the same name,
            // and null values are kept.
            foreach (var field in record.Fields) {
                payload[field.Key] = field.Value;
            }

            return payload;
        }

        /// <summary>
        /// Notice, Info and any value outside the enum all map to info.
        /// </summary>
        private static string ToDatadogStatus(LogSeverity severity) {
            switch (severity) {
                case LogSeverity.Emergency:
                case LogSeverity.Alert:
                case LogSeverity.Critical:
                case LogSeverity.Error:
                    return "error";
                case LogSeverity.Warning:
                    return "warn";
                case LogSeverity.Debug:
                    return "debug";
                default:
                    return "info";
            }
        }
    }
}
