using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleNia.RemoteLogging
{
    /// <summary>
    /// Sends a process's events to the logging service.
    /// 
    /// This is the internal engine.  To use it from your own client or server, call <see cref="RemoteLog.Start"/> once when
    /// your process starts, log through <see cref="RemoteLog.GetLogger"/>, and call <see cref="RemoteLog.Shutdown"/> when the
    /// process stops.
    /// 
    /// Logging must never break the program being logged.  Logging a message cannot throw, block for long, or change the
    /// behaviour of the caller.  Every public method on this class honours that, including <see cref="Log"/>,
    /// <see cref="IsLevelEnabled"/>, <see cref="Flush"/> and the delegates supplied in the options.
    /// </summary>
    public sealed class LoggingClient : IDisposable
    {
        #region Fields
        private const string BatchPath = "/data/v1/logging/batch";

        // How often a delivery problem may be reported through the diagnostics delegate.  One line a minute is enough to know
        // that logging is not working.
        private const long ReportIntervalMs = 60000;

        // One pass never drops more than this many entries relying on per-entry rejections, so an unexpected server response
        // that rejects every request cannot drain the whole buffer.
        private const int MaxRejectedEntriesPerPass = 20;

        // True on the single background thread that posts logs.  That thread must never create LogEntry objects of its own,
        // or logging one failure could log that failure again.
        [ThreadStatic]
        private static bool t_inSender;

        // Everything below is written before the sender thread is started and never changes afterwards, so it is safe to read
        // from any thread without taking a lock.
        private readonly string _applicationName;
        private readonly string _batchUrl;
        private readonly ILogTokenSource _tokenSource;
        private readonly ILogTransport _transport;
        private readonly LogRedactor _redactor;
        private readonly LogEntryBuilder _builder;
        private readonly Func<bool> _enabledProvider;
        private readonly Func<RemoteLogLevel> _minimumLevelProvider;
        private readonly Action<string> _diagnostics;
        private readonly RemoteLogLevel? _flushImmediatelyAt;
        private readonly int _flushThreshold;
        private readonly int _maxBatchSize;
        private readonly int _maxBatchBytes;
        private readonly int _maxBufferedEntries;
        private readonly long _maxBufferedBytes;
        private readonly TimeSpan _flushInterval;
        private readonly TimeSpan _initialBackoff;
        private readonly TimeSpan _maxBackoff;
        private readonly TimeSpan _shutdownTimeout;
        private readonly Thread _sender;

        // The queue and everything that has to be consistent with it are guarded by this lock.
        private readonly object _gate = new object();
        private readonly LinkedList<PreparedEntry> _queue = new LinkedList<PreparedEntry>();
        private long _queuedBytes;
        private int _inFlight;
        private bool _stopRequested;
        private bool _senderExited;
        private long _finalDeadlineMs;

        // These must stay readable when the lock cannot be taken, so they are volatile rather than lock-guarded.
        private volatile bool _enabled = true;
        private volatile bool _closed;
        private volatile int _minimumLevel;
        private int _flushRequested;

        // Wakes the sender thread early, for a flush, a shutdown, an urgent entry or a full buffer.  Missing it would make
        // Flush wait up to a whole FlushInterval for no reason.
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);

        // Backoff state is only written by the sender thread.
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly Random _random = new Random();
        private int _consecutiveFailures;
        private long _retryNotBeforeMs;
        // The service's accepted count for the request just delivered, or -1 when its answer did not say.
        private int _lastAccepted;
        /// <summary>
        /// Starts one interval plus a millisecond in the past, so the first failure is reported
        /// even when it happens at clock zero.
        /// </summary>
        private long _lastReportAtMs = -(ReportIntervalMs + 1);

        // Counters.
        private long _enqueued;
        private long _sent;
        private long _droppedOverflow;
        private long _droppedInvalid;
        private long _rejectedByServer;
        private long _failedRequests;
        private string _lastError;
        #endregion

        #region Construction
        /// <summary>
        /// Creates the logger and starts its background thread.  Does nothing that can throw except validate that the options
        /// are good enough to send with.
        /// </summary>
        public LoggingClient(LoggingClientOptions options)
        {
            if (options == null) throw new ArgumentNullException("options");
            // Canonicalize returns null for a name that is not approved, and the client refuses to
            // start rather than send under an unknown name.
            string application = LogApplications.Canonicalize(options.ApplicationName);
            if (application == null)
                throw new ArgumentException("ApplicationName must be one of the approved names in LogApplications.", "options");
            if (options.TokenSource == null)
                throw new ArgumentException("TokenSource is required.", "options");
            // A null base URL becomes empty, which fails TryCreate and throws below instead of
            // throwing a NullReferenceException.
            string baseUrl = (options.ApiBaseUrl ?? String.Empty).Trim().TrimEnd('/');
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri parsed) || !HttpLogTransport.IsSafeEndpoint(parsed))
                throw new ArgumentException("ApiBaseUrl must be an https address (http is allowed only on this computer).", "options");

            _applicationName = application;
            _batchUrl = baseUrl + BatchPath;
            _tokenSource = options.TokenSource;
            _enabledProvider = options.EnabledProvider;
            _minimumLevelProvider = options.MinimumLevelProvider;
            _diagnostics = options.Diagnostics;
            _flushImmediatelyAt = options.FlushImmediatelyAt;
            // Stored as an int so the volatile field can be read without the lock; the
            // MinimumLevel property casts it back.
            _minimumLevel = (int)options.MinimumLevel;

            _flushInterval = Clamp(options.FlushInterval, TimeSpan.FromMilliseconds(10), TimeSpan.FromHours(1));
            _initialBackoff = Clamp(options.InitialBackoff, TimeSpan.FromMilliseconds(1), TimeSpan.FromMinutes(10));
            // The lower bound is the clamped initial backoff, so MaxBackoff can never come out
            // shorter than InitialBackoff.
            _maxBackoff = Clamp(options.MaxBackoff, _initialBackoff, TimeSpan.FromHours(1));
            _shutdownTimeout = Clamp(options.ShutdownTimeout, TimeSpan.Zero, TimeSpan.FromMinutes(1));
            TimeSpan requestTimeout = Clamp(options.RequestTimeout, TimeSpan.FromSeconds(1), TimeSpan.FromMinutes(2));

            _maxBatchSize = Clamp(options.MaxBatchSize, 1, 100);
            _maxBatchBytes = Clamp(options.MaxBatchBytes, 1000, 20000000);
            _maxBufferedEntries = Clamp(options.MaxBufferedEntries, 1, 100000);
            _maxBufferedBytes = ClampLong(options.MaxBufferedBytes, 1000, 200000000);
            // Clamped after the buffer limit, so a threshold above the buffer size cannot be set,
            // because then it could never be reached.
            _flushThreshold = Clamp(options.FlushThreshold, 1, _maxBufferedEntries);

            _redactor = new LogRedactor(options.AdditionalSensitiveKeys, options.ContextRedactor);
            Func<DateTime> clock = options.UtcNow;
            if (clock == null) clock = () => DateTime.UtcNow;
            _builder = new LogEntryBuilder(application, options.ApplicationVersion, options.DefaultSource, _redactor, clock,
                options.ConnectionTypeProvider, options.BrokerProvider);
            // The user agent and the request timeout apply only to the built-in transport; a
            // supplied transport ignores both.
            _transport = options.Transport ?? new HttpLogTransport(UserAgentFor(options, application), requestTimeout);

            // The thread starts last, after every readonly field is assigned, which is what lets
            // the sender read them without a lock.
            _sender = new Thread(RunSender);
            // A background thread does not keep the process alive if Shutdown is never called,
            // though queued entries are then lost.
            _sender.IsBackground = true;
            _sender.Name = "Remote Log Sender";
            _sender.Start();
        }

        private static string UserAgentFor(LoggingClientOptions options, string application)
        {
            if (!String.IsNullOrWhiteSpace(options.UserAgent)) return options.UserAgent;
            if (!String.IsNullOrWhiteSpace(options.ApplicationVersion)) return application + "/" + options.ApplicationVersion.Trim();
            return application;
        }
        #endregion

        #region Properties
        /// <summary>The approved name entries carry.</summary>
        public string ApplicationName { get { return _applicationName; } }

        /// <summary>
        /// Turns sending on or off.
        ///
        /// Setting this to false stops new entries from being accepted at the call site, so no per-message work is done at all.
        /// Entries already accepted are still sent.  <see cref="LoggingClientOptions.EnabledProvider"/> is checked as well when set.
        /// </summary>
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }

        /// <summary>The level entries must be at least to be sent.  <see cref="LoggingClientOptions.MinimumLevelProvider"/> takes precedence when set.</summary>
        public RemoteLogLevel MinimumLevel { get { return (RemoteLogLevel)_minimumLevel; } set { _minimumLevel = (int)value; } }
        #endregion

        #region Methods
        /// <summary>Returns a logger stamped with one source name.</summary>
        public RemoteLogger CreateLogger(string source)
        {
            // The provider always returns this instance, so unlike RemoteLog.GetLogger the logger
            // does not follow a restarted client.
            return new RemoteLogger(() => this, source, null);
        }

        /// <summary>
        /// Whether an entry at this level would be accepted.  Cheap, allocates nothing, and never throws, so a caller can guard
        /// expensive message or context construction with it.
        /// </summary>
        public bool IsLevelEnabled(RemoteLogLevel level)
        {
            try
            {
                // The cheap volatile checks come first, so a disabled or closed client never calls
                // the user delegates.
                if (_closed || !_enabled) return false;
                Func<bool> provider = _enabledProvider;
                if (provider != null && !provider()) return false;
                Func<RemoteLogLevel> minimumProvider = _minimumLevelProvider;
                RemoteLogLevel minimum = minimumProvider != null ? minimumProvider() : (RemoteLogLevel)_minimumLevel;
                return level >= minimum;
            }
            catch (Exception)
            {
                // A delegate that throws counts as "not enabled", so a faulty provider silences
                // logging rather than reaching the caller.
                return false;
            }
        }

        /// <summary>
        /// Accepts an entry for sending.  Returns as soon as the entry is shaped and queued; never blocks on the network.
        /// Never throws.
        /// </summary>
        public void Log(RemoteLogLevel level, string source, string message, Exception exception, object context, string sourceLocation, IList<string> tags)
        {
            try
            {
                // Entries from the sender thread are ignored, so a failure while sending can never
                // queue another entry about itself.
                if (t_inSender) return;
                if (!IsLevelEnabled(level)) return;

                PreparedEntry entry = _builder.Build(level, source, message, exception, context, sourceLocation, tags);
                if (entry == null)
                {
                    Interlocked.Increment(ref _droppedInvalid);
                    return;
                }
                Enqueue(entry);
            }
            catch (Exception)
            {
                // An entry that cannot be shaped is dropped.  It is never allowed to reach the caller.
            }
        }

        /// <summary>
        /// Waits, at most for the given timeout, until every entry accepted before this call has been delivered or given up on.
        /// Returns false when the timeout passes or when called from this logging client's own sending code.
        /// </summary>
        public bool Flush(TimeSpan timeout)
        {
            try
            {
                if (t_inSender) return false;
                // An infinite or very large timeout is capped at ten minutes, and a negative one
                // means do not wait.
                long waitMs = ToMilliseconds(timeout, 600000);
                // Makes the next Cycle skip the backoff wait, so a flush tries at once even after
                // recent failures.
                Interlocked.Exchange(ref _flushRequested, 1);
                _wake.Set();
                long deadline = _clock.ElapsedMilliseconds + waitMs;
                lock (_gate)
                {
                    // In-flight entries count as pending until they are resolved or put back, so
                    // Flush does not return while a request is still out.
                    while (_queue.Count > 0 || _inFlight > 0)
                    {
                        long remaining = deadline - _clock.ElapsedMilliseconds;
                        if (remaining <= 0) return false;
                        // Requeue, Resolve, and trimming pulse the gate, so this wait wakes when
                        // the count changes rather than only at the timeout.
                        Monitor.Wait(_gate, unchecked((int)remaining));
                    }
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Final flush at process end.  Sends what can be sent within the timeout, then stops the background thread.  Returns
        /// false when the timeout passed or something could not be delivered.  Further use of this logging client is ignored.
        /// </summary>
        public bool Shutdown(TimeSpan timeout)
        {
            try
            {
                if (t_inSender) return false;
                // Capped at one minute, which matches the upper bound on ShutdownTimeout.
                long waitMs = ToMilliseconds(timeout, 60000);
                lock (_gate)
                {
                    // Only the first call sets the final deadline, so a later call with a longer
                    // timeout cannot extend the sender's drain.
                    if (!_stopRequested)
                    {
                        // Set under the lock that Enqueue checks, so no entry can be added after
                        // shutdown has begun.
                        _closed = true;
                        _stopRequested = true;
                        _finalDeadlineMs = _clock.ElapsedMilliseconds + waitMs;
                    }
                }
                _wake.Set();
                long deadline = _clock.ElapsedMilliseconds + waitMs;
                lock (_gate)
                {
                    while (!_senderExited)
                    {
                        long remaining = deadline - _clock.ElapsedMilliseconds;
                        if (remaining <= 0) break;
                        Monitor.Wait(_gate, unchecked((int)remaining));
                    }
                    // True only when the sender has exited and nothing was left queued or in
                    // flight.
                    return _senderExited && _queue.Count == 0 && _inFlight == 0;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Shuts down using the shutdown timeout chosen in the options.  Safe to call more than once.</summary>
        public void Dispose()
        {
            Shutdown(_shutdownTimeout);
        }

        /// <summary>Counts, mostly for tests and for a landing page.</summary>
        public LoggingClientStats GetStats()
        {
            long pending;
            // Both values are read under one lock, so an entry moving from the queue to in flight
            // is never counted twice or missed.
            lock (_gate) pending = _queue.Count + _inFlight;
            return new LoggingClientStats
            {
                Enqueued = Interlocked.Read(ref _enqueued),
                Sent = Interlocked.Read(ref _sent),
                Pending = pending,
                DroppedOverflow = Interlocked.Read(ref _droppedOverflow),
                DroppedInvalid = Interlocked.Read(ref _droppedInvalid),
                RejectedByServer = Interlocked.Read(ref _rejectedByServer),
                FailedRequests = Interlocked.Read(ref _failedRequests),
                LastError = _lastError
            };
        }
        #endregion

        #region Queue
        private void Enqueue(PreparedEntry entry)
        {
            int removed;
            int count;
            lock (_gate)
            {
                // Entries that arrive after Shutdown are dropped silently and are not counted as
                // enqueued.
                if (_closed) return;
                _queue.AddLast(entry);
                _queuedBytes += entry.Bytes;
                removed = TrimToBounds();
                count = _queue.Count;
                // Wakes Flush and Shutdown waiters, because trimming may have emptied the entries
                // they were waiting on.
                if (removed > 0) Monitor.PulseAll(_gate);
            }
            Interlocked.Increment(ref _enqueued);
            if (removed > 0) Interlocked.Add(ref _droppedOverflow, removed);

            // Worked number: with the default threshold of 50, the 50th queued entry wakes the
            // sender, and an Error entry wakes it at any count.
            if ((_flushImmediatelyAt != null && entry.Level >= _flushImmediatelyAt.Value) || count >= _flushThreshold)
                _wake.Set();
        }

        /// <summary>
        /// Drops entries from the front until the buffer is back inside its bounds.  Called with the lock held.  The newest
        /// entries are at the back, so a long outage loses the oldest entries rather than the newest.
        /// </summary>
        private int TrimToBounds()
        {
            int removed = 0;
            // An entry larger than the whole byte bound is trimmed too, possibly straight after
            // being added.
            while (_queue.Count > 0 && (_queue.Count > _maxBufferedEntries || _queuedBytes > _maxBufferedBytes))
            {
                PreparedEntry dropped = _queue.First.Value;
                _queue.RemoveFirst();
                _queuedBytes -= dropped.Bytes;
                ++removed;
            }
            return removed;
        }

        /// <summary>Takes up to one request's worth of entries from the front of the queue.</summary>
        private List<PreparedEntry> TakeBatch()
        {
            List<PreparedEntry> batch = new List<PreparedEntry>();
            long bytes = 0;
            lock (_gate)
            {
                while (_queue.Count > 0 && batch.Count < _maxBatchSize)
                {
                    PreparedEntry next = _queue.First.Value;
                    // The first entry is always taken even if it is over the byte limit on its
                    // own, so an oversized entry still gets sent and can be rejected, and does not
                    // block the queue forever.
                    if (batch.Count > 0 && bytes + next.Bytes > _maxBatchBytes) break;
                    _queue.RemoveFirst();
                    _queuedBytes -= next.Bytes;
                    batch.Add(next);
                    bytes += next.Bytes;
                }
                // Counted under the same lock as the removal, so Flush never sees the queue empty
                // while these entries are unaccounted for.
                _inFlight += batch.Count;
            }
            return batch;
        }

        private void Resolve(int count, bool delivered)
        {
            // A delivered batch counts what the service reported accepted, or every entry sent when it did not say.
            if (delivered) Interlocked.Add(ref _sent, _lastAccepted >= 0 ? _lastAccepted : count);
            else Interlocked.Add(ref _rejectedByServer, count);
            lock (_gate)
            {
                _inFlight -= count;
                Monitor.PulseAll(_gate);
            }
        }

        private void Requeue(List<PreparedEntry> entries)
        {
            int removed;
            lock (_gate)
            {
                // Walks backwards while adding at the front, so the entries keep their original
                // order ahead of newer ones.
                for (int index = entries.Count - 1; index >= 0; --index)
                {
                    _queue.AddFirst(entries[index]);
                    _queuedBytes += entries[index].Bytes;
                }
                _inFlight -= entries.Count;
                // Entries put back can push the buffer over its bounds, and then the oldest are
                // dropped, which may include the ones just returned.
                removed = TrimToBounds();
                Monitor.PulseAll(_gate);
            }
            if (removed > 0) Interlocked.Add(ref _droppedOverflow, removed);
        }
        #endregion

        #region Sending
        private enum SendOutcome
        {
            Delivered,
            Rejected,
            Retry
        }

        private void RunSender()
        {
            t_inSender = true;
            try
            {
                // The interval is clamped to at most one hour, which fits in an int.
                int cycleWaitMs = unchecked((int)_flushInterval.TotalMilliseconds);
                while (true)
                {
                    // Returns on a signal or when the interval ends; either way the cycle runs,
                    // with backoff decided inside Cycle.
                    _wake.WaitOne(cycleWaitMs);
                    if (IsStopRequested()) break;
                    try
                    {
                        Cycle();
                    }
                    catch (Exception)
                    {
                        // Never let the background thread die with entries still queued.
                    }
                }

                // Final drain, bounded by the shutdown deadline.
                try
                {
                    // Runs even when the deadline is already past; DrainPass then sends nothing.
                    DrainPass(FinalDeadlineMs(), true);
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                lock (_gate)
                {
                    // Set in a finally block so that Shutdown waiters are always released, even if
                    // the drain throws.
                    _senderExited = true;
                    Monitor.PulseAll(_gate);
                }
            }
        }

        /// <summary>One normal pass over the queue.</summary>
        private void Cycle()
        {
            bool wasFlush = Interlocked.Exchange(ref _flushRequested, 0) == 1;

            // After a failure, wait out the backoff before retrying.  An explicit flush still tries right away.
            if (!wasFlush && _clock.ElapsedMilliseconds < _retryNotBeforeMs) return;

            // No time limit here; the pass ends when the queue is empty, on a failure, or when a
            // stop is requested.
            DrainPass(Int64.MaxValue, false);
        }

        /// <summary>Posts batches until the queue is empty or something stops it.</summary>
        private void DrainPass(long deadlineMs, bool final)
        {
            int rejectedInPass = 0;
            while (_clock.ElapsedMilliseconds < deadlineMs)
            {
                // A normal pass gives way as soon as shutdown is requested, so the final drain can
                // start under its own deadline.
                if (!final && IsStopRequested()) return;
                List<PreparedEntry> batch = TakeBatch();
                if (batch.Count == 0) return;
                // On failure the entries have already been put back, so it returns without losing
                // any.
                if (!SendWithSplitting(batch, ref rejectedInPass)) return;
            }
        }

        /// <summary>
        /// Posts one taken batch.  When the server rejects a batch because one entry in it is bad, the batch is split in half
        /// and each half is tried again, until a bad entry is alone and is dropped.  Returns false when the whole pass should
        /// stop because the server cannot be reached.
        /// </summary>
        private bool SendWithSplitting(List<PreparedEntry> batch, ref int rejectedInPass)
        {
            Stack<List<PreparedEntry>> work = new Stack<List<PreparedEntry>>();
            work.Push(batch);
            while (work.Count > 0)
            {
                List<PreparedEntry> current = work.Pop();
                SendOutcome outcome = SendOnce(current);
                if (outcome == SendOutcome.Delivered)
                {
                    // One success clears the backoff, so the next failure starts again from
                    // InitialBackoff.
                    _consecutiveFailures = 0;
                    _retryNotBeforeMs = 0;
                    Resolve(current.Count, true);
                    continue;
                }
                if (outcome == SendOutcome.Rejected)
                {
                    if (current.Count == 1)
                    {
                        // A single entry that cannot ever be accepted.  Resending it would loop forever.
                        Resolve(1, false);
                        ++rejectedInPass;
                        if (rejectedInPass >= MaxRejectedEntriesPerPass)
                        {
                            // Something looks wrong with what is being sent rather than with individual entries.  Keep the
                            // rest and back off before trying them again.
                            List<PreparedEntry> keep = new List<PreparedEntry>();
                            while (work.Count > 0) keep.AddRange(work.Pop());
                            // The limit is counted per DrainPass, so each pass can drop at most
                            // MaxRejectedEntriesPerPass entries.
                            Requeue(keep);
                            ScheduleRetry();
                            return false;
                        }
                        continue;
                    }
                    // Worked number: a rejected batch of 5 splits into 2 and 3, and it takes about
                    // log2(n) rounds to isolate one bad entry.
                    int half = current.Count / 2;
                    work.Push(current.GetRange(half, current.Count - half));
                    // The front half is pushed last, so it is sent first and order is kept.
                    work.Push(current.GetRange(0, half));
                    continue;
                }

                // Retry: the server or the network is not reachable.  Keep these and everything not yet sent for later, and
                // wait before the next attempt.
                List<PreparedEntry> keepAll = new List<PreparedEntry>(current);
                while (work.Count > 0) keepAll.AddRange(work.Pop());
                Requeue(keepAll);
                return false;
            }
            return true;
        }

        /// <summary>One POST, with the connection-auth retry on a 401.  Never throws.</summary>
        private SendOutcome SendOnce(List<PreparedEntry> entries)
        {
            try
            {
                string token = TokenFor(false);
                if (String.IsNullOrEmpty(token))
                {
                    // No device identity yet, or credentials are being fetched.  Try again later.
                    Note("waiting for a token", false, false);
                    // With no token there is no failure to count, but sending is pushed out by at
                    // least 80% of one interval so it does not spin.
                    WaitAtLeast((long)(_flushInterval.TotalMilliseconds * 0.8));
                    return SendOutcome.Retry;
                }
                string body = BuildBody(entries);
                LogSendResult result = Post(token, body);
                if (result.StatusCode == 401)
                {
                    // The token was accepted at connect time but rejected for this request.  Get a fresh one and send the
                    // same bytes once.
                    token = TokenFor(true);
                    if (String.IsNullOrEmpty(token))
                    {
                        Note("the token was rejected and could not be refreshed", true, true);
                        return SendOutcome.Retry;
                    }
                    // The body is built once, so the retried request carries the same bytes.
                    result = Post(token, body);
                }
                if (result.IsSuccess)
                {
                    _lastAccepted = result.Accepted;
                    return SendOutcome.Delivered;
                }
                // Only 400 and 413 are treated as a problem with the content; those lead to
                // splitting and dropping, and every other failure is retried.
                if (result.StatusCode == 400 || result.StatusCode == 413)
                {
                    Note(Describe(result), true, false);
                    return SendOutcome.Rejected;
                }
                // Throttled, still unauthorized, or the server is unavailable.  Back off and try again later.
                Note(Describe(result), true, true);
                return SendOutcome.Retry;
            }
            catch (Exception ex)
            {
                Note("internal error " + ex.GetType().Name, true, true);
                return SendOutcome.Retry;
            }
        }

        private string TokenFor(bool forceRefresh)
        {
            try { return _tokenSource.GetToken(forceRefresh); }
            catch (Exception) { return null; }
        }

        private LogSendResult Post(string token, string body)
        {
            try
            {
                LogSendResult result = _transport.Post(_batchUrl, token, body);
                // A null result is treated as a network failure, which means retry rather than
                // crash.
                return result ?? LogSendResult.NetworkFailure("the transport returned nothing");
            }
            catch (Exception ex)
            {
                return LogSendResult.NetworkFailure("the transport threw " + ex.GetType().Name);
            }
        }

        private static string BuildBody(List<PreparedEntry> entries)
        {
            // Each entry's Json is already serialized, so the body is just a JSON array built from
            // it without parsing again.
            StringBuilder body = new StringBuilder(2 + entries.Count * 256);
            body.Append('[');
            for (int index = 0; index < entries.Count; ++index)
            {
                if (index > 0) body.Append(',');
                body.Append(entries[index].Json);
            }
            body.Append(']');
            return body.ToString();
        }

        private static string Describe(LogSendResult result)
        {
            if (result.IsNetworkFailure) return "network failure: " + (result.Error ?? "unknown");
            string text = "HTTP " + result.StatusCode.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (!String.IsNullOrEmpty(result.Error)) return text + ": " + result.Error;
            return text;
        }

        /// <summary>Remembers the latest problem and, for failures, schedules the next attempt.</summary>
        private void Note(string text, bool failure, bool backoff)
        {
            // Error text may quote server or exception detail, so it is scrubbed before it is
            // stored or reported.
            string safe = _redactor.ScrubText(text);
            _lastError = safe;
            if (failure)
            {
                Interlocked.Increment(ref _failedRequests);
                Report(safe);
            }
            if (backoff) ScheduleRetry();
        }

        private void ScheduleRetry()
        {
            ++_consecutiveFailures;
            // The exponent stops at 12, so the 2 to the power part is at most 4096 before the cap
            // applies.
            double exponent = Math.Min(_consecutiveFailures - 1, 12);
            // Worked number: 2 s initial gives 2, 4, 8, 16, 32, then a cap of 60 s on the 6th
            // failure.
            double backoffMs = _initialBackoff.TotalMilliseconds * Math.Pow(2.0, exponent);
            backoffMs = Math.Min(backoffMs, _maxBackoff.TotalMilliseconds);

            // Spread retries out so many clients that lost their connection together do not retry together.
            backoffMs *= 0.8 + 0.4 * _random.NextDouble();
            _retryNotBeforeMs = _clock.ElapsedMilliseconds + unchecked((long)backoffMs);
        }

        private void WaitAtLeast(long milliseconds)
        {
            long earliest = _clock.ElapsedMilliseconds + milliseconds;
            // Only makes the wait longer, never cuts short a backoff that is already set.
            if (earliest > _retryNotBeforeMs) _retryNotBeforeMs = earliest;
        }

        /// <summary>Calls the diagnostics delegate, but no more than once a minute.</summary>
        private void Report(string text)
        {
            Action<string> diagnostics = _diagnostics;
            if (diagnostics == null) return;
            long now = _clock.ElapsedMilliseconds;
            // Rate state is touched only on the sender thread, so it needs no lock.
            if (now - _lastReportAtMs < ReportIntervalMs) return;
            _lastReportAtMs = now;
            // A throwing delegate is ignored; the time is recorded before the call, so it still
            // counts against the one-a-minute limit.
            try { diagnostics("Remote logging: " + text); }
            catch (Exception) { }
        }

        private bool IsStopRequested()
        {
            lock (_gate) return _stopRequested;
        }

        private long FinalDeadlineMs()
        {
            lock (_gate) return _finalDeadlineMs;
        }
        #endregion

        #region Utilities
        private static long ToMilliseconds(TimeSpan span, long cap)
        {
            // Checked before TotalMilliseconds, because the infinite span is -1 ms and would
            // otherwise fall into the negative case and give 0.
            if (span == Timeout.InfiniteTimeSpan) return cap;
            double ms = span.TotalMilliseconds;
            if (Double.IsNaN(ms) || ms < 0) return 0;
            return ms > cap ? cap : unchecked((long)ms);
        }

        private static TimeSpan Clamp(TimeSpan value, TimeSpan min, TimeSpan max)
        {
            return value < min ? min : (value > max ? max : value);
        }

        private static int Clamp(int value, int min, int max)
        {
            return value < min ? min : (value > max ? max : value);
        }

        private static long ClampLong(long value, long min, long max)
        {
            return value < min ? min : (value > max ? max : value);
        }
        #endregion
    }
}
