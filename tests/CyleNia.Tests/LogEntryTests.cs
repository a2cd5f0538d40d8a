using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using CyleNia.RemoteLogging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyleNia.Tests
{
    /// <summary>
    /// What goes into an entry: shaping and size caps, redaction, exception shape, scopes, known names and the logger
    /// facade.
    /// </summary>
    public class LogEntryTests
    {
        private static readonly DateTime Clock = new DateTime(2024, 5, 6, 7, 8, 9, 123, DateTimeKind.Utc);

        [Fact]
        public void Builder_ShapesAnEntryFromTheCallTheProvidersAndTheScope()
        {
            LogEntryBuilder builder = Builder(() => " WebSocket ", () => "ACME");
            PreparedEntry prepared = builder.Build(RemoteLogLevel.Warning, " ", "Order rejected", null,
                new { orderId = 42, password = "hunter2", day = DayOfWeek.Friday }, "Orders.cs:12",
                new[] { "orders", "bad tag!", " ", new string('t', 100) });
            JObject entry = Parse(prepared.Json);

            Assert.Equal(Encoding.UTF8.GetByteCount(prepared.Json), prepared.Bytes);
            Assert.Equal("2024-05-06T07:08:09.123Z", (string)entry["timestamp"]);
            Assert.Equal("Warning", (string)entry["logLevel"]);
            Assert.Equal("Order rejected", (string)entry["message"]);
            Assert.Equal("pro-desktop-csharp", (string)entry["applicationName"]);
            Assert.Equal("5.1.0", (string)entry["applicationVersion"]);
            Assert.Equal("App.Default", (string)entry["source"]);
            Assert.Equal("Orders.cs:12", (string)entry["sourceLocation"]);
            Assert.Equal("websocket", (string)entry["connectionType"]);
            Assert.Equal("ACME", (string)entry["broker"]);
            Assert.Null(entry["correlationId"]);
            Assert.Equal(new[] { "orders", "bad_tag_", new string('t', 64) }, entry["tags"].Values<string>());
            AssertJson("{\"orderId\":42,\"password\":\"[REDACTED]\",\"day\":\"Friday\"}", entry["context"]);

            using (LogScope.Begin("op-7", "tcpip", "Other"))
            {
                JObject scoped = JObject.Parse(builder.Build(RemoteLogLevel.Error, "Feed", "m", null, null, null, null).Json);
                Assert.Equal("tcpIp", (string)scoped["connectionType"]);
                Assert.Equal("Other", (string)scoped["broker"]);
                Assert.Equal("op-7", (string)scoped["correlationId"]);
                Assert.Equal("Feed", (string)scoped["source"]);
            }

            JObject unknown = JObject.Parse(Builder(() => "carrier pigeon", null).Build(RemoteLogLevel.Error, null, "m", null, null, null, null).Json);
            Assert.Null(unknown["connectionType"]);
            Assert.Null(unknown["broker"]);
            Assert.Null(Builder(null, null).Build((RemoteLogLevel)42, null, "m", null, null, null, null));
        }

        [Fact]
        public void Builder_CapsTagsByCountAndTotalLength()
        {
            IEnumerable<string> many = Enumerable.Range(0, 25).Select(index => "t" + index);
            Assert.Equal(20, Message(null, many.ToArray())["tags"].Count());

            string[] long64 = Enumerable.Repeat(new string('a', 64), 5).ToArray();
            Assert.Equal(3, Message(null, long64)["tags"].Count());
        }

        [Fact]
        public void Builder_MessageFallsBackToTheExceptionAndIsScrubbedAndCapped()
        {
            Assert.Equal("boom", (string)Message(null, null, new InvalidOperationException("boom"))["message"]);
            Assert.Equal("TimeoutException", (string)Message(" ", null, new TimeoutException(""))["message"]);
            Assert.Equal("(no message)", (string)Message(null, null)["message"]);
            Assert.Equal("retry with token=[REDACTED]", (string)Message("retry with token=abc123", null)["message"]);

            string capped = (string)Message(new string('m', 70_000), null)["message"];
            Assert.Equal(LogEntryBuilder.MaxMessageChars, capped.Length);
            Assert.EndsWith("... [truncated]", capped);
        }

        [Fact]
        public void Builder_KeepsTheContextWithinItsCaps()
        {
            AssertJson("{\"value\":42}", Context(42));
            Assert.Equal("2024-02-01", (string)Context(new { day = "2024-02-01" })["day"]);
            Assert.Equal("context omitted: context is larger than 120000 characters",
                (string)Context(new { text = new string('x', 130_000) })["sdkNote"]);

            Dictionary<string, object> deep = new Dictionary<string, object>();
            Dictionary<string, object> level = deep;
            for (int index = 0; index < 30; ++index)
            {
                Dictionary<string, object> next = new Dictionary<string, object>();
                level["child"] = next;
                level = next;
            }
            Assert.Equal("context omitted: context is nested more than 24 levels deep", (string)Context(deep)["sdkNote"]);

            JObject partial = Context(new Throwing());
            Assert.Equal("kept", (string)partial["Fine"]);
            Assert.Equal(3, (int)partial["After"]);
        }

        [Fact]
        public void Builder_ShedsTheContextThenTheExceptionDetailToFitTheEntryCap()
        {
            // Three bytes a character: 300,000 bytes of context, under the character cap but over the entry cap.
            JObject entry = Message("big", null, null, new { text = new string('€', 100_000) });
            Assert.Equal("context omitted: entry exceeded the size limit", (string)entry["context"]["sdkNote"]);

            Exception[] inner = Enumerable.Range(0, 20).Select(index => new Exception(new string('€', 4000))).ToArray();
            JObject condensed = (JObject)Message("big", null, new AggregateException("many", inner))["exception"];
            Assert.Equal("System.AggregateException", (string)condensed["type"]);
            Assert.Equal("exception details omitted: entry exceeded the size limit", (string)condensed["sdkNote"]);
            Assert.Null(condensed["innerExceptions"]);
        }

        [Fact]
        public void Redactor_MasksSecretKeysAndKeepsTheLastFourOfCardKeys()
        {
            LogRedactor redactor = new LogRedactor(new[] { "internal-ref" }, null);
            JObject context = JObject.Parse(@"{
                ""user"": ""ann"", ""Password"": ""p"", ""api_key"": ""k"", ""pin"": ""1234"", ""spinner"": ""on"",
                ""cardNumber"": ""4111-1111-1111-1111"", ""pan"": ""123"", ""iban"": null, ""cardToken"": ""tok_123456"",
                ""nested"": [ { ""refresh_token"": ""r"" }, { ""debugInfo"": ""Bearer abcdefghijkl"" } ],
                ""InternalRef"": ""x"" }");

            JObject redacted = (JObject)redactor.RedactContext(context);

            AssertJson(@"{
                ""user"": ""ann"", ""Password"": ""[REDACTED]"", ""api_key"": ""[REDACTED]"", ""pin"": ""[REDACTED]"",
                ""spinner"": ""on"", ""cardNumber"": ""***************1111"", ""pan"": ""[REDACTED]"", ""iban"": null,
                ""cardToken"": ""[REDACTED]"",
                ""nested"": [ { ""refresh_token"": ""[REDACTED]"" }, { ""debugInfo"": ""Bearer [REDACTED]"" } ],
                ""InternalRef"": ""[REDACTED]"" }", redacted);
            Assert.True(redactor.IsSensitiveKey("X-Auth-Token"));
            Assert.True(LogRedactor.Default.IsSensitiveKey("CVV"));
            Assert.False(LogRedactor.Default.IsSensitiveKey("company"));
            Assert.False(LogRedactor.Default.IsSensitiveKey("internal-ref"));

            LogRedactor hooked = new LogRedactor(null, token => { token["hooked"] = true; return token; });
            Assert.True((bool)hooked.RedactContext(new JObject())["hooked"]);
            LogRedactor failing = new LogRedactor(null, token => throw new InvalidOperationException());
            AssertJson("{\"redactionFailed\":true}", failing.RedactContext(new JObject { ["a"] = 1 }));
        }

        [Fact]
        public void Redactor_ScrubsSecretShapedText()
        {
            LogRedactor redactor = LogRedactor.Default;
            Assert.Equal("jwt [REDACTED] end", redactor.ScrubText("jwt eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiIxMjM0NTY3ODkwIn0.c2lnbmF0dXJl end"));
            Assert.Equal("sent Bearer [REDACTED]", redactor.ScrubText("sent Bearer abcdefghijklmnop"));
            Assert.Equal("Authorization: [REDACTED]\nnext line", redactor.ScrubText("Authorization: Basic dXNlcjpwYXNz\nnext line"));
            Assert.Equal("xauthorization: kept", redactor.ScrubText("xauthorization: kept"));
            Assert.Equal("db.password: [REDACTED], user=ann", redactor.ScrubText("db.password: s3cret, user=ann"));
            Assert.Equal("api_key=[REDACTED]", redactor.ScrubText("api_key=\"two words\""));
            Assert.Equal("password=[REDACTED]", redactor.ScrubText(redactor.ScrubText("password=hunter2")));
            Assert.Equal("ssn [REDACTED]", redactor.ScrubText("ssn 123-45-6789"));
            Assert.Equal("card [REDACTED].", redactor.ScrubText("card 4111 1111 1111 1111."));
            Assert.Equal("order 4111 1111 1111 1112", redactor.ScrubText("order 4111 1111 1111 1112"));
            Assert.Null(redactor.ScrubText(null));
        }

        [Fact]
        public void ExceptionShape_DescribesTheChainAndItsStack()
        {
            Exception thrown;
            try
            {
                throw new InvalidOperationException("outer token=abc123", new ArgumentException("inner"));
            }
            catch (Exception caught)
            {
                thrown = caught;
            }

            JObject shape = ExceptionShape.From(thrown, LogRedactor.Default.ScrubText);
            Assert.Equal("System.InvalidOperationException", (string)shape["type"]);
            Assert.Equal("outer token=[REDACTED]", (string)shape["message"]);
            Assert.Contains("ExceptionShape_DescribesTheChainAndItsStack", (string)shape["stackTrace"][0]);
            Assert.Equal(thrown.HResult, (int)shape["hResult"]);
            Assert.Equal("System.ArgumentException", (string)shape["innerException"]["type"]);
            Assert.Equal("outer token=abc123", (string)ExceptionShape.From(thrown)["message"]);
            Assert.Null(ExceptionShape.From(null));

            JObject aggregate = ExceptionShape.From(new AggregateException(new Exception("a"), new Exception("b")));
            Assert.Equal(new[] { "a", "b" }, aggregate["innerExceptions"].Select(inner => (string)inner["message"]));

            Exception chain = new Exception("level 10");
            for (int level = 9; level >= 0; --level) chain = new Exception("level " + level, chain);
            JToken deepest = ExceptionShape.From(chain);
            for (int level = 0; level < 8; ++level) deepest = deepest["innerException"];
            Assert.Equal("level 8", (string)deepest["message"]);
            Assert.True((bool)deepest["innerExceptionsOmitted"]);

            string message = (string)ExceptionShape.From(new Exception(new string('e', 4100)))["message"];
            Assert.EndsWith("e... [truncated 100 chars]", message);
        }

        [Fact]
        public void ExceptionShape_IsUsedForExceptionsInsideAContext()
        {
            JObject context = Context(new { failure = new TimeoutException("slow, password=hunter2") });

            Assert.Equal("System.TimeoutException", (string)context["failure"]["type"]);
            Assert.Equal("slow, password=[REDACTED]", (string)context["failure"]["message"]);
        }

        [Fact]
        public void Scope_NestedScopesInheritWhatTheyOmit()
        {
            Assert.Null(LogScope.CurrentCorrelationId);
            using (LogScope.Begin("op-1", "WEBSOCKET", " ACME "))
            {
                AssertScope("op-1", "websocket", "ACME");
                using (LogScope.Begin(connectionType: "polling"))
                {
                    AssertScope("op-1", "polling", "ACME");
                }
                LogScope inner = LogScope.Begin(" ", "carrier pigeon", "Other");
                AssertScope("op-1", "websocket", "Other");
                inner.Dispose();
                inner.Dispose();
                AssertScope("op-1", "websocket", "ACME");
            }
            AssertScope(null, null, null);

            using (LogScope.Begin())
            {
                Assert.Matches("^[0-9a-f]{32}$", LogScope.CurrentCorrelationId);
            }
        }

        [Fact]
        public void KnownNames_CanonicalizeIgnoringCaseAndSpace()
        {
            Assert.Equal("pro-desktop-react", LogApplications.Canonicalize(" PRO-Desktop-React "));
            Assert.True(LogApplications.IsApproved("webscanner-mobile-react"));
            Assert.False(LogApplications.IsApproved("ti_client"));
            Assert.Null(LogApplications.Canonicalize(null));
            Assert.Equal("tcpIp", LogConnectionTypes.Canonicalize("TCPIP"));
            Assert.Null(LogConnectionTypes.Canonicalize("tcp"));
        }

        [Fact]
        public void Facade_LogsAtEachLevelWithTheCallersFileAndLineAndTags()
        {
            RecordingTransport transport = new RecordingTransport();
            LoggingClientOptions options = RemoteLoggingTests.Options(transport);
            options.MinimumLevel = RemoteLogLevel.Information;
            int line;
            using (LoggingClient client = new LoggingClient(options))
            {
                IRemoteLogger logger = client.CreateLogger("Facade").WithTags("ui");
                logger.Debug("hidden");
                logger.Error("failed", new TimeoutException("slow")); line = Line();
                logger.WithTags("extra").Critical("down", new { node = 3 });
                logger.Trace("hidden", new Exception());
                Assert.True(client.Flush(TimeSpan.FromSeconds(5)));
            }

            JArray entries = new JArray(transport.Requests.SelectMany(request => JArray.Parse(request.Body)));
            Assert.Equal(2, entries.Count);
            Assert.Equal("Error", (string)entries[0]["logLevel"]);
            Assert.Equal("LogEntryTests.cs:" + line, (string)entries[0]["sourceLocation"]);
            Assert.Equal("System.TimeoutException", (string)entries[0]["exception"]["type"]);
            Assert.Equal(new[] { "ui" }, entries[0]["tags"].Values<string>());
            Assert.Equal("Critical", (string)entries[1]["logLevel"]);
            Assert.Equal(new[] { "ui", "extra" }, entries[1]["tags"].Values<string>());
            Assert.Equal(3, (int)entries[1]["context"]["node"]);

            Assert.Equal("Main.cs:42", RemoteLoggerExtensions.FormatLocation(@"C:\src\App\Main.cs", 42));
            Assert.Equal("Main.cs", RemoteLoggerExtensions.FormatLocation("/src/Main.cs", 0));
            Assert.Null(RemoteLoggerExtensions.FormatLocation("/src/", 3));
            Assert.Null(RemoteLoggerExtensions.FormatLocation(null, 3));

            Assert.False(NullRemoteLogger.Instance.IsEnabled(RemoteLogLevel.Critical));
            Assert.Same(NullRemoteLogger.Instance, NullRemoteLogger.Instance.WithTags("a"));
            NullRemoteLogger.Instance.Critical("nothing happens");
            ((IRemoteLogger)null).Critical("nothing happens");
            Assert.Equal("Information", RemoteLogLevels.ToWire(RemoteLogLevel.Information));
            Assert.Null(RemoteLogLevels.ToWire((RemoteLogLevel)42));
        }

        private static LogEntryBuilder Builder(Func<string> connectionType, Func<string> broker)
        {
            return new LogEntryBuilder(LogApplications.ProDesktopCSharp, "5.1.0", "App.Default", LogRedactor.Default,
                () => Clock, connectionType, broker);
        }

        private static JObject Message(string message, IList<string> tags, Exception exception = null, object context = null)
        {
            PreparedEntry prepared = Builder(null, null).Build(RemoteLogLevel.Error, "Test", message, exception, context, null, tags);
            return Parse(prepared.Json);
        }

        /// <summary>Reads an entry keeping its date strings as strings.</summary>
        internal static JObject Parse(string json)
        {
            return JsonConvert.DeserializeObject<JObject>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }

        private static JObject Context(object context)
        {
            return (JObject)Message("m", null, null, context)["context"];
        }

        private static void AssertJson(string expected, JToken actual)
        {
            Assert.Equal(JToken.Parse(expected).ToString(Formatting.None), actual.ToString(Formatting.None));
        }

        private static void AssertScope(string correlationId, string connectionType, string broker)
        {
            Assert.Equal(correlationId, LogScope.CurrentCorrelationId);
            Assert.Equal(connectionType, LogScope.CurrentConnectionType);
            Assert.Equal(broker, LogScope.CurrentBroker);
        }

        private static int Line([CallerLineNumber] int line = 0)
        {
            return line;
        }

        /// <summary>A context object with one getter that throws between two that work.</summary>
        private sealed class Throwing
        {
            public string Fine => "kept";

            public string Broken => throw new InvalidOperationException("getter failed");

            public int After => 3;
        }
    }
}
