/*
 * Carries the Networking page's NetworkConfig, which starts empty rather than null.
 */
using MeldaRix.StorageCenter.Web.Configuration.Models;

namespace MeldaRix.StorageCenter.Web.Configuration.ViewModels
{
    public class NetworkingViewModel : BaseViewModel
    {
        public NetworkConfig NetworkConfig { get; set; } = new NetworkConfig();
    }
}
