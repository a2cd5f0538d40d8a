/*
 * Each level-named extension method forwards to the private Write with a fixed level, passing a
 * null exception from the overloads that take none. The compiler fills the caller's file path and
 * line number through the CallerFilePath and CallerLineNumber attributes, and Write turns them
 * into a basename-and-line location with FormatLocation before calling IRemoteLogger.Log with no
 * tags. Write asks IsEnabled first, so a disabled level never reaches Log, and it swallows
 * anything the logger throws.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace CyleNia.RemoteLogging
{
    /// <summary>
    /// Level-named convenience methods for <see cref="IRemoteLogger"/>.
    /// </summary>
    public static class RemoteLoggerExtensions
    {
        /// <summary>
        /// When the second argument is an Exception, C# overload resolution picks the overload
        /// below, because Exception is more specific than object; any other value lands here as
        /// context.
        /// </summary>
        public static void Trace(
            this IRemoteLogger logger,
            string message,
            object context = null,
            [CallerFilePath] string file = null,
            [CallerLineNumber] int line = 0)
            => Write(logger, RemoteLogLevel.Trace, message, null, context, file, line);

        /// <summary>
        /// Here the exception comes before context, so a call can pass both positionally.
        /// </summary>
        public static void Trace(
            this IRemoteLogger logger,
            string message,
            Exception exception,
            object context = null,
            [CallerFilePath] string file = null,
            [CallerLineNumber] int line = 0)
            => Write(logger, RemoteLogLevel.Trace, message, exception, context, file, line);

        public static void Debug(
            this IRemoteLogger logger,
            string message,
            object context = null,
            [CallerFilePath] string file = null,
            [CallerLineNumber] int line = 0)
            => Write(logger, RemoteLogLevel.Debug, message, null, context, file, line);

        public static void Debug(
            this IRemoteLogger logger,
            string message,
            Exception exception,
            object context = null,
            [CallerFilePath] string file = null,
            [CallerLineNumber] int line = 0)
            => Write(logger, RemoteLogLevel.Debug, message, exception, context, file, line);

        public static void Information(
            this IRemoteLogger logger,
            string message,
            object context = null,
            [CallerFilePath] string file = null,
            [CallerLineNumber] int line = 0)
            => Write(logger, RemoteLogLevel.Information, message, null, context, file, line);

        public static void Information(
            this IRemoteLogger logger,
            string message,
            Exception exception,
            object context = null,
            [CallerFilePath] string file = null,
            [CallerLineNumber] int line = 0)
            => Write(logger, RemoteLogLevel.Information, message, exception, context, file, line);

        public static void Warning(
            this IRemoteLogger logger,
            string message,
            object context = null,
            [CallerFilePath] string file = null,
            [CallerLineNumber] int line = 0)
            => Write(logger, RemoteLogLevel.Warning, message, null, context, file, line);

        public static void Warning(
            this IRemoteLogger logger,
            string message,
            Exception exception,
            object context = null,
            [CallerFilePath] string file = null,
            [CallerLineNumber] int line = 0)
            => Write(logger, RemoteLogLevel.Warning, message, exception, context, file, line);

        public static void Error(
            this IRemoteLogger logger,
            string message,
            object context = null,
            [CallerFilePath] string file = null,
            [CallerLineNumber] int line = 0)
            => Write(logger, RemoteLogLevel.Error, message, null, context, file, line);

        public static void Error(
            this IRemoteLogger logger,
            string message,
            Exception exception,
            object context = null,
            [CallerFilePath] string file = null,
            [CallerLineNumber] int line = 0)
            => Write(logger, RemoteLogLevel.Error, message, exception, context, file, line);

        public static void Critical(
            this IRemoteLogger logger,
            string message,
            object context = null,
            [CallerFilePath] string file = null,
            [CallerLineNumber] int line = 0)
            => Write(logger, RemoteLogLevel.Critical, message, null, context, file, line);

        /// <summary>
        /// Critical is the last level wrapped here; each pair above follows the same pattern, and a
        /// new level needs both overloads to keep exception routing consistent.
        /// </summary>
        public static void Critical(
            this IRemoteLogger logger,
            string message,
            Exception exception,
            object context = null,
            [CallerFilePath] string file = null,
            [CallerLineNumber] int line = 0)
            => Write(logger, RemoteLogLevel.Critical, message, exception, context, file, line);

        /// <summary>
        /// Shared by every overload, so the guard, the location formatting and the exception
        /// swallowing exist in one place only.
        /// </summary>
        private static void Write(
            IRemoteLogger logger, RemoteLogLevel level, string message,
            Exception exception, object context, string file, int line)
        {
            try
            {
                // A null logger is treated like a disabled one, and checking IsEnabled first means
                // a disabled level skips FormatLocation's string work.
                if (logger == null || !logger.IsEnabled(level))
                {
                    return;
                }
                // The trailing null means no tags; tagged logging goes through WithTags on the
                // logger instead.
                logger.Log(level, message, exception, context,
                           FormatLocation(file, line), null);
            }
            catch (Exception)
            {
                // A logging call taking down the code it is logging about is the one failure
                // mode this feature must not have.
            }
        }

        /// <summary>
        /// Reduces a compiler-supplied path to its basename and line - callers should never 
        /// publish local directories. Internal, for the tests.
        /// </summary>
        internal static string FormatLocation(string file, int line)
        {
            // Null or empty occurs when a caller passes file explicitly; the entry is then logged
            // without a location.
            if (string.IsNullOrEmpty(file))
            {
                return null;
            }
            int split = file.LastIndexOfAny(new[] { '\\', '/' });
            string name = split >= 0 ? file.Substring(split + 1) : file;
            // A path ending in a separator leaves an empty name, which also yields no location
            // rather than a bare ":42".
            if (name.Length == 0)
            {
                return null;
            }
            // A line of zero or less is treated as unknown, so only the file name is returned,
            // e.g. "Main.cs".
            return line <= 0 ? name : name + ":" + line.ToString(CultureInfo.InvariantCulture);
        }
    }
}
