/*
 * Builds an IOperationContext from an HTTP request by reading the User-Agent header and a fixed
 * set of X-WOPI headers, including the lock and override headers. The values are chained through
 * With calls on a new OperationContext. A header that is missing becomes an empty string, never
 * null.
 */
using Microsoft.AspNetCore.Http;
using System.Linq;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Context;

namespace MeldaRix.StorageCenter.Wopi.Context
{
    public class OperationContextService : IOperationContextService
    {
        public IOperationContext Get(HttpRequest request)
        {
            var userAgent = request.Headers.UserAgent.ToString();

            return
                new OperationContext().
                    WithUserAgent(userAgent).
                    WithWopiCorrelationId(GetHeaderValue(request, "X-WOPI-CorrelationID")).
                    WithWopiSessionId(GetHeaderValue(request, "X-WOPI-SessionId")).
                    WithWopiDeviceId(GetHeaderValue(request, "X-WOPI-DeviceId")).
                    WithWopiTelemetryActivityId(GetHeaderValue(request, "X-WOPI-TelemetryActivityId")).
                    WithWopiClientVersion(GetHeaderValue(request, "X-WOPI-ClientVersion")).
                    WithWopiOverride(GetHeaderValue(request, "X-WOPI-Override")).
                    WithOfficeLockId(GetHeaderValue(request, "X-WOPI-Lock"));
        }

        private string GetHeaderValue(HttpRequest request, string headerName)
        {
            // Only the first value of a repeated header is used. An absent header gives an empty
            // StringValues, so FirstOrDefault returns null and ?? turns that into an empty string.
            return request.Headers[headerName].FirstOrDefault() ?? string.Empty;
        }
    }
}
