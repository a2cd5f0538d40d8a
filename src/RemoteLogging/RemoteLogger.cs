using System;
using System.Collections.Generic;

namespace CyleNia.RemoteLogging
{
    /// <summary>
    /// A logger for one source.  Created by <see cref="RemoteLog.GetLogger"/> or <see cref="LoggingClient.CreateLogger"/>;
    /// calling code does not construct one itself.
    ///
    /// Every method on this class and on <see cref="RemoteLog"/> honours the same contract: a level the client has turned off
    /// does no work at all, a failure anywhere inside logging is swallowed, and calling code is never blocked on the network.
    /// </summary>
    public sealed class RemoteLogger : IRemoteLogger
    {
        private static readonly string[] NoTags = new string[0];

        // Late-bound so a logger keeps working after the client is shut down and started again, and so a logger can be
        // created before the client exists.
        private readonly Func<LoggingClient> _clientProvider;
        private readonly string _source;
        private readonly string[] _tags;

        /// <summary>Creates a logger that reads its client from <paramref name="clientProvider"/> on every call.</summary>
        internal RemoteLogger(Func<LoggingClient> clientProvider, string source, IList<string> tags)
        {
            _clientProvider = clientProvider;
            _source = source;
            // The tags are copied into a new array, so later changes to the caller's list do not
            // change this logger.
            _tags = Merge(null, tags);
        }

        /// <summary>Source name every entry from this logger is stamped with.</summary>
        public string Source { get { return _source ?? String.Empty; } }

        /// <summary>See <see cref="IRemoteLogger.IsEnabled"/>.</summary>
        public bool IsEnabled(RemoteLogLevel level)
        {
            try
            {
                LoggingClient client = _clientProvider();
                return client != null && client.IsLevelEnabled(level);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>See <see cref="IRemoteLogger.Log"/>.</summary>
        public void Log(RemoteLogLevel level, string message, Exception exception, object context, string sourceLocation, IList<string> tags)
        {
            try
            {
                LoggingClient client = _clientProvider();
                if (client == null) return;
                // The source is passed even when it is null; Source reports it as empty.
                client.Log(level, _source, message, exception, context, sourceLocation, Merge(_tags, tags));
            }
            catch (Exception)
            {
                // Logging must never be allowed to fail the code asking to log.
            }
        }

        /// <summary>See <see cref="IRemoteLogger.WithTags"/>.</summary>
        public IRemoteLogger WithTags(params string[] tags)
        {
            return new RemoteLogger(_clientProvider, _source, Merge(_tags, tags));
        }

        /// <summary>The logger's own tags followed by any given per entry, sharing the empty array when there are none at all — which keeps the common
        /// untagged path allocation free.</summary>
        private static string[] Merge(IList<string> first, IList<string> second)
        {
            int count = (first == null ? 0 : first.Count) + (second == null ? 0 : second.Count);
            // The single shared array is safe to share only because it is empty and never written.
            if (count == 0) return NoTags;
            List<string> merged = new List<string>(count);
            AddAll(merged, first);
            AddAll(merged, second);
            return merged.ToArray();
        }

        private static void AddAll(List<string> target, IList<string> items)
        {
            if (items == null) return;
            for (int index = 0; index < items.Count; ++index) target.Add(items[index]);
        }
    }
}
