namespace MeldaRix.StorageCenter.Wopi.Constants
{
    /// <summary>
    /// Defines well-known variables used by the ContextBuilderFilter and related filters.
    /// </summary>
    public static class RequestContext
    {
        /// <summary>
        /// The key to access the BaseFileInfo object created by the filter.
        /// </summary>
        public const string BaseFileInfoKey = "BaseFileInfo";

        /// <summary>
        /// The key to access the BaseContainerInfo object created by the filter.
        /// </summary>
        public const string BaseContainerInfoKey = "BaseContainerInfo";

        /// <summary>
        /// The key to access the BaseEcoSystemInfo object created by the filter.
        /// </summary>
        public const string BaseEcoSystemInfoKey = "BaseEcoSystemInfo";

        /// <summary>
        /// The key to access the logId string.
        /// </summary>
        public const string LogIdKey = "LogId";

        /// <summary>
        /// The key to access the complete application URL string.
        /// </summary>
        public const string CompleteWopiAppUrlKey = "CompleteWopiAppUrl";

        /// <summary>
        /// The name of the header the load balancer uses to store the forwarding IP's.
        /// </summary>
        public const string ForwardedForHeaderName = "X-Forwarded-For";

        /// <summary>
        /// The name of the HTTP referrer header.
        /// </summary>
        public const string ReferrerHeaderName = "Referer";

        /// <summary>
        /// The name of the HTTP user agent header.
        /// </summary>
        public const string UserAgentHeaderName = "User-Agent";

        /// <summary>
        /// The name of property that can be used for logging, tracing, etc., to help correlate events across a request.
        /// </summary>
        public const string SfCorrelationIdPropertyName = "MeldaRixCorrelationId";
    }
}
