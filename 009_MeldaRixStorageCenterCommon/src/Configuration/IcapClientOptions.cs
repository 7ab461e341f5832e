using System;

namespace MeldaRix.StorageCenter.Common.Configuration
{
    /// <summary>
    /// Settings for the ICAP virus-scanning client.
    /// </summary>
    public class IcapClientOptions
    {
        /// <summary>
        /// Gets or sets a value indicating whether to send identity information to ICAP Server using ICAP X-header field (false) or as an encapsulated REQMOD request header (true)
        /// </summary>
        public bool SendIetfCompatibleUserIdentity { get; init; }

        /// <summary>
        /// Gets or sets timeout (in seconds) ICAP Client is waiting for a response from ICAP Server
        /// </summary>
        public TimeSpan IcapResponseTimeout { get; init; }

        /// <summary>
        /// Gets or sets the IPv4 address to represent the client in the http requests made to the ICAP service.
        /// </summary>
        public string ClientIp { get; init; }

        /// <summary>
        /// Gets or sets the age of cached parsed ICAP OPTIONS responses
        /// </summary>
        public TimeSpan OptionsTTL { get; init; }

        /// <summary>
        /// Gets or sets the HTTP method that will be used in the encapsulated REQMOD request to the ICAP service: PUT or POST.
        /// </summary>
        public string ReqModHttpVerb
        {
            get { return _reqModHttpVerb; }
            init
            {
                // Throws if null is bound, because Trim is called on the value.
                var normalized = value.Trim().ToUpperInvariant();
                // Only POST is kept as given; any other value, such as "get" or an empty string,
                // becomes PUT. For example, " post " becomes "POST".
                _reqModHttpVerb = normalized == "POST" ? normalized : "PUT";
            }
        }

        /// <summary>
        /// Stays empty, not PUT, if the property is never initialized.
        /// </summary>
        private readonly string _reqModHttpVerb = string.Empty;
    }
}
