// Stands in for the maker's API client SDK (MeldaRix.Api.Client): client configuration.
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using MeldaRix.Api.Client.Logging;

namespace MeldaRix.Api.Client
{
    /// <summary>Settings of one client: proxy, timeout (milliseconds), logging and cultures.</summary>
    public class Configuration
    {
        public IWebProxy ProxyConfiguration { get; set; }
        public int HttpTimeout { get; set; } = 100000;
        public ILogger Logger { get; set; }
        public bool LogFullResponse { get; set; }
        public bool LogCookiesAndHeaders { get; set; }
        public bool LogPersonalInformation { get; set; }
        public IEnumerable<CultureInfo> SupportedCultures { get; set; }

        public static Configuration Default()
        {
            return new Configuration();
        }
    }
}
