using System;
using System.Threading;

namespace CyleNia.RemoteLogging
{
    /// <summary>
    /// Within-process correlation: one id tying together the entries a logical
    /// operation produces, auto-stamped onto every entry. The ambient fields
    /// flow with the asynchronous execution context.
    /// </summary>
    public sealed class LogScope : IDisposable
    {
        private sealed class State
        {
            public State(string correlationId, string connectionType, string broker)
            {
                CorrelationId = correlationId;
                ConnectionType = connectionType;
                Broker = broker;
            }

            public string CorrelationId { get; }
            public string ConnectionType { get; }
            public string Broker { get; }
        }

        /// <summary>
        /// AsyncLocal values flow into awaited continuations and tasks started inside a scope, but
        /// a change a child makes never flows back to its parent.
        /// </summary>
        private static readonly AsyncLocal<State> Current = new AsyncLocal<State>();

        private readonly State _previous;
        private int _disposed;

        private LogScope(State previous)
        {
            _previous = previous;
        }

        /// <summary>The ambient correlation id, null when no scope is open.</summary>
        public static string CurrentCorrelationId
        {
            get
            {
                State state = Current.Value;
                return state == null ? null : state.CorrelationId;
            }
        }

        /// <summary>The ambient connection type, null when no scope is open.</summary>
        public static string CurrentConnectionType
        {
            get
            {
                State state = Current.Value;
                return state == null ? null : state.ConnectionType;
            }
        }

        /// <summary>The ambient broker name, null when no scope is open.</summary>
        public static string CurrentBroker
        {
            get
            {
                State state = Current.Value;
                return state == null ? null : state.Broker;
            }
        }

        /// <summary>A 32-character lower-hex id.</summary>
        public static string NewCorrelationId()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Opens a child scope. Every overload parameter is optional: with fields
        /// omitted, the parent scope (if any) supplies each — so a nested scope
        /// can override just connection type or broker name. The correlationId
        /// defaults to an inherited one when unspecified; if there is no parent
        /// either, a fresh id is generated.
        /// </summary>
        public static LogScope Begin(string correlationId = null, string connectionType = null, string broker = null)
        {
            State previous = Current.Value;

            // A whitespace-only id is treated as absent rather than stamped onto entries.
            string resolvedId = string.IsNullOrWhiteSpace(correlationId) ? null : correlationId.Trim();
            if (resolvedId == null)
                resolvedId = previous != null && previous.CorrelationId != null ? previous.CorrelationId : NewCorrelationId();

            // A connection value that Canonicalize rejects counts as omitted, so the parent's
            // value is inherited.
            string resolvedConnection = LogConnectionTypes.Canonicalize(connectionType);
            if (resolvedConnection == null && previous != null)
                resolvedConnection = previous.ConnectionType;

            string resolvedBroker = string.IsNullOrWhiteSpace(broker) ? null : broker.Trim();
            if (resolvedBroker == null && previous != null)
                resolvedBroker = previous.Broker;

            // The parent's State is never modified; each scope builds a new one, so flows already
            // holding the parent are unaffected.
            Current.Value = new State(resolvedId, resolvedConnection, resolvedBroker);
            return new LogScope(previous);
        }

        /// <summary>
        /// Restores the previous ambient fields. Idempotent: a second call is a
        /// no-op.
        /// </summary>
        public void Dispose()
        {
            // Dispose restores whatever was current when this scope opened, so scopes must close
            // innermost first; closing them out of order resurrects a closed scope's state.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                Current.Value = _previous;
        }
    }
}
