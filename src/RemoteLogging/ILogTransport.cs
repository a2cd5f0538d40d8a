namespace CyleNia.RemoteLogging
{
    /// <summary>
    /// Carries one batch to the logging service.  <see cref="HttpLogTransport"/> is the built-in one; a test can hand
    /// in its own through <see cref="LoggingClientOptions.Transport"/>.
    /// </summary>
    public interface ILogTransport
    {
        /// <summary>POSTs <paramref name="jsonBody"/> to <paramref name="url"/> with the bearer token and returns the answer.</summary>
        LogSendResult Post(string url, string bearerToken, string jsonBody);
    }
}
