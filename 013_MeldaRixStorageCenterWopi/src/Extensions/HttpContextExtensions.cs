using System.Text.Json;

using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Primitives;

using MeldaRix.StorageCenter.Wopi.Context;

namespace MeldaRix.StorageCenter.Wopi.Extensions
{
    public static class HttpContextExtensions
    {
        /// <summary>
        /// Normalizes WOPI request object to be SlimLog compatible
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static IDictionary<string, object> ToLogState(this HttpRequest request, IDictionary<string, object>? additionalFields = null)
        {
            // A null request yields only the extra fields, and extra keys that match header log
            // names make Add throw.
            var state = new Dictionary<string, object>();
            if (request != null)
            {
                state.Add("Method", request.Method.ToString());
                state.Add("Path", request.Path);
                // Each header is logged under a name of its own, and only when the header is
                // present.
                AddHeaderToLogState(request, "X-WOPI-CorrelationID", "WopiCorrelationID_logId", ref state);
                AddHeaderToLogState(request, "X-WOPI-SessionId", "WopiSessionId", ref state);
                AddHeaderToLogState(request, "X-WOPI-DeviceId", "WopiDeviceId", ref state);
                AddHeaderToLogState(request, "X-WOPI-TelemetryActivityId", "WopiTelementryActivityId", ref state);
                AddHeaderToLogState(request, "X-WOPI-ClientVersion", "WopiClientVersion", ref state);
                AddHeaderToLogState(request, "X-WOPI-Override", "WopiOverride", ref state);
                AddHeaderToLogState(request, "X-WOPI-HostNativeFileName", "WopiHostNativeFileName", ref state);
                AddHeaderToLogState(request, "X-WOPI-MachineName", "WopiMachineName", ref state);
            }
            if(additionalFields != null){
                foreach (var field in additionalFields!){
                    state.Add(field.Key, field.Value);
                }
            }
            return state;
        }

        /// <summary>
        /// This returns null when the header is absent and an empty string when it is present but
        /// empty.
        /// </summary>
        public static string? GetRequestHeaderCombinedValue(this HttpRequest request, string headerName)
        {
            string? headerValue = null;

            if (request.Headers.Keys.Contains(headerName))
            {
                var beforeDeduplication = request.Headers[headerName];
                // Casting StringValues to string already joins repeated values with commas, so the
                // outer Join only passes that string through.
                headerValue = string.Join(", ", StringValues.IsNullOrEmpty(beforeDeduplication) ? string.Empty : (string)beforeDeduplication!);
            }

            return headerValue;
        }

        private static void AddHeaderToLogState(HttpRequest request, string headerName, string stateName, ref Dictionary<string, object> state)
        {
            if (request.Headers.Keys.Contains(headerName))
            {
                // Only the first value of a repeated header is logged.
                var headerValue = request.Headers[headerName].FirstOrDefault();
                state.Add(stateName, headerValue!);
            }
        }

        /// <summary>
        /// Gets the WopiActionState associated with the http request
        /// </summary>
        /// <param name="context">Http context object</param>
        public static WopiActionState? GetWopiActionState(this HttpContext context)
        {
            // The item must be stored under the key "ActionState". A missing item, or one of
            // another type, gives null.
            context.Items.TryGetValue("ActionState", out var actionState);
            if (actionState == null) return null;

            return actionState as WopiActionState;
        }

        /// <summary>
        /// Writes http status code 200 with content to the response object
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static IResult Ok(this HttpContext context){
            // The "Success" text goes into the HTTP reason phrase, not the body.
            return context.BuildResponse(StatusCodes.Status200OK, "Success");
        }

         /// <summary>
        /// Writes http status code 200 with json content to the response object
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static IResult OkJson(this HttpContext context, object value){
            // A null naming policy keeps property names exactly as declared in .NET, instead of
            // converting them to camelCase.
            return Results.Json(value, options:DefaultJsonOptions, statusCode:StatusCodes.Status200OK);
        }


         /// <summary>
        /// Writes http status code 200 with stream content to the response object
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static IResult OkStream(this HttpContext context, Stream stream, string contentType){
            // This helper does not apply its own status code.
            return Results.Stream(stream, contentType);
        }

        /// <summary>
        /// Writes http status code 200 with text content to the response object
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static IResult OkText(this HttpContext context, string value){
            return Results.Text(value, statusCode:StatusCodes.Status200OK);
        }


        /// <summary>
        /// Writes http status code 400 to the response object
        /// </summary>
        /// <param name="context"></param>
        /// <param name="reasonPhrase"></param>
        /// <returns></returns>
        public static IResult BadRequest(this HttpContext context, string? reasonPhrase = null){
            // A null reason phrase falls back to "Bad Request".
            return context.BuildResponse(StatusCodes.Status400BadRequest, reasonPhrase?? "Bad Request");
        }

        /// <summary>
        /// Writes http status code 401 to the response object
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static IResult Unauthorized(this HttpContext context){
            return context.BuildResponse(StatusCodes.Status401Unauthorized, "Invalid Access Token");
        }

        /// <summary>
        /// Writes http status code 404 to the response object
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static IResult NotFound(this HttpContext context){
            return context.BuildResponse(StatusCodes.Status404NotFound, "File Unknown/User Unauthorized");
        }

        /// <summary>
        /// Writes http status code 409 to the response object
        /// </summary>
        /// <param name="context"></param>
        /// <param name="reasonPhrase"></param>
        /// <returns></returns>
        public static IResult Conflict(this HttpContext context, string? reasonPhrase = null){
            // A null reason phrase falls back to the lock-mismatch text.
            return context.BuildResponse(StatusCodes.Status409Conflict, reasonPhrase?? "Lock mismatch/Locked by another interface");
        }

        /// <summary>
        /// Writes http status code 500 to the response object
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static IResult InternalServerError(this HttpContext context){
            return context.BuildResponse(StatusCodes.Status500InternalServerError, "Server Error");
        }

        /// <summary>
        /// Writes http status code 500 with json content to the response object
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static IResult InternalServerErrorJson(this HttpContext context, object value){
            // This uses the same naming options as OkJson, so error bodies keep the property names
            // as declared.
            return Results.Json(value, options:DefaultJsonOptions, statusCode:StatusCodes.Status500InternalServerError);
        }

        /// <summary>
        /// Writes http status code 501 to the response object
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static IResult NotImplemented(this HttpContext context){
            return context.BuildResponse(StatusCodes.Status501NotImplemented, "Unsupported");
        }

        /// <summary>
        /// Writes the status code and reasonPhrase to the response object
        /// </summary>
        /// <param name="context"></param>
        /// <param name="statusCode"></param>
        /// <param name="reasonPhrase"></param>
        /// <returns></returns>
        public static IResult BuildResponse(this HttpContext context, int statusCode, string? reasonPhrase = "")
        {
            // The reason phrase is set on the response feature straight away, before the result
            // runs. Callers must therefore only call this helper for the response they actually
            // return.
            context.Features.Get<IHttpResponseFeature>()!.ReasonPhrase = reasonPhrase;
            // The result carries no body, only the status code.
            return Results.StatusCode(statusCode);
        }

        /// <summary>
        /// This single options instance is shared by every JSON result.
        /// </summary>
        private static JsonSerializerOptions DefaultJsonOptions = new(){
            PropertyNamingPolicy = null,
        };
    }
}
