using System;
using CyleNia.Logging;
using CyleNia.MiscSupport;
using CyleNia.RemoteLogging;

namespace CyleNia.Example
{
    /// <summary>
    /// A caller's part in both logging paths: the local log file through <see cref="TILogger"/>, and the remote
    /// logging service through <see cref="RemoteLog"/>.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <service url> <token> [message ...]");
                return 2;
            }

            TelneMex.UserName = Environment.UserName;
            TelneMex.Id = LogScope.NewCorrelationId();
            TelneMex.ConnectionType = LogConnectionTypes.Http;
            TILogger.Information("Example started");

            try
            {
                string token = args[1];
                LoggingClient client = RemoteLog.Start(new LoggingClientOptions
                {
                    ApplicationName = LogApplications.ProDesktopCSharp,
                    ApplicationVersion = TelneMex.ApplicationVersion,
                    ApiBaseUrl = args[0],
                    TokenSource = new DelegateLogTokenSource(forceRefresh => token),
                    ConnectionTypeProvider = () => TelneMex.ConnectionType
                });

                IRemoteLogger logger = RemoteLog.GetLogger("Example");
                using (LogScope.Begin())
                {
                    for (int index = 2; index < args.Length; ++index)
                    {
                        logger.Information(args[index]);
                    }
                }

                client.Flush(TimeSpan.FromSeconds(10));
                LoggingClientStats stats = client.GetStats();
                Console.WriteLine("sent {0}, pending {1}, failed requests {2}, last error {3}",
                    stats.Sent, stats.Pending, stats.FailedRequests, stats.LastError ?? "none");
                RemoteLog.Shutdown(TimeSpan.FromSeconds(5));
                return 0;
            }
            catch (Exception exception)
            {
                TILogger.Error("Example failed", exception);
                Console.Error.WriteLine(exception.Message);
                return 1;
            }
        }
    }
}
