/*
 * PowerShell cmdlet that builds one record per pipeline input and sends it to each requested
 * target in turn: the Windows event log, then syslog, then Datadog. Each send runs through
 * TryWrite, so a failing target reports a non-terminating error and the remaining targets still
 * run. StopProcessing cancels the shared token that the syslog and Datadog senders check between
 * attempts and during backoff waits.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Management.Automation;
using System.Threading;

namespace IxmeVia.StandardLogging {
    [Cmdlet(VerbsCommunications.Write, "StructuredLog")]
    [OutputType(typeof(PSObject))]
    public sealed class WriteStructuredLogCommand : PSCmdlet {
        /// <summary>
        /// Created once per cmdlet instance and cancelled only by StopProcessing.
        /// </summary>
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();

        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true)]
        [Alias("Msg")]
        [AllowEmptyString]
        public string Message { get; set; }

        [Parameter]
        public LogSeverity Severity { get; set; } = LogSeverity.Info;

        /// <summary>
        /// This default is read when the cmdlet object is created, so it is the hosting process
        /// name.
        /// </summary>
        [Parameter]
        public string AppName { get; set; } = Process.GetCurrentProcess().ProcessName;

        [Parameter]
        public int? CustomerId { get; set; }

        [Parameter]
        public string CustomerName { get; set; }

        [Parameter]
        public string Service { get; set; }

        [Parameter]
        public string Source { get; set; } = "powershell";

        [Parameter]
        public IDictionary Fields { get; set; }

        [Parameter]
        public SwitchParameter Syslog { get; set; }

        [Parameter]
        public Uri SyslogUri { get; set; }

        [Parameter]
        public SwitchParameter Datadog { get; set; }

        [Parameter]
        public string DatadogApiKey { get; set; }

        [Parameter]
        public Uri DatadogUri { get; set; } = new Uri("https://http-intake.logs.datadoghq.com/api/v2/logs");

        [Parameter]
        public string[] Tag { get; set; }

        [Parameter]
        public SwitchParameter EventLog { get; set; }

        [Parameter]
        public string EventLogSource { get; set; } = "IxmeVia Standard Logging";

        /// <summary>
        /// Passed to the senders as the total number of attempts; 0 still makes one attempt.
        /// </summary>
        [Parameter]
        [ValidateRange(0, 10)]
        public int RetryCount { get; set; } = 3;

        [Parameter]
        public SwitchParameter PassThru { get; set; }

        protected override void ProcessRecord() {
            var record = new StructuredLogRecord(
                Message,
                Severity,
                AppName,
                CustomerId,
                CustomerName,
                Service,
                Source,
                Fields);

            WriteVerbose(Message ?? string.Empty);

            if (EventLog) {
                TryWrite("Windows Event Log", () => EventLogWriter.Write(record, EventLogSource));
            }

            if (Syslog) {
                // This check runs per record after the event log write, so with -EventLog that
                // entry is already written when this error stops the pipeline.
                if (SyslogUri == null) {
                    ThrowTerminatingError(new ErrorRecord(
                        new ArgumentException("SyslogUri is required when -Syslog is specified."),
                        "SyslogUriRequired",
                        ErrorCategory.InvalidArgument,
                        null));
                }

                TryWrite("Syslog", () => SyslogClient.Send(record, SyslogUri, RetryCount, cancellation.Token));
            }

            if (Datadog) {
                // An empty -DatadogApiKey falls back to the DD_API_KEY environment variable. If
                // that is also unset, DatadogClient throws and TryWrite reports it as an error.
                var apiKey = string.IsNullOrWhiteSpace(DatadogApiKey)
                    ? Environment.GetEnvironmentVariable("DD_API_KEY")
                    : DatadogApiKey;

                TryWrite("Datadog", () => DatadogClient.Send(record, apiKey, DatadogUri, Tag, RetryCount, cancellation.Token));
            }

            if (PassThru) {
                WriteObject(record.ToPsObject());
            }
        }

        /// <summary>
        /// Cancellation is rethrown so a stop request ends the pipeline. Every other exception
        /// becomes an error record with an ID such as SyslogWriteFailed and the target name as its
        /// object.
        /// </summary>
        private void TryWrite(string target, Action write) {
            try {
                write();
            }
            catch (OperationCanceledException) {
                throw;
            }
            catch (Exception exception) {
                WriteError(new ErrorRecord(exception, target + "WriteFailed", ErrorCategory.WriteError, target));
            }
        }

        protected override void StopProcessing() {
            // Signalling the token ends any running backoff wait and the pending HTTP request.
            cancellation.Cancel();
            base.StopProcessing();
        }
    }
}
