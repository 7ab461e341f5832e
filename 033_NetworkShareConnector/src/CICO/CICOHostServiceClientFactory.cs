/*
 * Builds WCF clients for the CICO host service. GetCicoServiceClient reads the endpoint address
 * from ICicoUtility, pairs it with the named NetTcpBinding configuration, and can raise the
 * Windows impersonation level. When no endpoint is available, it logs a warning and returns null
 * instead of throwing, so every caller must check for null.
 */
using CICOHostLibrary.Model;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Logging;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;
using System;
using System.ServiceModel;

namespace NetworkShareConnector.CICO
{
    public class CICOHostServiceClientFactory : ICICOHostServiceClientFactory
    {
        /// <summary>
        /// Default constructor for callers that do not inject dependencies. It chains to the
        /// injecting constructor with CicoUtility and SzcLogger, so the same null checks apply.
        /// </summary>
        public CICOHostServiceClientFactory() : this(new CicoUtility(), new SzcLogger<CICOHostServiceClientFactory>()) { }

        public CICOHostServiceClientFactory(ICicoUtility cicoUtility, ILogger<CICOHostServiceClientFactory> logger)
        {
            _cicoUtility = cicoUtility ?? throw new ArgumentNullException(nameof(cicoUtility));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Creates CICOHostServiceClient object using the cico endpoint uri.
        /// </summary>
        /// <returns>Instance of CICOHostServiceClient class, or null if no endpoint is configured.</returns>
        public CICOHostServiceClient GetCicoServiceClient(bool allowImpersonation)
        {
            var endpoint = _cicoUtility.GetCicoEndpoint();
            if (string.IsNullOrEmpty(endpoint))
            {
                _logger.LogWarning("Cico endpoint is null or empty");
                return null;
            }

            var client = new CICOHostServiceClient(ENDPOINT_CONFIGURATION_NAME, endpoint);
            if (allowImpersonation)
            {
                // The Impersonation level lets the service act as the caller's Windows identity on
                // its own machine. Without the flag, the client keeps its default level.
                client.ClientCredentials.Windows.AllowedImpersonationLevel = System.Security.Principal.TokenImpersonationLevel.Impersonation;
            }
            return client;
        }


        private const string ENDPOINT_CONFIGURATION_NAME = "NetTcpBinding_ICICOHostService";
        private readonly ICicoUtility _cicoUtility;
        private readonly ILogger<CICOHostServiceClientFactory> _logger;
    }
}
