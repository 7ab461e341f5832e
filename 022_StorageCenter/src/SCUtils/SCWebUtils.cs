namespace StorageCenter.SCUtils
{
    using MeldaRix.Api.Common;
    using MeldaRix.Libraries.StorageCenter;
    using MeldaRix.StorageCenter.Web.Shared;
    using System;
    using System.Collections.Specialized;
    using System.Web;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// Request helpers shared by the storage center pages; both methods write their error through
    /// ApiHelper before it reaches the caller.
    /// </summary>
    public static class SCWebUtils
    {
        /// <summary>
        /// Check if base URL is proper and return the URL in the correct format. Otherwise in case of any validation Exception it logs error, write error message, throw again.
        /// </summary>
        /// <param name="baseUrl">The URL to be validated</param>
        /// <param name="logger">An instance of the logger to be used for debugging</param>
        /// <param name="callerContext">A string identifying the context from where this method is called</param>
        /// <returns>The validated base URL</returns>
        public static string ValidateBaseUrlOrEnd(string baseUrl, ILogger logger, string callerContext)
        {
            try
            {
                return SharedUtils.ValidateBaseUrl(baseUrl);
            } 
            catch (ArgumentException)
            {
                string errorMsg = callerContext + ": Invalid baseappurl parameter!";
                logger.LogError(errorMsg);
                ApiHelper.WriteError(errorMsg);
                // Rethrow after writing the error so the caller stops processing this request; the
                // original stack trace is kept.
                throw;
            }
        }
        /// <summary>
        /// The query string comes from HttpContext.Current, but the form comes from the context
        /// argument, so callers must pass the current request's context.
        /// </summary>
        public static NameValueCollection GetRequestKeys(HttpContext context, string dedupeParamsPattern = null)
        {
            // Parse client query string into trusted query string and client query string.
            SharedUtils.ParseQueryString(
                HttpContext.Current.Request.Url.Query.TrimStart('?'),
                SharedUtils.AllowedClientQueryStringParameters,
                out NameValueCollection trustedParameters,
                out NameValueCollection clientParameters
            );
            return Utils.GetUploadParams(trustedParameters, clientParameters, context.Request.Form, dedupeParamsPattern);
        }
    }
}
