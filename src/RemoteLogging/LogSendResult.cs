namespace CyleNia.RemoteLogging
{
    /// <summary>
    /// The only client-visible result of a network send. StatusCode
    /// distinguishes 202, 401, retryable 5xx, non-retryable 4xx, and 429 Too Many Requests.
    /// </summary>
    public sealed class LogSendResult
    {
        private LogSendResult(int statusCode, string error, int accepted)
        {
            StatusCode = statusCode;
            Error = error;
            Accepted = accepted;
        }

        public int StatusCode { get; }

        public string Error { get; }

        /// <summary>
        /// The service's own answer to "how many were accepted", or <c>-1</c> when the
        /// response did not say.
        /// </summary>
        public int Accepted { get; }

        /// <summary>
        /// 202 and any other 2xx count as success.
        /// </summary>
        public bool IsSuccess => StatusCode >= 200 && StatusCode < 300;

        /// <summary>
        /// NetworkFailure uses 0, so nothing that reached a server is ever reported as a network
        /// failure.
        /// </summary>
        public bool IsNetworkFailure => StatusCode <= 0;

        public static LogSendResult FromHttp(int statusCode, string error, int accepted)
            => new LogSendResult(statusCode, error, accepted);

        /// <summary>For the in-memory test transport.</summary>
        public static LogSendResult AcceptedCount(int accepted)
            => new LogSendResult(202, null, accepted);

        public static LogSendResult NetworkFailure(string error)
            => new LogSendResult(0, error, -1);
    }
}
