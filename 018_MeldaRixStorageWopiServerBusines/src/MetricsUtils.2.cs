/*
 * Writes one info-level log line per operation, built from the request context, for metrics. The
 * line always carries the operation name, user, user agent and WOPI correlation, session, device,
 * telemetry activity and client version values.
 */
using log4net;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Context;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic
{
    public class MetricsUtils
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MetricsUtils));

        public static void LogDataForMetrics(IOperationContext context)
        {
            // These are the common event properties which can be written, no matter which event it is.
            string telemetryString = $"Event Name: {context.Operation}, User Id: {context.UserId}, User Agent: {context.UserAgent}, " +
                            $"Wopi LogId: {context.WopiCorrelationId}, Wopi Session Id: {context.WopiSessionId}, Wopi Device Id: {context.WopiDeviceId}, " +
                            $"Wopi Telementry Activity Id: {context.WopiTelemetryActivityId}, Wopi Client Version: {context.WopiClientVersion}";

            // Item id and lock id are appended only when they hold non-whitespace text, so their
            // labels never appear with empty values.
            if (!string.IsNullOrWhiteSpace(context.ItemId))
            {
                telemetryString += ", Item Id: " + context.ItemId;
            }

            if (!string.IsNullOrWhiteSpace(context.OfficeLockId))
            {
                telemetryString += ", OfficeLockId: " + context.OfficeLockId;
            }

            Log.Info(telemetryString);
        }
    }
}
