namespace CyleNia.RemoteLogging
{
    /// <summary>Counts of what a logging client has done.  Used by tests and by a landing page showing log status.</summary>
    public sealed class LoggingClientStats
    {
        /// <summary>Entries accepted by the logger.</summary>
        public long Enqueued { get; internal set; }

        /// <summary>Entries the logging API reported accepted.</summary>
        public long Sent { get; internal set; }

        /// <summary>Entries accepted but not yet known to be sent or dropped.</summary>
        public long Pending { get; internal set; }

        /// <summary>Entries dropped because the buffer was full while the network was down.</summary>
        public long DroppedOverflow { get; internal set; }

        /// <summary>Entries dropped because they could not be shaped into a valid entry.</summary>
        public long DroppedInvalid { get; internal set; }

        /// <summary>Entries the logging API said could never be accepted (for example one object over the service's entry size limit).</summary>
        public long RejectedByServer { get; internal set; }

        /// <summary>Requests that failed and will be tried again.</summary>
        public long FailedRequests { get; internal set; }

        /// <summary>A short description of what most recently went wrong while sending, in safe words.  Null when nothing has.</summary>
        public string LastError { get; internal set; }
    }
}
