namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Context
{
    /// <summary>
    /// Logging context.
    /// OperationContext principle works in the following way:
    /// -At the highest codepath layer, create an instance using the constructor
    /// -Set all fields available to the system
    /// -At lower code path layers, set specific fields and read currently available fields if needed
    /// -Pass the OperationContext object "Down the stack" by reference
    /// </summary>
    public interface IOperationContext
    {
        // Operation context
        string Operation { get; }
        /// <summary>
        /// Consumers only read these values, which are set through the With methods. Any value that
        /// was never set reads as null in OperationContext.
        /// </summary>
        string UserId { get; }
        string UserAgent { get; }
        string WopiCorrelationId { get; }
        string WopiSessionId { get; }
        string WopiDeviceId { get; }
        string WopiTelemetryActivityId { get; }
        string WopiClientVersion { get; }
        string ItemId { get; }
        string OfficeLockId { get; }
        string WopiOverride { get; }

        // Fluent methods for building the context
        IOperationContext WithOperation(string operation);
        /// <summary>
        /// Each With method returns the context, so settings chain, for example
        /// ctx.WithUserId(u).WithItemId(i).
        /// </summary>
        IOperationContext WithUserId(string userId);
        IOperationContext WithUserAgent(string userAgent);
        IOperationContext WithWopiCorrelationId(string wopiCorrelationId);
        IOperationContext WithWopiSessionId(string wopiSessionId);
        IOperationContext WithWopiDeviceId(string wopiDeviceId);
        IOperationContext WithWopiTelemetryActivityId(string wopiTelemetryActivityId);
        IOperationContext WithWopiClientVersion(string wopiClientVersion);

        IOperationContext WithItemId(string itemId);

        IOperationContext WithOfficeLockId(string officeLockId);
        IOperationContext WithWopiOverride(string wopiOverride);
    }
}
