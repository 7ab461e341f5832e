/*
 * Holds string constants shared across the WOPI server: bot identifiers, reason phrases tied to
 * HTTP status codes, and the keys and header names used when building request context.
 */
namespace MeldaRix.StorageCenter.Wopi.Constants
{
    public static class ApiConstants
    {
        public const string BotId = "*wopi-onprem";
        public const string BotIdSendNotifications = "*wopi-onprem-sendnotifications";
    }

    /// <summary>
    /// Each phrase's name ends with the status code it goes with.
    /// </summary>
    public static class ReasonPhrases
    {
        public const string Success200 = "Success";
        public const string Unauthorized401 = "Invalid Access Token";
        public const string NotFound404 = "File Unknown/User Unauthorized";
        public const string Conflict409 = "Lock mismatch/Locked by another interface";
        public const string InternalServerError500 = "Server Error";
        public const string NotImplemented501 = "Unsupported";
    }

    public static class RequestContext
    {
        public const string BaseFileInfoKey = "BaseFileInfo";
        public const string BaseContainerInfoKey = "BaseContainerInfo";
        public const string BaseEcoSystemInfoKey = "BaseEcoSystemInfo";
        public const string LogIdKey = "LogId";
        public const string CompleteWopiAppUrlKey = "CompleteWopiAppUrl";
        /// <summary>
        /// Read by WopiActionStateFactory.GetCallerInfo, together with the Referer and User-Agent
        /// names, to build caller info; Referer keeps the HTTP header's own spelling.
        /// </summary>
        public const string ForwardedForHeaderName = "X-Forwarded-For";
        public const string ReferrerHeaderName = "Referer";
        public const string UserAgentHeaderName = "User-Agent";
        /// <summary>
        /// Property name looked up in token data by RetrieveMeldaRixCorrelationId.
        /// </summary>
        public const string SfCorrelationIdPropertyName = "MeldaRixCorrelationId";
    }
}
