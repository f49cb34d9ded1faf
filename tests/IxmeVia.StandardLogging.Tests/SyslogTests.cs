/*
 * Binds a UDP listener on a free loopback port, points -SyslogUri at it and matches the datagram
 * against an RFC 5424 pattern. It also checks the error ids for a missing syslog address and for
 * one with an http scheme.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace IxmeVia.StandardLogging.Tests {
    public class SyslogTests {
        [Fact]
        public void RecordArrivesAsOneRfc5424Datagram() {
            using (var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) {
                // Without a timeout Receive would block forever if no datagram came.
                listener.Client.ReceiveTimeout = 5000;
                var port = ((IPEndPoint)listener.Client.LocalEndPoint).Port;
                var script = "\"line one`nline two\" | Write-StructuredLog -Severity Error -CustomerId 3 -CustomerName 'ACME ]' -Service billing "
                    + "-Fields ([ordered]@{ 'bad name' = 'x\"y'; customerid = 9; gone = $null }) -AppName app -Syslog -SyslogUri udp://127.0.0.1:" + port;
                Assert.Null(CmdletHost.Run(script));

                var remote = new IPEndPoint(IPAddress.Any, 0);
                var datagram = Encoding.UTF8.GetString(listener.Receive(ref remote));
                // Priority 11 is facility 1 times 8 plus severity 3 for Error. The newline becomes
                // a space, ] and " inside values are escaped with a backslash, the space in bad
                // name becomes _, the null field is left out, and the customerid field adds no
                // second CustomerID.
                Assert.Matches(
                    new Regex(@"^<11>1 \d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{6}[+-]\d\d:\d\d \S+ app \d+ - "
                        + Regex.Escape("[ixmevia@18912 CustomerID=\"3\" CustomerName=\"ACME \\]\" Service=\"billing\" bad_name=\"x\\\"y\"] line one line two") + "$"),
                    datagram);
                // Nothing else is queued, so the record went out as exactly one datagram.
                Assert.Equal(0, listener.Available);
            }
        }

        [Fact]
        public void MissingOrWrongSyslogUriIsReported() {
            // With no URI the first input fails and the error ends the pipeline: no record is
            // passed on, and only a is logged verbosely because b is never processed.
            using (var shell = CmdletHost.Create("'a','b' | Write-StructuredLog -Syslog -PassThru -Verbose")) {
                Assert.Empty(shell.Invoke());
                Assert.StartsWith("SyslogUriRequired,", Assert.Single(shell.Streams.Error).FullyQualifiedErrorId);
                Assert.Equal(new[] { "a" }, shell.Streams.Verbose.Select(v => v.Message));
            }

            // An http scheme is refused for syslog, yet the record is still passed through while
            // the write error is written.
            using (var shell = CmdletHost.Create("'a' | Write-StructuredLog -Syslog -SyslogUri http://127.0.0.1:5514 -PassThru")) {
                Assert.Single(shell.Invoke());
                Assert.StartsWith("SyslogWriteFailed,", Assert.Single(shell.Streams.Error).FullyQualifiedErrorId);
            }
        }
    }
}
