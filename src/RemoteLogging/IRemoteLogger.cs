using System;
using System.Collections.Generic;

namespace CyleNia.RemoteLogging
{
    /// <summary>
    /// A logger for one source.  <see cref="RemoteLoggerExtensions"/> adds the level-named methods.
    /// </summary>
    public interface IRemoteLogger
    {
        /// <summary>Source name every entry from this logger is stamped with.</summary>
        string Source { get; }

        /// <summary>Whether an entry at this level would be accepted.  Never throws.</summary>
        bool IsEnabled(RemoteLogLevel level);

        /// <summary>Accepts one entry.  Never throws and never blocks on the network.</summary>
        void Log(RemoteLogLevel level, string message, Exception exception, object context, string sourceLocation, IList<string> tags);

        /// <summary>A logger for the same source whose entries also carry <paramref name="tags"/>.</summary>
        IRemoteLogger WithTags(params string[] tags);
    }
}
