/*
 * Copies the user agent and seven WOPI headers from a request into a fluent-built operation
 * context, and each absent header becomes an empty string.
 */
using System.Linq;
using System.Net.Http;
using System.Collections.Generic;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Context;

namespace MeldaRix.Storage.Wopi.Context
{
	public class OperationContextService : IOperationContextService
	{
		public IOperationContext Get(HttpRequestMessage request)
		{
			var userAgent = request.Headers.UserAgent.ToString();
			return new OperationContext()
				.WithUserAgent(userAgent)
				.WithWopiCorrelationId(GetHeaderValue(request, "X-WOPI-CorrelationID"))
				.WithWopiSessionId(GetHeaderValue(request, "X-WOPI-SessionId"))
				.WithWopiDeviceId(GetHeaderValue(request, "X-WOPI-DeviceId"))
				.WithWopiTelemetryActivityId(GetHeaderValue(request, "X-WOPI-TelemetryActivityId"))
				.WithWopiClientVersion(GetHeaderValue(request, "X-WOPI-ClientVersion"))
				.WithWopiOverride(GetHeaderValue(request, "X-WOPI-Override"))
				.WithOfficeLockId(GetHeaderValue(request, "X-WOPI-Lock"));
		}

		private string GetHeaderValue(HttpRequestMessage request, string headerName)
		{
			IEnumerable<string> headerValues;
			// Only the first value is used when a header repeats, e.g. two X-WOPI-Lock headers
			// yield the first; null or missing values fall back to empty.
			if (request.Headers.TryGetValues(headerName, out headerValues))
			{
				return headerValues?.FirstOrDefault() ?? string.Empty;
			}

			return string.Empty;
		}
	}
}
