/*
 * Form model for the Networking page: proxy switch, address and port, authentication mode, bypass
 * address and local-bypass switch, and proxy credentials. NetworkingModel loads it from
 * IStorageNetworkService and saves it back through the same service.
 */
using MeldaRix.StorageCenter.Common.Configuration;
using System.ComponentModel.DataAnnotations;

namespace MeldaRix.StorageCenter.Web.Configuration.Models
{
    public class NetworkConfig
    {
        // Proxy Server
        [DataType(DataType.Text)]
        public bool IsProxyEnabled { get; set; }

        [DataType(DataType.Text)]
        public string? ProxyAddress { get; set; }

        [DataType(DataType.Text)]
        public int ProxyPort { get; set; }

        public HttpProxyAuthType ProxyAuthMode { get; set; }

        // Bypass Proxy
        [DataType(DataType.Text)]
        public string? ProxyBypassAddress { get; set; }

        public bool IsProxyBypassLocalEnabled { get; set; }

        // Credentials
        [DataType(DataType.Text)]
        public string? ProxyUserName { get; set; }

        /// <summary>
        /// The Password DataType makes the form render a masked input for this value.
        /// </summary>
        [DataType(DataType.Password)]
        public string? ProxyUserPassword { get; set; }

        [DataType(DataType.Text)]
        public string? ProxyDomain { get; set; }
    }
}
