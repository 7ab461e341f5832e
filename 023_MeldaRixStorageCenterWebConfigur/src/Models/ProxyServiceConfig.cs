/*
 * Holds proxy settings as form fields. Unlike NetworkConfig, Port and AuthMode are kept as strings
 * here.
 */
using System.ComponentModel.DataAnnotations;

namespace MeldaRix.StorageCenter.Web.Configuration.Models
{
    public class ProxyServiceConfig
    {
        public bool Enabled { get; set; }

        [DataType(DataType.Text)]
        public string Address { get; set; }

        [DataType(DataType.Text)]
        public string Port { get; set; }

        [DataType(DataType.Text)]
        public string AuthMode { get; set; }

        /// <summary>
        /// EnableBypassAddress switches the use of BypassAddress on and off.
        /// </summary>
        public bool EnableBypassAddress { get; set; }

        [DataType(DataType.Text)]
        public string BypassAddress { get; set; }
    }
}
