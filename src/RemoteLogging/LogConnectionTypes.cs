namespace CyleNia.RemoteLogging
{
    /// <summary>
    /// Canonical values for request <c>connectionType</c>: how the caller reaches our
    /// back end, so connection-dependent failures (a faulty WebSocket proxy,
    /// say; a stray Http client) are searchable.
    /// </summary>
    public static class LogConnectionTypes
    {
        /// <summary>Full-duplex established with an HTTP Upgrade request.</summary>
        public const string WebSocket = "websocket";

        /// <summary>One stateless request/response per exchange.</summary>
        public const string Http = "http";

        /// <summary>The HTTP polling API</summary>
        public const string Polling = "polling";

        /// <summary>The original TCP/IP pipeline.</summary>
        public const string TcpIp = "tcpIp";

        /// <summary>
        /// The canonical spelling, or <c>null</c> for a value outside the known set.
        /// Matching is case-insensitive and tolerant of surrounding whitespace.
        /// </summary>
        public static string Canonicalize(string value) => LogApplications.Match(Known, value);

        /// <summary>
        /// The static field initializes before any static method runs, so Canonicalize never sees a
        /// null array.
        /// </summary>
        private static readonly string[] Known = { WebSocket, Http, Polling, TcpIp };
    }
}
