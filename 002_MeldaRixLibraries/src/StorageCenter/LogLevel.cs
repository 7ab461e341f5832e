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
        Errors,
        // Names the Documentum connector (020) passes.
        OPERATION_DETAILS,
        Trace,
        TRACE,
        Medium,
        Off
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
        General,
        // Names the Documentum connector (020) passes.
        METHOD_BEGIN,
        Response,
        Outgoing,
        Incoming,
        EXCEPTION,
        Unexpected,
        OUTGOING_CALL,
        INCOMING_CALL,
        Debug,
        DEBUG,
        DATABASE,
        TRACE,
        // The SharePoint connector's (017) name.
        Security
    }
}
