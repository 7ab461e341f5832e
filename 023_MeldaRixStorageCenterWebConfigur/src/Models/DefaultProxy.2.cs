/*
 * Proxy settings with an on switch, address, port, a local-bypass switch and a list of bypassed
 * addresses.
 */
namespace MeldaRix.StorageCenter.Web.Configuration.Models
{
    public class DefaultProxy
    {
        public bool Enabled { get; set; }
        public string? ProxyAddress { get; set; }
        public int ProxyPort { get; set; }
        public bool BypassOnLocal { get; set; }
        public List<string> BypassList { get; set; }

        public DefaultProxy()
        {
            // The list is created here so callers can add entries without first checking for null.
            this.BypassList = new List<string>();
        }
    }
}
