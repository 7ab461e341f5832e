/*
 * Maps the proxy and discovery-trust settings of the writable StorageCenterOptions to a
 * NetworkConfig for the Networking page, and writes a submitted one back. GetViewModel adds the
 * page header texts to the snapshot from GetModel. The view-model SaveProxyData unwraps the
 * config, runs the model overload and turns its CallResult into a flag and a message.
 */
#nullable disable
using System;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;
using MeldaRix.StorageCenter.Common.Security;
using MeldaRix.StorageCenter.Common.Utilities;
using MeldaRix.StorageCenter.Web.Configuration.Models;
using MeldaRix.StorageCenter.Web.Configuration.ViewModels;

namespace MeldaRix.StorageCenter.Web.Configuration.Services
{
    /// <summary>
    /// The Networking page: the proxy settings and discovery trust of StorageCenterOptions. The
    /// proxy password is stored protected and never shown.
    /// </summary>
    public class StorageNetworkService : IStorageNetworkService
    {
        private readonly IWritableOptions<StorageCenterOptions> _options;

        public StorageNetworkService(IWritableOptions<StorageCenterOptions> options)
        {
            _options = options;
        }

        public NetworkingViewModel GetViewModel()
        {
            var viewModel = new NetworkingViewModel { NetworkConfig = GetModel() };
            viewModel.SetBasicViewModelProperties("Networking", "Network Settings", "Proxy settings this StorageZones Controller uses for outgoing requests.");
            return viewModel;
        }

        public (bool, string) SaveProxyData(NetworkingViewModel viewModel)
        {
            var result = SaveProxyData(viewModel.NetworkConfig);
            return (result.IsSuccess, result.FailureMessage);
        }

        public NetworkConfig GetModel()
        {
            var options = _options.Value;
            var proxy = options.Proxy;
            // ProxyUserPassword is not filled in from the options, so the stored protected
            // password does not reach the page.
            return new NetworkConfig
            {
                IsProxyEnabled = proxy.IsEnabled,
                ProxyAddress = proxy.Address,
                ProxyPort = proxy.Port,
                ProxyAuthMode = proxy.AuthType,
                ProxyBypassAddress = proxy.BypassList,
                IsProxyBypassLocalEnabled = proxy.BypassOnLocal,
                ProxyUserName = proxy.UserName,
                ProxyDomain = proxy.Domain,
                TrustDiscoveryProxyEgressPolicy = options.TrustDiscoveryProxyEgressPolicy,
                TrustedDiscoveryHosts = options.TrustedDiscoveryHosts
            };
        }

        /// <summary>
        /// All settings are applied in one update, so a single invalid value saves nothing. A
        /// disabled proxy keeps its address and credentials.
        /// </summary>
        public CallResult SaveProxyData(NetworkConfig model)
        {
            // Only a non-empty password is protected; null or empty text goes to SetAuthorization
            // as it is, and a typed password is stored only in its ProtectBase64 form.
            var password = string.IsNullOrEmpty(model.ProxyUserPassword) ? model.ProxyUserPassword : PlatformEncryption.ProtectBase64(model.ProxyUserPassword);
            // Address and port are set only when the proxy is enabled or an address was typed, so
            // switching the proxy off with a blank address cannot fail the save. SetEnabled runs
            // only when enabling or when the stored proxy is on. The port goes as text, e.g. 8080
            // as "8080". Both trust setters run before Eval sees their results.
            return _options.TryUpdate(
                x => model.IsProxyEnabled || !string.IsNullOrEmpty(model.ProxyAddress) ? x.Proxy.SetAddressAndPort(model.ProxyAddress, model.ProxyPort.ToString()) : CallResult.Success(),
                x => x.Proxy.SetAuthorization(model.ProxyAuthMode.ToString(), model.ProxyUserName, password, model.ProxyDomain),
                x => x.Proxy.SetBypassOptions(model.IsProxyBypassLocalEnabled, model.ProxyBypassAddress),
                x => model.IsProxyEnabled || x.Proxy.IsEnabled ? x.Proxy.SetEnabled(model.IsProxyEnabled) : CallResult.Success(),
                x => CallResult.Eval(x.SetTrustDiscoveryProxyEgressPolicy(model.TrustDiscoveryProxyEgressPolicy), x.SetTrustedDiscoveryHosts(model.TrustedDiscoveryHosts)));
        }
    }
}
