/*
 * Holds per-request identifiers such as operation, user, user agent, the WOPI correlation,
 * session, device and telemetry ids, client version, item, lock id and override, and lets callers
 * fill them through chained With calls. Every With method writes its property on the same instance
 * and returns that instance, so new OperationContext().WithUserId(u).WithItemId(i) yields one
 * object, not a series of copies. Anyone holding an earlier reference therefore sees later With
 * calls. Properties never set stay null.
 */
namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Context
{
    public interface IOperationContext
    {
        string Operation { get; }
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

        /// <summary>
        /// The With members return the interface type, so a chain can continue without casting back
        /// to the concrete class.
        /// </summary>
        IOperationContext WithOperation(string operation);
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

    /// <summary>
    /// Private setters make the With methods the only way to change a value; there is no
    /// constructor that takes values, so a fresh instance starts with every property null.
    /// </summary>
    public class OperationContext : IOperationContext
    {
        public string Operation { get; private set; }
        public string UserId { get; private set; }
        public string UserAgent { get; private set; }
        public string WopiCorrelationId { get; private set; }
        public string WopiSessionId { get; private set; }
        public string WopiDeviceId { get; private set; }
        public string WopiTelemetryActivityId { get; private set; }
        public string WopiClientVersion { get; private set; }
        public string ItemId { get; private set; }
        public string OfficeLockId { get; private set; }
        public string WopiOverride { get; private set; }

        /// <summary>
        /// Calling a With method twice keeps only the last value, and passing null clears the
        /// property.
        /// </summary>
        public IOperationContext WithOperation(string operation)
        {
            Operation = operation;
            // Returning this rather than a new object is what makes the chain mutate in place.
            return this;
        }
        public IOperationContext WithUserId(string userId)
        {
            UserId = userId;
            return this;
        }
        public IOperationContext WithUserAgent(string userAgent)
        {
            UserAgent = userAgent;
            return this;
        }
        public IOperationContext WithWopiCorrelationId(string wopiCorrelationId)
        {
            WopiCorrelationId = wopiCorrelationId;
            return this;
        }
        public IOperationContext WithWopiSessionId(string wopiSessionId)
        {
            WopiSessionId = wopiSessionId;
            return this;
        }
        public IOperationContext WithWopiDeviceId(string wopiDeviceId)
        {
            WopiDeviceId = wopiDeviceId;
            return this;
        }
        public IOperationContext WithWopiTelemetryActivityId(string wopiTelemetryActivityId)
        {
            WopiTelemetryActivityId = wopiTelemetryActivityId;
            return this;
        }
        public IOperationContext WithWopiClientVersion(string wopiClientVersion)
        {
            WopiClientVersion = wopiClientVersion;
            return this;
        }
        public IOperationContext WithItemId(string itemId)
        {
            ItemId = itemId;
            return this;
        }
        public IOperationContext WithOfficeLockId(string officeLockId)
        {
            OfficeLockId = officeLockId;
            return this;
        }
        public IOperationContext WithWopiOverride(string wopiOverride)
        {
            WopiOverride = wopiOverride;
            return this;
        }
    }
}
