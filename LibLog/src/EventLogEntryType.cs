namespace MelviRix.Log
{
    /// <summary>
    /// Type of a log entry. MelviRix.Log's own enum, not System.Diagnostics.EventLogEntryType.
    /// </summary>
    public enum EventLogEntryType
    {
        Information,
        Warning,
        Error,
        Debug,
        Success,
        Critical,
        FailureAudit,
        Verbose,
        Failure,
        FatalError,

        // Variant spellings used by 042.
        INFORMATION = Information,
        ERROR = Error,
    }

    /// <summary>Level passed by 025's drivers; written as the matching EventLogEntryType.</summary>
    public enum LogLevel
    {
        Info = (int)EventLogEntryType.Information,
        Error = (int)EventLogEntryType.Error,
    }
}
