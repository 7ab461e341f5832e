namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations
{
    /// <summary>
    /// Bundles the arguments for CreateMeldaRixWopiBootStrapperApiUrl. Each value is set once in
    /// the constructor and none is checked for null or empty.
    /// </summary>
    public class CreateBootstrapperUrlRequest
    {
        public string ZoneId { get; }

        public string UserId { get; }

        public string StreamId { get; }

        public string ShareId { get; }

        public string LogId { get; }

        public string ParentStreamId { get; }

        public string MeldaRixCorrelationId { get; }

        public CreateBootstrapperUrlRequest(string zoneId, string userId, string streamId, string shareId, string logId, string parentStreamId, string meldaRixCorrelationId)
        {
            ZoneId = zoneId;
            UserId = userId;
            StreamId = streamId;
            ShareId = shareId;
            LogId = logId;
            ParentStreamId = parentStreamId;
            MeldaRixCorrelationId = meldaRixCorrelationId;
        }
    }
}
