namespace MeldaRix.Libraries.StorageCenter
{
    /// <summary>
    /// Importance passed to LogManager.WriteLog; kept for compatibility, the message type decides the log level.
    /// </summary>
    public enum LogLevel
    {
        Normal,
        High,
        // Names the older services pass; the message type still decides the log level.
        Error,
        ERROR,
        error,
        Info,
        DebugExtra,
        debug,
        Debug,
        verbose,
        important,
        DEBUG,
        WARN,
        INFO,
        Informational,
        LOG_ERROR,
        LOG_INFORMATION,
        VERBOSE_INFO,
        Errors
    }

    /// <summary>
    /// Message type passed to LogManager.WriteLog; it decides the log level.
    /// </summary>
    public enum LogMessageType
    {
        Information,
        Warning,
        Error,
        FatalError,
        Verbose,
        // Names the older services pass.
        Informational,
        ApplicationInformation,
        AuditSecurity,
        SecurityAuditFailure,
        API,
        DatabaseOperationError,
        DatabaseOperationWarning,
        DebugInfo,
        DebugWarning,
        EnterExit,
        ErrorInfo,
        Trace,
        Info,
        StorageCenterLog,
        Exception,
        Normal,
        Fatal,
        INFO,
        ERROR,
        WARNING,
        INFORMATION,
        DebugMessage,
        VERBOSE_LOGGING,
        General
    }
}
