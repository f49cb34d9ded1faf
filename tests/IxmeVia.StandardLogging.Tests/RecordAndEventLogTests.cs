/*
 * Checks the records Write-StructuredLog passes through with -PassThru, and the lines -EventLog
 * appends to Application.log in the EventLog folder under the temporary path. That file is shared
 * by every run, so each event log test makes its source or message unique and picks out its own
 * line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace IxmeVia.StandardLogging.Tests {
    public class RecordAndEventLogTests {
        [Fact]
        public void EachPipelineInputGivesOneRecord() {
            using (var shell = CmdletHost.Create("'a','b' | Write-StructuredLog -Severity Warning -CustomerId 7 -Fields @{ OrderId = 42 } -PassThru")) {
                var records = shell.Invoke();

                Assert.Equal(new[] { "a", "b" }, records.Select(r => (string)r.Properties["Message"].Value));
                foreach (var record in records) {
                    Assert.Equal("Warning", record.Properties["Severity"].Value);
                    Assert.Equal(7, record.Properties["CustomerId"].Value);
                    // The key is given as OrderId but read as orderid, so the Fields dictionary is
                    // expected to match keys regardless of case.
                    Assert.Equal(42, ((IDictionary<string, object>)record.Properties["Fields"].Value)["orderid"]);
                }
            }
        }

        [Fact]
        public void EmptyMessageIsAcceptedAndBlankAppNameFallsBackToProcessName() {
            // An empty -Msg must not be refused, and an AppName of only whitespace counts as
            // absent.
            using (var shell = CmdletHost.Create("Write-StructuredLog -Msg '' -AppName ' ' -PassThru")) {
                var record = shell.Invoke().Single();

                Assert.False(shell.HadErrors);
                Assert.Equal(string.Empty, record.Properties["Message"].Value);
                Assert.Equal(Process.GetCurrentProcess().ProcessName, record.Properties["ProcessName"].Value);
            }
        }

        [Fact]
        public void EventLogEntryTakesTypeAndEventIdFromSeverity() {
            var source = "Test " + Guid.NewGuid().ToString("N");
            Assert.Null(CmdletHost.Run("Write-StructuredLog 'disk failed' -Severity Critical -EventLog -EventLogSource '" + source + "'"));

            var line = ReadApplicationLog().Single(l => l.Contains("\t" + source + "\t"));
            // Each line holds time, source, type, event id and message, separated by tabs;
            // Critical is expected to become type Error with id 1002.
            Assert.EndsWith("\t" + source + "\tError\t1002\tdisk failed", line);
        }

        [Fact]
        public void EventLogSourceDefaultsToProductName() {
            var message = "default source " + Guid.NewGuid().ToString("N");
            Assert.Null(CmdletHost.Run("Write-StructuredLog '" + message + "' -EventLog"));

            // No -EventLogSource is given, so the entry must carry the default source name.
            Assert.Contains(ReadApplicationLog(), l => l.EndsWith("\tIxmeVia Standard Logging\tInformation\t1006\t" + message));
        }

        private static string[] ReadApplicationLog() {
            return File.ReadAllLines(Path.Combine(Path.GetTempPath(), "EventLog", "Application.log"));
        }
    }
}
