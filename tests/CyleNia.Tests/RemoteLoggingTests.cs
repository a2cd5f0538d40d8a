/*
 * Drives LoggingClient and the process-wide RemoteLog through RecordingTransport, which records
 * each POST with its token, body, entry count and time, and answers by a rule the test supplies.
 * Options builds a valid baseline with a fixed token, an hour-long flush interval and short
 * backoffs, and each test changes only what it examines. Tests that wait for the background sender
 * poll with WaitFor, which like Flush and Shutdown is bounded by the five-second Wait. The tests
 * cover batching, send triggers, token refresh after 401, splitting of rejected batches, backoff,
 * buffer overflow, level gating and shutdown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using CyleNia.RemoteLogging;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyleNia.Tests
{
    /// <summary>
    /// The process client and delivery: <see cref="RemoteLog"/> and <see cref="LoggingClient"/> with a transport of
    /// the test's own.
    /// </summary>
    public class RemoteLoggingTests
    {
        /// <summary>
        /// Upper bound for Flush, Shutdown and WaitFor, long enough that a slow machine does not
        /// fail a passing test.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        [Fact]
        public void RemoteLog_DeliversEntriesToTheBatchEndpointWithTheBearerToken()
        {
            // A logger taken before Start reports every level disabled, and what it logs then is
            // never sent: the only delivered entry is the one logged after Start.
            IRemoteLogger early = RemoteLog.GetLogger("Orders");
            early.Information("before start");
            Assert.False(early.IsEnabled(RemoteLogLevel.Critical));

            RecordingTransport transport = new RecordingTransport();
            LoggingClient client = RemoteLog.Start(Options(transport));
            try
            {
                // While a client is running, a second Start throws.
                Assert.Throws<InvalidOperationException>(() => RemoteLog.Start(Options(transport)));
                early.Warning("after start");
                Assert.True(client.Flush(Wait));

                RecordingTransport.Request request = Assert.Single(transport.Requests);
                // The batch path is appended to ApiBaseUrl without doubling its trailing slash.
                Assert.Equal("https://logs.test/data/v1/logging/batch", request.Url);
                Assert.Equal("token-1", request.Token);
                JObject entry = (JObject)Assert.Single(JArray.Parse(request.Body));
                Assert.Equal("after start", (string)entry["message"]);
                Assert.Equal("Warning", (string)entry["logLevel"]);
                Assert.Equal("Orders", (string)entry["source"]);
                Assert.Equal(LogApplications.ProDesktopCSharp, (string)entry["applicationName"]);
                Assert.Equal(1, client.GetStats().Sent);
            }
            finally
            {
                // Shutdown returns true once the queue is drained, and a second Shutdown after the
                // client is gone also returns true.
                Assert.True(RemoteLog.Shutdown(Wait));
            }
            Assert.False(RemoteLog.IsStarted);
            Assert.True(RemoteLog.Shutdown(Wait));
        }

        [Fact]
        public void Client_RefusesOptionsItCannotSendWith()
        {
            LoggingClientOptions unknownApplication = Options(new RecordingTransport());
            unknownApplication.ApplicationName = "ti_client";
            // An application name outside LogApplications, a non-https base URL, and a missing
            // token source each make the constructor throw ArgumentException.
            Assert.Throws<ArgumentException>(() => new LoggingClient(unknownApplication));

            LoggingClientOptions plainHttp = Options(new RecordingTransport());
            plainHttp.ApiBaseUrl = "http://logs.example.com";
            Assert.Throws<ArgumentException>(() => new LoggingClient(plainHttp));

            LoggingClientOptions noTokens = Options(new RecordingTransport());
            noTokens.TokenSource = null;
            Assert.Throws<ArgumentException>(() => new LoggingClient(noTokens));
            Assert.Throws<ArgumentNullException>(() => new DelegateLogTokenSource(null));
        }

        [Fact]
        public void Client_BatchesByCountAndBytes()
        {
            RecordingTransport transport = new RecordingTransport();
            LoggingClientOptions options = Options(transport);
            // MaxBatchSize 2 and MaxBatchBytes 1000 are both tight enough to split the seven
            // entries below.
            options.MaxBatchSize = 2;
            options.MaxBatchBytes = 1000;
            using (LoggingClient client = new LoggingClient(options))
            {
                for (int index = 0; index < 5; ++index) Log(client, "m" + index);
                Log(client, new string('x', 900));
                Log(client, new string('y', 900));
                Assert.True(client.Flush(Wait));
            }

            // m0 to m3 go as two pairs, and m4 goes alone because it and a 900-character entry
            // would pass 1000 bytes; the two 900-character entries also exceed it together, so
            // each goes alone.
            Assert.Equal(new[] { 2, 2, 1, 1, 1 }, transport.Requests.Select(request => request.Count));
            Assert.Equal(new[] { "m0", "m1", "m2", "m3", "m4" }, transport.Messages().Take(5));
        }

        [Fact]
        public void Client_SendsWithoutFlushAtTheThresholdTheUrgentLevelAndTheInterval()
        {
            RecordingTransport byCount = new RecordingTransport();
            LoggingClientOptions countOptions = Options(byCount);
            // With a threshold of 3, two entries wait; the third sends the batch without a Flush.
            countOptions.FlushThreshold = 3;
            using (LoggingClient client = new LoggingClient(countOptions))
            {
                Log(client, "one");
                Log(client, "two");
                // The pause gives the background sender time to act, so an empty list means it
                // really held back.
                Thread.Sleep(100);
                Assert.Empty(byCount.Requests);
                Log(client, "three");
                WaitFor(() => byCount.Requests.Count == 1);
            }

            RecordingTransport byLevel = new RecordingTransport();
            LoggingClientOptions levelOptions = Options(byLevel);
            // An Error sends at once and takes the waiting Warning with it, hence the count of 2.
            levelOptions.FlushImmediatelyAt = RemoteLogLevel.Error;
            using (LoggingClient client = new LoggingClient(levelOptions))
            {
                client.Log(RemoteLogLevel.Warning, "Feed", "slow", null, null, null, null);
                Thread.Sleep(100);
                Assert.Empty(byLevel.Requests);
                client.Log(RemoteLogLevel.Error, "Feed", "down", null, null, null, null);
                WaitFor(() => byLevel.Requests.Count == 1);
                Assert.Equal(2, byLevel.Requests[0].Count);
            }

            RecordingTransport byInterval = new RecordingTransport();
            LoggingClientOptions intervalOptions = Options(byInterval);
            // A 50 ms interval replaces the hour-long default from Options, so the one entry goes
            // out on the timer alone.
            intervalOptions.FlushInterval = TimeSpan.FromMilliseconds(50);
            using (LoggingClient client = new LoggingClient(intervalOptions))
            {
                Log(client, "quiet");
                WaitFor(() => byInterval.Requests.Count == 1);
            }
        }

        [Fact]
        public void Client_AsksForAFreshTokenAfter401AndResendsOnce()
        {
            List<bool> asked = new List<bool>();
            // Only the refreshed token is accepted; anything else gets a 401.
            RecordingTransport transport = new RecordingTransport((token, count) =>
                token == "fresh" ? LogSendResult.AcceptedCount(count) : LogSendResult.FromHttp(401, "expired", -1));
            LoggingClientOptions options = Options(transport);
            // Records whether each call forced a refresh, so the test can check that exactly one
            // forced call followed the 401.
            options.TokenSource = new DelegateLogTokenSource(forceRefresh =>
            {
                lock (asked) asked.Add(forceRefresh);
                return forceRefresh ? "fresh" : "stale";
            });
            using (LoggingClient client = new LoggingClient(options))
            {
                Log(client, "hello");
                Assert.True(client.Flush(Wait));
                Assert.Equal(1, client.GetStats().Sent);
                Assert.Equal(0, client.GetStats().FailedRequests);
            }

            // The first send uses the cached "stale" token, and after the 401 one forced refresh
            // gives "fresh"; the resend carries the same body, and no failure is counted.
            Assert.Equal(new[] { false, true }, asked);
            Assert.Equal(new[] { "stale", "fresh" }, transport.Requests.Select(request => request.Token));
            Assert.Equal(transport.Requests[0].Body, transport.Requests[1].Body);
        }

        [Fact]
        public void Client_SplitsARejectedBatchUntilTheBadEntryIsAloneAndDropsIt()
        {
            // Any batch that contains the "bad" entry is rejected with 400.
            RecordingTransport transport = new RecordingTransport((token, count, body) =>
                body.Contains("\"bad\"") ? LogSendResult.FromHttp(400, "entry is invalid", -1) : LogSendResult.AcceptedCount(count));
            using (LoggingClient client = new LoggingClient(Options(transport)))
            {
                foreach (string message in new[] { "m0", "m1", "bad", "m3", "m4" }) Log(client, message);
                Assert.True(client.Flush(Wait));

                LoggingClientStats stats = client.GetStats();
                Assert.Equal(4, stats.Sent);
                Assert.Equal(1, stats.RejectedByServer);
                Assert.Equal(0, stats.Pending);
                Assert.Equal("HTTP 400: entry is invalid", stats.LastError);
            }

            // The 5 are rejected and split into 2 and 3; the 2 are accepted, and the 3 are
            // rejected and split into the bad entry alone, which is dropped, and the remaining 2,
            // which are accepted.
            Assert.Equal(new[] { 5, 2, 3, 1, 2 }, transport.Requests.Select(request => request.Count));
        }

        [Fact]
        public void Client_KeepsTheEntriesAndBacksOffOnServerAndNetworkFailures()
        {
            // Two HTTP failures and a network failure come first, then every send succeeds.
            Queue<LogSendResult> failures = new Queue<LogSendResult>(new[]
            {
                LogSendResult.FromHttp(503, "down", -1),
                LogSendResult.FromHttp(429, null, -1),
                LogSendResult.NetworkFailure("ConnectFailure")
            });
            RecordingTransport transport = new RecordingTransport((token, count) =>
                failures.Count > 0 ? failures.Dequeue() : LogSendResult.AcceptedCount(count));
            List<string> reports = new List<string>();
            string token = null;
            LoggingClientOptions options = Options(transport);
            options.FlushInterval = TimeSpan.FromMilliseconds(10);
            options.InitialBackoff = TimeSpan.FromMilliseconds(100);
            // Only the first failure reaches Diagnostics in this run, as the reports check at the
            // end expects.
            options.Diagnostics = report => reports.Add(report);
            // No token until both entries wait, so they travel together; no Flush, which would skip a backoff.
            options.TokenSource = new DelegateLogTokenSource(forceRefresh => Volatile.Read(ref token));
            using (LoggingClient client = new LoggingClient(options))
            {
                Log(client, "first");
                Log(client, "second");
                // Written after both entries are queued, so the first attempt carries both.
                Volatile.Write(ref token, "token-1");
                WaitFor(() => client.GetStats().Sent == 2);

                LoggingClientStats stats = client.GetStats();
                Assert.Equal(2, stats.Sent);
                Assert.Equal(3, stats.FailedRequests);
                Assert.Equal("network failure: ConnectFailure", stats.LastError);
            }

            // Three failed attempts and the successful one, each with both entries: nothing is
            // dropped while failures last.
            Assert.Equal(4, transport.Requests.Count);
            Assert.All(transport.Requests, request => Assert.Equal(2, request.Count));
            for (int retry = 1; retry < 4; ++retry)
            {
                // 100, 200 and 400 ms, each spread by up to a fifth either way.
                long gap = transport.Requests[retry].AtMs - transport.Requests[retry - 1].AtMs;
                // For retries 1 to 3 the bound is 75, 150 and 300 ms, a little under the 80, 160
                // and 320 that 100, 200 and 400 ms less a fifth would give.
                Assert.True(gap >= 75 << (retry - 1), "retry " + retry + " came after " + gap + " ms");
            }
            // LastError holds the latest failure.
            Assert.Equal(new[] { "Remote logging: HTTP 503: down" }, reports);
        }

        [Fact]
        public void Client_DropsTheOldestEntriesPastTheBufferBound()
        {
            string token = null;
            RecordingTransport transport = new RecordingTransport();
            LoggingClientOptions options = Options(transport);
            // With no token nothing can be sent, so the buffer fills; past 3 entries the oldest
            // two, m0 and m1, are dropped.
            options.MaxBufferedEntries = 3;
            options.TokenSource = new DelegateLogTokenSource(forceRefresh => Volatile.Read(ref token));
            using (LoggingClient client = new LoggingClient(options))
            {
                for (int index = 0; index < 5; ++index) Log(client, "m" + index);
                WaitFor(() => client.GetStats().DroppedOverflow == 2);
                Assert.Equal(3, client.GetStats().Pending);
                Assert.Empty(transport.Requests);

                Volatile.Write(ref token, "late");
                Assert.True(client.Flush(Wait));
                // Enqueued counts all five, including the two dropped for overflow.
                Assert.Equal(5, client.GetStats().Enqueued);
            }

            Assert.Equal(new[] { "m2", "m3", "m4" }, transport.Messages());
        }

        [Fact]
        public void Client_CountsWhatTheServiceReportsAccepted()
        {
            int call = 0;
            RecordingTransport transport = new RecordingTransport((token, count) =>
                ++call == 1 ? LogSendResult.AcceptedCount(1) : LogSendResult.FromHttp(202, null, -1));
            LoggingClientOptions options = Options(transport);
            // Batches of at most 3 make the five entries go as 3 and then 2.
            options.MaxBatchSize = 3;
            using (LoggingClient client = new LoggingClient(options))
            {
                for (int index = 0; index < 5; ++index) Log(client, "m" + index);
                Assert.True(client.Flush(Wait));

                // One of the first three, as the service said, then both of a batch whose answer gave no count.
                Assert.Equal(3, client.GetStats().Sent);
                Assert.Equal(0, client.GetStats().Pending);
            }
        }

        [Fact]
        public void Client_GatesEntriesByLevelSwitchAndProviders()
        {
            RecordingTransport transport = new RecordingTransport();
            LoggingClientOptions options = Options(transport);
            // The minimum level can be changed on the client later; Trace stays below Debug.
            options.MinimumLevel = RemoteLogLevel.Warning;
            using (LoggingClient client = new LoggingClient(options))
            {
                Assert.False(client.IsLevelEnabled(RemoteLogLevel.Information));
                Assert.True(client.IsLevelEnabled(RemoteLogLevel.Warning));
                client.MinimumLevel = RemoteLogLevel.Debug;
                Assert.True(client.IsLevelEnabled(RemoteLogLevel.Debug));
                Assert.False(client.IsLevelEnabled(RemoteLogLevel.Trace));

                // While disabled, even Critical is refused and nothing is counted.
                client.Enabled = false;
                client.Log(RemoteLogLevel.Critical, "Feed", "ignored", null, null, null, null);
                Assert.False(client.IsLevelEnabled(RemoteLogLevel.Critical));
                client.Enabled = true;
                client.Log(RemoteLogLevel.Trace, "Feed", "ignored", null, null, null, null);
                // A value outside the enum is counted as DroppedInvalid; the Trace entry below the
                // minimum is not counted at all, so Enqueued is 1.
                client.Log((RemoteLogLevel)42, "Feed", "unknown level", null, null, null, null);
                client.Log(RemoteLogLevel.Error, "Feed", "kept", null, null, null, null);
                Assert.True(client.Flush(Wait));

                Assert.Equal(1, client.GetStats().Enqueued);
                Assert.Equal(1, client.GetStats().DroppedInvalid);
            }
            Assert.Equal(new[] { "kept" }, transport.Messages());

            bool on = false;
            LoggingClientOptions providers = Options(new RecordingTransport());
            // Providers are read on each check: the client is off until the flag flips, and then
            // only Error and above pass.
            providers.EnabledProvider = () => on;
            providers.MinimumLevelProvider = () => RemoteLogLevel.Error;
            using (LoggingClient client = new LoggingClient(providers))
            {
                Assert.False(client.IsLevelEnabled(RemoteLogLevel.Critical));
                on = true;
                Assert.True(client.IsLevelEnabled(RemoteLogLevel.Error));
                Assert.False(client.IsLevelEnabled(RemoteLogLevel.Warning));
            }

            LoggingClientOptions throwing = Options(new RecordingTransport());
            // A provider that throws makes every level count as disabled instead of propagating
            // the exception.
            throwing.MinimumLevelProvider = () => throw new InvalidOperationException();
            using (LoggingClient client = new LoggingClient(throwing))
            {
                Assert.False(client.IsLevelEnabled(RemoteLogLevel.Critical));
            }
        }

        [Fact]
        public void Client_ShutdownSendsWhatIsQueuedAndStopsTakingEntries()
        {
            RecordingTransport transport = new RecordingTransport();
            LoggingClient client = new LoggingClient(Options(transport));
            Log(client, "one");
            Log(client, "two");

            // Shutdown sends what is queued before returning true; afterwards entries are refused
            // and Enqueued stays at 2.
            Assert.True(client.Shutdown(Wait));
            Assert.Equal(new[] { "one", "two" }, transport.Messages());
            Log(client, "late");
            Assert.False(client.IsLevelEnabled(RemoteLogLevel.Critical));
            Assert.Equal(2, client.GetStats().Enqueued);
            client.Dispose();

            // Every send fails, so Shutdown gives up after 300 ms, returns false and leaves the
            // entry pending.
            RecordingTransport down = new RecordingTransport((token, count) => LogSendResult.NetworkFailure("ConnectFailure"));
            LoggingClient stuck = new LoggingClient(Options(down));
            Log(stuck, "lost");
            Assert.False(stuck.Shutdown(TimeSpan.FromMilliseconds(300)));
            Assert.Equal(1, stuck.GetStats().Pending);
        }

        /// <summary>
        /// A baseline that passes validation: a fixed token, an hour-long interval so the timer
        /// does not send during a test, no urgent level, and backoffs of 20 ms up to 1 s so retries
        /// stay quick.
        /// </summary>
        internal static LoggingClientOptions Options(ILogTransport transport)
        {
            return new LoggingClientOptions
            {
                ApplicationName = LogApplications.ProDesktopCSharp,
                ApiBaseUrl = "https://logs.test/",
                Transport = transport,
                TokenSource = new DelegateLogTokenSource(forceRefresh => "token-1"),
                FlushInterval = TimeSpan.FromHours(1),
                FlushImmediatelyAt = null,
                InitialBackoff = TimeSpan.FromMilliseconds(20),
                MaxBackoff = TimeSpan.FromSeconds(1)
            };
        }

        /// <summary>
        /// The three nulls and the null before them fill the optional parameters of Log that these
        /// tests do not use.
        /// </summary>
        private static void Log(LoggingClient client, string message)
        {
            client.Log(RemoteLogLevel.Information, "Test", message, null, null, null, null);
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 10 ms and fails the test once Wait has passed without the condition
            // coming true.
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed < Wait, "the condition did not come true in time");
                Thread.Sleep(10);
            }
        }
    }

    /// <summary>
    /// A transport of the test's own: records each request and answers from the given rule, by default that every
    /// entry was accepted.
    /// </summary>
    internal sealed class RecordingTransport : ILogTransport
    {
        /// <summary>
        /// The rule takes the token, the entry count and the body; the shorter constructors wrap
        /// simpler rules into this form.
        /// </summary>
        private readonly Func<string, int, string, LogSendResult> _answer;
        /// <summary>
        /// Timestamps each request, which the backoff test uses to measure the gaps between
        /// retries.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Post runs on the client's sending thread while the test reads Requests, so both take
        /// this lock.
        /// </summary>
        private readonly List<Request> _requests = new List<Request>();

        public RecordingTransport()
            : this((token, count) => LogSendResult.AcceptedCount(count))
        {
        }

        public RecordingTransport(Func<string, int, LogSendResult> answer)
            : this((token, count, body) => answer(token, count))
        {
        }

        public RecordingTransport(Func<string, int, string, LogSendResult> answer)
        {
            _answer = answer;
        }

        /// <summary>The requests so far, in the order they came.</summary>
        public List<Request> Requests
        {
            // Returns a copy, so callers can enumerate it while more requests arrive.
            get { lock (_requests) return _requests.ToList(); }
        }

        /// <summary>The messages of every entry in a request that was answered with success.</summary>
        public List<string> Messages()
        {
            // Only successful requests count, so entries of a rejected or failed batch that is
            // later resent are not counted twice.
            return Requests.Where(request => request.Result.IsSuccess)
                .SelectMany(request => JArray.Parse(request.Body).Select(entry => (string)entry["message"]))
                .ToList();
        }

        public LogSendResult Post(string url, string bearerToken, string jsonBody)
        {
            // The count comes from the body, so a rule can report exactly that many entries
            // accepted.
            int count = JArray.Parse(jsonBody).Count;
            // The answer is computed outside the lock, and the request is recorded with the result
            // it received.
            LogSendResult result = _answer(bearerToken, count, jsonBody);
            lock (_requests) _requests.Add(new Request(url, bearerToken, jsonBody, count, _clock.ElapsedMilliseconds, result));
            return result;
        }

        /// <summary>One recorded request.</summary>
        internal sealed record Request(string Url, string Token, string Body, int Count, long AtMs, LogSendResult Result);
    }
}
