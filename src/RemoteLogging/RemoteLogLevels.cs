namespace CyleNia.RemoteLogging
{
    /// <summary>
    /// Maps a local log level to what is sent over the wire.  Calling code never has to deal with strings — <see cref="RemoteLogger"/>
    /// uses this — but the textual form is part of the contract, so it lives in one place.
    /// </summary>
    public static class RemoteLogLevels
    {
        /// <summary>The service's text for a level, or null for values outside the defined range.</summary>
        public static string ToWire(RemoteLogLevel level)
        {
            switch (level)
            {
                case RemoteLogLevel.Trace: return "Trace";
                case RemoteLogLevel.Debug: return "Debug";
                case RemoteLogLevel.Information: return "Information";
                case RemoteLogLevel.Warning: return "Warning";
                case RemoteLogLevel.Error: return "Error";
                case RemoteLogLevel.Critical: return "Critical";
                // Null lets callers detect a level cast from an integer outside the enum.
                default: return null;
            }
        }
    }
}
