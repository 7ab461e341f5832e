/*
 * Helpers that read WOPI request data from an HttpRequestMessage: a log-state builder that records
 * method, path and selected X-WOPI headers, a header joiner, and a lookup of the per-request
 * WopiActionState kept in the request properties.
 */
namespace MeldaRix.Storage.Wopi.Extensions {
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using MeldaRix.Storage.Wopi.Context;
    

    public static class HttpRequestMessageExtensions {

        /// <summary>
        /// Method and path are always recorded for a non-null request; each listed header is added
        /// only when present, under the log name given beside it, so absent headers leave no key at
        /// all.
        /// </summary>
        public static IDictionary<string, object> ToLogState(this HttpRequestMessage request, IDictionary<string, object> additionalFields = null) {
            var state = new Dictionary<string, object>();
            if (request != null) {

                state.Add("Method", request.Method.ToString());
                state.Add("Path", request.RequestUri.AbsolutePath);

               
                AddHeaderToLogState(request, "X-WOPI-CorrelationID", "WopiCorrelationID_logId", ref state);
                AddHeaderToLogState(request, "X-WOPI-SessionId", "WopiSessionId", ref state);
                AddHeaderToLogState(request, "X-WOPI-DeviceId", "WopiDeviceId", ref state);
                AddHeaderToLogState(request, "X-WOPI-TelemetryActivityId", "WopiTelementryActivityId", ref state);
                AddHeaderToLogState(request, "X-WOPI-ClientVersion", "WopiClientVersion", ref state);
                AddHeaderToLogState(request, "X-WOPI-Override", "WopiOverride", ref state);
                AddHeaderToLogState(request, "X-WOPI-HostNativeFileName", "WopiHostNativeFileName", ref state);
                AddHeaderToLogState(request, "X-WOPI-MachineName", "WopiMachineName", ref state);

            }

            // Add any additional fields.
            if (additionalFields != null) {
                foreach (var kvp in additionalFields) {
                    state.Add(kvp.Key, kvp.Value);
                }
            }

            return state;
        }

        /// <summary>
        /// Joins every value of a header with ", ", so values a and b give "a, b"; returns null
        /// when the header is absent. Content headers are not searched because only request.Headers
        /// is read.
        /// </summary>
        public static string GetRequestHeaderCombinedValue(this HttpRequestMessage request, string headerName) {
            string headerValue = null;

            if (request.Headers.TryGetValues(headerName, out var values)) {
                if (values != null) {
                    headerValue = string.Join(", ", values);
                }
            }
            
            return headerValue;
        }

        /// <summary>
        /// Only the first value of a repeated header is logged.
        /// </summary>
        private static void AddHeaderToLogState(HttpRequestMessage request, string headerName, string stateName, ref Dictionary<string, object> state) {
            if (request.Headers.TryGetValues(headerName, out var headerValue)) {
                state.Add(stateName, headerValue.FirstOrDefault());
            }
        }

        /// <summary>
        /// Yields null when the ActionState property is missing or holds an object of another type,
        /// since as returns null on a type mismatch.
        /// </summary>
        public static WopiActionState GetWopiActionState(this HttpRequestMessage request) {
            request.Properties.TryGetValue("ActionState", out var contextAsObject);
            return contextAsObject == null ? null : contextAsObject as WopiActionState;
        }
    }
    
}
