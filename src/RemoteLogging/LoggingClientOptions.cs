using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace CyleNia.RemoteLogging
{
    /// <summary>
    /// Everything chosen when the logging client starts.  Anything left unset gets a default,
    /// so the simplest start is <code>RemoteLog.Start(new LoggingClientOptions { ApplicationName = "ti_client", TokenSource = tokens });</code>
    /// </summary>
    public sealed class LoggingClientOptions
    {
        /// <summary>Approved application name.  Required.  See <see cref="LogApplications"/>.</summary>
        public string ApplicationName { get; set; }

        /// <summary>Sent on every entry, so a problem can be tied to the release it worked in.</summary>
        public string ApplicationVersion { get; set; }

        /// <summary>Host of the logging service.  Must be https, except that http on a local address is allowed for testing.</summary>
        public string ApiBaseUrl { get; set; } = "https://api.logging.example";

        /// <summary>How entries reach the network.  Leave unset to use the built-in HTTP transport.</summary>
        public ILogTransport Transport { get; set; }

        /// <summary>Tokens.  Required.</summary>
        public ILogTokenSource TokenSource { get; set; }

        /// <summary>The logger's level for this process.  <see cref="MinimumLevelProvider"/> takes precedence when set.</summary>
        public RemoteLogLevel MinimumLevel { get; set; } = RemoteLogLevel.Information;

        /// <summary>Read each time an entry is checked, in place of <see cref="MinimumLevel"/>.  Optional.</summary>
        public Func<RemoteLogLevel> MinimumLevelProvider { get; set; }

        /// <summary>Checked per entry, together with <see cref="LoggingClient.Enabled"/>, when logging should follow a live setting.  Optional.</summary>
        public Func<bool> EnabledProvider { get; set; }

        /// <summary>
        /// Entries at this level or higher tell the background thread to send without waiting for the next interval.
        /// Default is Error.  Null means never — entries go when the interval passes or the buffer fills.
        /// An event is not dropped because its level is below the default.
        /// </summary>
        public RemoteLogLevel? FlushImmediatelyAt { get; set; } = RemoteLogLevel.Error;

        /// <summary>How long the background thread sleeps between looking at the queue when nothing else wakes it.  Default 5 seconds.</summary>
        public TimeSpan FlushInterval { get; set; } = TimeSpan.FromSeconds(5);

        /// <summary>Once this many entries are waiting, the background thread is told to send without waiting for the next interval.  Default 50.</summary>
        public int FlushThreshold { get; set; } = 50;

        /// <summary>Largest number of entries sent in one request.  Default 100.  Larger values are clamped to 100.</summary>
        public int MaxBatchSize { get; set; } = 100;

        /// <summary>Largest serialized request body.  Default 1,000,000 bytes.</summary>
        public int MaxBatchBytes { get; set; } = 1000000;

        /// <summary>
        /// Most entries kept while the server or the network cannot be reached.  Default 2000.
        /// When this is reached the oldest entries are the ones that go first.  There is no on-disk spool.
        /// </summary>
        public int MaxBufferedEntries { get; set; } = 2000;

        /// <summary>Most bytes (approximate, as serialized) kept while the server or the network cannot be reached.  Default 8 MB.</summary>
        public long MaxBufferedBytes { get; set; } = 8 * 1000 * 1000;

        /// <summary>How long to wait after the first failure before retrying.  Default 2 seconds.</summary>
        public TimeSpan InitialBackoff { get; set; } = TimeSpan.FromSeconds(2);

        /// <summary>Longest wait between retries.  Default 60 seconds.</summary>
        public TimeSpan MaxBackoff { get; set; } = TimeSpan.FromSeconds(60);

        /// <summary>Time allowed for one request by the built-in transport.  Default 15 seconds.</summary>
        public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Longest time <see cref="LoggingClient.Dispose"/> waits for a final send.
        /// Default 3 seconds.  Zero means do not wait at all; whatever has not been sent then is lost.
        /// </summary>
        public TimeSpan ShutdownTimeout { get; set; } = TimeSpan.FromSeconds(3);

        /// <summary>Extra argument names treated as secrets, in addition to the built-in list.</summary>
        public IList<string> AdditionalSensitiveKeys { get; } = new List<string>();

        /// <summary>
        /// Your own rule for what must be removed from a context object.  Optional.
        /// </summary>
        public Func<JToken, JToken> ContextRedactor { get; set; }

        /// <summary>
        /// Where problems sending are reported, at most once a minute.  Called on the background thread.  It must not call back
        /// into this logging client.  Optional.
        /// </summary>
        public Action<string> Diagnostics { get; set; }

        /// <summary>Default source stamped on loggers created by this client.  Optional.</summary>
        public string DefaultSource { get; set; }

        /// <summary>Connection value per entry, e.g. "tcp" or "websocket".  Optional.</summary>
        public Func<string> ConnectionTypeProvider { get; set; }

        /// <summary>
        /// Broker value per entry.  Optional.
        /// </summary>
        public Func<string> BrokerProvider { get; set; }

        /// <summary>User agent sent by the built-in transport.  Defaults to the application name and version.  Ignored when <see cref="Transport"/> is set.</summary>
        public string UserAgent { get; set; }

        /// <summary>UTC time source.  Overridden only in tests.  Optional.</summary>
        public Func<DateTime> UtcNow { get; set; }

        public LoggingClientOptions()
        {
        }
    }
}
