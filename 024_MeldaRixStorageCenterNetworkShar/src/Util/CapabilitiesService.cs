/*
 * Decides whether copying items to SF is allowed for this installation. It checks the on-premise
 * control plane first, then the multi-tenant setting, and only then asks the account API for its
 * sharing preference. Any exception along the way is logged and the answer becomes false.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Logging;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util
{
    public class CapabilitiesService : ICapabilitiesService
    {
        private readonly IMeldaRixClientFactory _meldaRixClientFactory;
        private readonly ILogger<CapabilitiesService> _logger;

        /// <summary>
        /// Builds its own client factory and logger for callers that do not inject them.
        /// </summary>
        public CapabilitiesService() : this(new MeldaRixClientFactory(), new SzcLogger<CapabilitiesService>())
        {
        }

        public CapabilitiesService(IMeldaRixClientFactory meldaRixClientFactory, ILogger<CapabilitiesService> logger)
        {
            _meldaRixClientFactory = meldaRixClientFactory ?? throw new ArgumentNullException(nameof(meldaRixClientFactory));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task<bool> CanCopyToSF()
        {
            try
            {
                // Without a control plane the answer is false, whatever the multi-tenant setting
                // or account preference says.
                if (!Libraries.StorageCenter.OnPremise.HasControlPlane())
                {
                    return false;
                }

                // Multi-tenant installations return true without creating a client or making a
                // network request.
                if (Libraries.StorageCenter.Configuration.IsMultiTenant)
                {
                    return true;
                }

                var client = await _meldaRixClientFactory.GetMeldaRixClientAsync();
                var preferences = await client.Accounts.GetPreferences().ExecuteAsync();

                // A preference that is missing (null) counts as disabled.
                return preferences.EnableSharingConnectorItems ?? false;
            }
            catch (Exception e)
            {
                // This covers failures in client creation and in the preferences request, so
                // callers only ever see false, never an exception.
                _logger.LogError(e, "An error occurred");
                return false;
            }
            
        }
        
    }
}
