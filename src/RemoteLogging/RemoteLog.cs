using System;
using System.Threading;

namespace CyleNia.RemoteLogging
{
    /// <summary>
    /// The one logging client for the process.
    ///
    /// Start once, near the top of the program:
    /// <code>RemoteLog.Start(new LoggingClientOptions { ApplicationName = "ti_client", TokenSource = tokens });</code>
    /// Then log with <see cref="GetLogger"/>:
    /// <code>RemoteLog.GetLogger("Connection.Tcp").Log(RemoteLogLevel.Error, "Could not connect", exception, null, null, null);</code>
    /// Stop at shutdown, so entries waiting in memory are sent:
    /// <code>RemoteLog.Shutdown(TimeSpan.FromSeconds(2));</code>
    /// </summary>
    public static class RemoteLog
    {
        private static readonly object StateLock = new object();
        private static LoggingClient s_client;

        /// <summary>The logging client, or null before <see cref="Start"/> is called.</summary>
        public static LoggingClient Client { get { return Volatile.Read(ref s_client); } }

        /// <summary>Whether <see cref="Start"/> has been called and the client has not been shut down.</summary>
        public static bool IsStarted { get { return Client != null; } }

        /// <summary>
        /// Starts the logging client with the given options and returns it.  Throws InvalidOperationException when a client
        /// has already been created — calling this a second time is a programming error rather than something logging should
        /// silently absorb.  Every other failure (an unreachable server, no credentials yet) is handled inside the client.
        /// </summary>
        public static LoggingClient Start(LoggingClientOptions options)
        {
            lock (StateLock)
            {
                // The check and the create happen under one lock, so two racing calls cannot both
                // create a client.
                if (s_client != null) throw new InvalidOperationException("Remote logging has already been started.");
                // If the options are invalid this throws and nothing is stored, so Start can be
                // called again with good options.
                LoggingClient client = new LoggingClient(options);
                Volatile.Write(ref s_client, client);
                return client;
            }
        }

        /// <summary>
        /// A logger stamped with one source name.  No client instance is threaded through your code; this reads the process's
        /// logging client each time it is used, so the logger still works after the client is restarted.  Safe to call before
        /// <see cref="Start"/> — until then its calls do nothing.
        /// </summary>
        public static IRemoteLogger GetLogger(string source)
        {
            // A method group, not a captured client, so every call reads whichever client is
            // current.
            return new RemoteLogger(CurrentClient, source, null);
        }

        /// <summary>
        /// Final send at process end and stop.  Sends what can be sent within the timeout, then stops the background thread.
        /// Returns false when the timeout passed or something could not be delivered.  Safe to
        /// call more than once, and before <see cref="Start"/> where it returns true immediately.
        /// </summary>
        public static bool Shutdown(TimeSpan timeout)
        {
            LoggingClient client;
            lock (StateLock)
            {
                client = s_client;
                // Cleared so that a later Start can create a new client.
                Volatile.Write(ref s_client, null);
            }
            // Shutdown runs outside the lock, so a slow drain does not block a concurrent Start.
            return client == null || client.Shutdown(timeout);
        }

        private static LoggingClient CurrentClient()
        {
            return Volatile.Read(ref s_client);
        }
    }
}
