namespace MeldaRix.Libraries.StorageCenter
{
    /// <summary>
    /// Importance passed to LogManager.WriteLog; kept for compatibility, the message type decides the log level.
    /// </summary>
    public enum LogLevel
    {
        Normal,
        High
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
        Verbose
    }
}
