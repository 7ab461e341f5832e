using System.Runtime.CompilerServices;
using MeldaRix.Api.Client;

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
    public class OperationContext : IOperationContext
    {
        // Operation context
        public string Operation { get; private set; }

        /// <summary>
        /// Every property has a private setter, so the With methods below are the only way to
        /// change a value. A property that is never set stays null.
        /// </summary>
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

        // Adding a fluent interface for cleaner construction: more readable and maintainable code
        public IOperationContext WithOperation(string operation)
        {
            // This changes the current instance instead of returning a copy. Every holder of the
            // same reference sees the new value. Calling a With method again overwrites the
            // earlier value, and null is stored as given.
            Operation = operation;
            return this;
        }

        /// <summary>
        /// Each With method returns this same object, so calls can be chained in any order on one
        /// context.
        /// </summary>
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
