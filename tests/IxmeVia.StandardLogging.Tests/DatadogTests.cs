/*
 * Runs Write-StructuredLog with -Datadog against an in-process HTTPS intake on loopback and checks
 * what reached it. Each Intake records every post in a concurrent queue and answers from a
 * scripted list of status codes, so a test can make attempts fail and then count how many arrived.
 * CmdletHost.Run returns the id of the single error written, and the tests match only its prefix
 * before the comma.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Xunit;

namespace IxmeVia.StandardLogging.Tests {
    public class DatadogTests {
        [Fact]
        public void RecordIsPostedAsJsonArrayWithApiKey() {
            using (var intake = new Intake()) {
                var before = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // The blank tag and the trailing space in 'team:web ' show that tags are expected
                // to be trimmed and empty ones dropped, which gives env:test,team:web.
                CmdletHost.Run("'disk failed' | Write-StructuredLog -Severity Critical -Datadog -DatadogApiKey key1 -Tag 'env:test',' ','team:web ' "
                    + "-Service billing -CustomerId 3 -Fields @{ OrderId = 42 } -DatadogUri " + intake.Uri);

                var post = Assert.Single(intake.Posts);
                Assert.Equal("key1", post.ApiKey);
                // The body must be a JSON array holding exactly one entry, since Single throws on
                // any other count.
                var entry = JsonDocument.Parse(post.Body).RootElement.EnumerateArray().Single();
                Assert.Equal("disk failed", entry.GetProperty("message").GetString());
                // Critical severity is expected to arrive as the Datadog status error.
                Assert.Equal("error", entry.GetProperty("status").GetString());
                Assert.Equal("env:test,team:web", entry.GetProperty("ddtags").GetString());
                Assert.Equal("billing", entry.GetProperty("service").GetString());
                Assert.Equal("powershell", entry.GetProperty("ddsource").GetString());
                Assert.Equal(3, entry.GetProperty("customer_id").GetInt32());
                // Fields entries are expected as top-level properties beside message, not as a
                // nested object.
                Assert.Equal(42, entry.GetProperty("OrderId").GetInt32());
                // The timestamp is in Unix milliseconds and must fall between the reading taken
                // before the run and one taken now.
                Assert.InRange(entry.GetProperty("timestamp").GetInt64(), before, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            }
        }

        [Fact]
        public void KeyComesFromEnvironmentAndIsRequiredWithHttps() {
            using (var intake = new Intake()) {
                // $env: changes the process environment, which outlives this runspace, so the key
                // is cleared again because the next run must find no key.
                CmdletHost.Run("$env:DD_API_KEY = 'envkey'; 'a' | Write-StructuredLog -Datadog -DatadogUri " + intake.Uri + "; $env:DD_API_KEY = $null");
                Assert.Equal("envkey", Assert.Single(intake.Posts).ApiKey);

                Assert.StartsWith("DatadogWriteFailed,", CmdletHost.Run("'a' | Write-StructuredLog -Datadog -DatadogUri " + intake.Uri));
                // Host, port and path stay the same and only the scheme changes, so this failure
                // comes from the scheme alone.
                var plainHttp = new UriBuilder(intake.Uri) { Scheme = "http" }.Uri;
                Assert.StartsWith("DatadogWriteFailed,", CmdletHost.Run("'a' | Write-StructuredLog -Datadog -DatadogApiKey key1 -DatadogUri " + plainHttp));
                // Neither failing run left a post, so the one sent with the environment key is
                // still the only entry.
                Assert.Single(intake.Posts);
            }
        }

        [Fact]
        public void FailedPostsAreRetriedUntilRetryCountAttempts() {
            using (var intake = new Intake(500)) {
                // The intake answers 500 once and then 202, so with RetryCount 2 the second
                // attempt succeeds and no error is written; RetryCount counts all attempts, not
                // extra ones.
                Assert.Null(CmdletHost.Run("'a' | Write-StructuredLog -Datadog -DatadogApiKey key1 -RetryCount 2 -DatadogUri " + intake.Uri));
                Assert.Equal(2, intake.Posts.Count);
            }

            using (var intake = new Intake(500)) {
                // With RetryCount 1 the only attempt gets the 500, so the error is reported and
                // nothing more is sent.
                Assert.StartsWith("DatadogWriteFailed,", CmdletHost.Run("'a' | Write-StructuredLog -Datadog -DatadogApiKey key1 -RetryCount 1 -DatadogUri " + intake.Uri));
                Assert.Single(intake.Posts);
            }
        }

        [Fact]
        public void StoppingThePipelineEndsTheRetryWait() {
            // Ten 500 answers make every attempt fail, so without the stop the cmdlet would keep
            // waiting and retrying.
            using (var intake = new Intake(Enumerable.Repeat(500, 10).ToArray())) {
                // Not disposed when the stop fails, since disposing would wait out every retry.
                var shell = CmdletHost.Create("'a' | Write-StructuredLog -Datadog -DatadogApiKey key1 -RetryCount 10 -DatadogUri " + intake.Uri);
                var invocation = shell.BeginInvoke();
                // The stop is sent only after the first attempt has landed, so it falls into the
                // wait before the second attempt.
                Assert.True(SpinWait.SpinUntil(() => intake.Posts.Count == 1, 10000));
                shell.BeginStop(null, null);

                // The stop must end the invocation within five seconds, and the single post shows
                // no retry went out after it.
                Assert.True(invocation.AsyncWaitHandle.WaitOne(5000));
                Assert.Single(intake.Posts);
                shell.Dispose();
            }
        }

        /// <summary>
        /// An HTTPS log intake on loopback with the development certificate. It records each post
        /// and answers with the given status codes in turn, then 202.
        /// </summary>
        private sealed class Intake : IDisposable {
            private readonly WebApplication app;

            public Intake(params int[] statusCodes) {
                var statuses = new ConcurrentQueue<int>(statusCodes);
                var builder = WebApplication.CreateBuilder();
                // Clearing the logging providers keeps the host's own log output out of the test
                // run.
                builder.Logging.ClearProviders();
                // Port 0 lets the system pick a free port, and UseHttps with no certificate given
                // takes the development certificate.
                builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps()));
                app = builder.Build();
                app.MapPost("/api/v2/logs", async (HttpRequest request) => {
                    using (var reader = new StreamReader(request.Body)) {
                        Posts.Enqueue(new Post { ApiKey = request.Headers["DD-API-KEY"], Body = await reader.ReadToEndAsync() });
                    }

                    // Once the scripted codes are used up, every further post gets 202.
                    return Results.StatusCode(statuses.TryDequeue(out var status) ? status : StatusCodes.Status202Accepted);
                });
                app.Start();
                // The bound address with its chosen port is known only after Start, and the single
                // listener gives exactly one URL.
                Uri = new Uri(app.Urls.Single() + "/api/v2/logs");
            }

            public Uri Uri { get; }

            public ConcurrentQueue<Post> Posts { get; } = new ConcurrentQueue<Post>();

            public void Dispose() {
                // Blocks until the host has stopped, so the listener is shut before the test goes
                // on.
                app.StopAsync().GetAwaiter().GetResult();
            }
        }

        private sealed class Post {
            public string ApiKey { get; set; }

            public string Body { get; set; }
        }
    }
}
