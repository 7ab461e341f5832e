/*
 * Copies the User-Agent and WOPI protocol headers of a request into a new OperationContext through
 * its chained With methods.
 */
using Microsoft.AspNetCore.Http;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Context;
using System.Linq;

namespace MeldaRix.StorageCenter.Wopi.Context
{
    public class OperationContextService : IOperationContextService
    {
        public IOperationContext Get(HttpRequest request)
        {
            // StringValues.ToString joins repeated header values with commas and gives an empty
            // string when the header is absent.
            var userAgent = request.Headers["User-Agent"].ToString();

            var operationContext = new OperationContext()
                .WithUserAgent(userAgent)
                .WithWopiCorrelationId(GetHeaderValue(request, "X-WOPI-CorrelationID"))
                .WithWopiSessionId(GetHeaderValue(request, "X-WOPI-SessionId"))
                .WithWopiDeviceId(GetHeaderValue(request, "X-WOPI-DeviceId"))
                .WithWopiTelemetryActivityId(GetHeaderValue(request, "X-WOPI-TelemetryActivityId"))
                .WithWopiClientVersion(GetHeaderValue(request, "X-WOPI-ClientVersion"))
                .WithWopiOverride(GetHeaderValue(request, "X-WOPI-Override"))
                .WithOfficeLockId(GetHeaderValue(request, "X-WOPI-Lock"));

            return operationContext;
        }

        private string GetHeaderValue(HttpRequest request, string headerName)
        {
            // Only the first value of a repeated header is kept, and a missing header becomes an
            // empty string rather than null.
            return request.Headers[headerName].FirstOrDefault() ?? string.Empty;
        }
    }
}
