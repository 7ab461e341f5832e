namespace MeldaRix.StorageCenter.Wopi.Context
{
    /// <summary>
    /// Provides some information about the original caller, when available.
    /// Primary used by logging resources.
    /// </summary>
    public class WopiCallerInfo
    {
        /// <summary>
        /// Holds caller details copied from the connection and request headers, mainly for logging.
        /// </summary>
        public WopiCallerInfo(string ipAddress, string forwardedFor, string referrer, string userAgent)
        {
            IpAddress = ipAddress;
            ForwardedFor = forwardedFor;
            Referrer = referrer;
            UserAgent = userAgent;
        }

        /// <summary>
        /// Gets the direct IP address of the caller.  Note that this may
        /// be the address of an office online server, load balancer or other
        /// proxy, if the caller is not directly sending the request.
        /// </summary>
        public string IpAddress { get; }

        /// <summary>
        /// Gets the value of the "X-Forwarded-For" request header.  If the
        /// ipAddress is not a proxy, this will be empty.
        /// </summary>
        public string ForwardedFor { get; }

        /// <summary>
        /// Gets the value of the "Referer" request header.  It may be empty,
        /// depending on the HTTP client.
        /// </summary>
        public string Referrer { get; }

        /// <summary>
        /// Gets the value of the "User-Agent" request header, if present
        /// </summary>
        public string UserAgent { get; }
    }
}
