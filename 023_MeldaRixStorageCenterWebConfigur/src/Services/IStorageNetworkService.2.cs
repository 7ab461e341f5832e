/*
 * The networking page's contract. Proxy settings are read and saved either as a view model, with a
 * success flag and error text, or as a NetworkConfig returning CallResult.
 */
using MeldaRix.StorageCenter.Common.Utilities;
using MeldaRix.StorageCenter.Web.Configuration.Models;
using MeldaRix.StorageCenter.Web.Configuration.ViewModels;

namespace MeldaRix.StorageCenter.Web.Configuration.Services
{
    public interface IStorageNetworkService
    {
        public NetworkingViewModel GetViewModel();

        public (bool Success, string Errors) SaveProxyData(NetworkingViewModel viewModel);

        public NetworkConfig GetModel();

        public CallResult SaveProxyData(NetworkConfig model);

    }
}
