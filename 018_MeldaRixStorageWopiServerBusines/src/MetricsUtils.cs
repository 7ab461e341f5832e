/*
 * Writes one info-level log line per operation for metrics. The line is built from a fixed set of
 * fields read off the operation context. The item id and the Office lock id are appended only when
 * they hold non-whitespace text, so lines for calls without them stay shorter.
 */
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Context;
using log4net;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic
{
    public class MetricsUtils
    {
        private static ILog Log = LogManager.GetLogger(typeof(MetricsUtils));

        public static void LogDataForMetrics(IOperationContext context)
        {
            // THESE ARE THE ONLY PROPERTIES THAT SHOULD BE LOGGED FOR METRICS DO NOT ADD OTHER PROPERTIES HERE
            string dataForMetricsInstrumentation = $"Event Name: {context.Operation}, User Id: {context.UserId}, User Agent: {context.UserAgent}, " +
                $"Wopi LogId: {context.WopiCorrelationId}, Wopi Session Id: {context.WopiSessionId}, Wopi Device Id: {context.WopiDeviceId}, " +
                $"Wopi Telementry Activity Id: {context.WopiTelemetryActivityId}, Wopi Client Version: {context.WopiClientVersion}";

            // Null, empty or whitespace-only ids are left out entirely rather than logged with a
            // blank label.
            if (!string.IsNullOrWhiteSpace(context.ItemId))
            {
                dataForMetricsInstrumentation += $", Item Id: {context.ItemId}";
            }

            if (!string.IsNullOrWhiteSpace(context.OfficeLockId))
            {
                dataForMetricsInstrumentation += $", OfficeLockId: {context.OfficeLockId}";
            }

            Log.Info(dataForMetricsInstrumentation);
        }
    }
}
