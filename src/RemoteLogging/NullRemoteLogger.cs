using System;
using System.Collections.Generic;

namespace CyleNia.RemoteLogging
{
    /// <summary>
    /// Discards everything. Hand this out instead of <c>null</c>: a library that lets a
    /// caller go without configuring a logger should not have to fill that gap with
    /// null checks everywhere it logs.
    /// </summary>
    public sealed class NullRemoteLogger : IRemoteLogger
    {
        private NullRemoteLogger()
        {
        }

        /// <summary>
        /// There is one shared instance; WithTags returns it unchanged, so it never allocates.
        /// </summary>
        public static readonly NullRemoteLogger Instance = new NullRemoteLogger();

        public string Source => string.Empty;

        /// <summary>
        /// False for every level, so the extension methods return before calling Log.
        /// </summary>
        public bool IsEnabled(RemoteLogLevel level) => false;

        public void Log(
            RemoteLogLevel level,
            string message,
            Exception exception,
            object context,
            string sourceLocation,
            IList<string> tags)
        {
        }

        public IRemoteLogger WithTags(params string[] tags) => this;
    }
}
