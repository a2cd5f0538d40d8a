using Newtonsoft.Json;
using System;
using System.Reflection;

namespace CyleNia.MiscSupport
{
    /// <summary>
    /// User session context.
    /// 
    /// Provides global access to current user credentials, and session token.
    /// </summary>
    public static class TelneMex
    {
        /// <summary>
        /// Global static session state; every property here is shared by the whole process.
        /// </summary>
        static TelneMex()
        {
            ApplicationVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Application version
        /// </summary>
        public static string ApplicationVersion { get; private set; }

        /// <summary>
        /// current authorized session user name
        /// </summary>
        public static string UserName { get; set; }

        /// <summary>
        /// current authorized session password
        /// </summary>
        public static string Password { get; set; }

        /// <summary>
        /// Authorized session user ID
        /// </summary>
        public static string Id { get; set; }

        /// <summary>
        /// Current authorized session token.
        /// </summary>
        public static string Token { get; set; }

        /// <summary>
        /// Acquired session token date time
        /// </summary>
        public static DateTime? TokenDateTime { get; set; }

        /// <summary>
        /// The type of current connection.
        /// </summary>
        public static string ConnectionType { get; set; }

        /// <summary>
        /// Holds the refreshed token, if any
        /// </summary>
        public static string TokenNew { get; set; }

        /// <summary>
        /// Holds the new refreshed token's expiry date.
        /// </summary>
        public static DateTime? TokenNewExpires { get; set; }

        /// <summary>
        /// Determines if Token is valid by evaluating if expiration date is in the future.
        /// </summary>
        /// <returns><kbd>true</kbd> if token is valid (e.g. not-empty, and date is in the future), <kbd>false</kbd> if otherwise.</returns>
        public static bool TokenNewIsValid()
        {
            // An empty or whitespace token, or one with no expiry, always counts as invalid.
            if (String.IsNullOrWhiteSpace(TokenNew))
                return false;

            if (!TokenNewExpires.HasValue)
                return false;

            // Compared against ServerFormats.Now, so TokenNewExpires must be stored in
            // CurrentTimeZone for the comparison to hold.
            return ServerFormats.Now < TokenNewExpires.Value;
        }
    }
}
