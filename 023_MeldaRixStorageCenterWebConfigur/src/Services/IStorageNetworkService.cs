using MeldaRix.StorageCenter.Common.Utilities;
using MeldaRix.StorageCenter.Web.Configuration.Models;
using MeldaRix.StorageCenter.Web.Configuration.ViewModels;

namespace MeldaRix.StorageCenter.Web.Configuration.Services
{
    /// <summary>
    /// Interface defintion of Storage Network Service
    /// </summary>
    public interface IStorageNetworkService
    {
        /// <summary>
        /// Gets a ViewModel
        /// </summary>
        /// <returns>NetworkingViewModel</returns>
        NetworkingViewModel GetViewModel();

        /// <summary>
        /// Save Proxy Data
        /// </summary>
        /// <param name="viewModel">NetworkingViewModel</param>
        /// <returns>(bool, string)</returns>
        (bool, string) SaveProxyData(NetworkingViewModel viewModel);

        /// <summary>
        /// Gets a Model
        /// </summary>
        /// <returns>NetworkConfig</returns>
        NetworkConfig GetModel();

        /// <summary>
        /// Save Proxy Data
        /// </summary>
        /// <param name="model">NetworkConfig</param>
        /// <returns>CallResult</returns>
        CallResult SaveProxyData(NetworkConfig model);
    }
}
