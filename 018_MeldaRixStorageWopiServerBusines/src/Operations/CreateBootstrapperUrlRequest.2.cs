/*
 * Immutable carrier for the ids passed to the request-based CreateMeldaRixWopiBootStrapperApiUrl
 * overload; the constructor stores its arguments as given, with no null checks.
 */
namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations
{
    public class CreateBootstrapperUrlRequest
    {
        public string ZoneId { get; }
        public string UserId { get; }
        public string StreamId { get; }
        public string ShareId { get; }
        public string LogId { get; }
        public string ParentStreamId { get; }
        public string MeldaRixCorrelationId { get; }

        /// <summary>
        /// All seven parameters are strings, so swapped arguments compile without error; keep the
        /// order zone, user, stream, share, log, parent stream, correlation.
        /// </summary>
        public CreateBootstrapperUrlRequest(string zoneId, string userId, string streamId, string shareId, string logId, 
            string parentStreamId, string meldaRixCorrelationId)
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
