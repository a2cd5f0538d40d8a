namespace CyleNia.RemoteLogging
{
    /// <summary>
    /// How serious an entry is, in rising order, so a level passes a minimum when it is
    /// <c>&gt;=</c> it.  <see cref="RemoteLogLevels.ToWire"/> gives each its text on the wire.
    /// </summary>
    public enum RemoteLogLevel
    {
        Trace,
        Debug,
        Information,
        Warning,
        Error,
        Critical
    }
}
