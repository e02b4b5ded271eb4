namespace caldatix.Common.Utilities.Logging
{
    /// <summary>
    /// Severity of a log entry, from the most detailed to the most severe.
    /// </summary>
    public enum LogLevel
    {
        Trace,
        Debug,
        Information,
        Warning,
        Error,
        Critical,
    }
}
