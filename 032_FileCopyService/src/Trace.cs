namespace FileCopyService
{
    /// <summary>
    /// The copy service's names for the storage center log levels and message types, passed to LogManager.
    /// </summary>
    public static class Trace
    {
        public static class LogLevel
        {
            public const MeldaRix.Libraries.StorageCenter.LogLevel Debug = MeldaRix.Libraries.StorageCenter.LogLevel.Normal;
            public const MeldaRix.Libraries.StorageCenter.LogLevel Error = MeldaRix.Libraries.StorageCenter.LogLevel.High;
        }

        public static class LogMessageType
        {
            public const MeldaRix.Libraries.StorageCenter.LogMessageType Info = MeldaRix.Libraries.StorageCenter.LogMessageType.Information;
            public const MeldaRix.Libraries.StorageCenter.LogMessageType Error = MeldaRix.Libraries.StorageCenter.LogMessageType.Error;
        }
    }
}
