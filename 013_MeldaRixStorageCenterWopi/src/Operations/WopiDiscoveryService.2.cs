using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
using MeldaRix.StorageCenter.Wopi.Configuration;

namespace MeldaRix.StorageCenter.Wopi.Operations
{
    public class WopiDiscoveryService : IWopiDiscoveryService
    {
        private const string PROOFKEY_XPATH_EXPRESSION = "//wopi-discovery/proof-key";

        private readonly IConfig _domainConfig;

        public WopiDiscoveryService(IWopiConfig wopiConfig)
        {
            _domainConfig = wopiConfig.ToDomainConfig();
        }

        /// <summary>
        /// Retrieves the Proof Keys[current and old] from Wopi-Discovery page
        /// </summary>
        /// <returns>current and old key as tuple whose first item is current and second item is old</returns>
        public (string? currentKey, string? oldKey) GetProofKeys()
        {
            // The service returns null keys when the discovery page has no proof-key node, and the
            // validator then rejects the request.
            var wopiXmlNode = MeldaRix.Storage.Wopi.Server.BusinessLogic.Utils.GetXmlNodeFromDiscoveryPage(_domainConfig.OwaServerUrl, PROOFKEY_XPATH_EXPRESSION);
            if (wopiXmlNode is not null)
            {
                // If the node exists but has no value or oldvalue attribute, this line throws; the
                // validator catches that and logs it.
                return (wopiXmlNode.Attributes!["value"]!.Value, wopiXmlNode.Attributes["oldvalue"]!.Value);
            }

            return (null, null);
        }
    }
}
