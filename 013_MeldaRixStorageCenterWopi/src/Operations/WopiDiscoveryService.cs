/*
 * Reads the current and previous WOPI proof keys from the discovery document at the configured
 * OwaServerUrl, taking the proof-key element's value and oldvalue attributes.
 */
using System.Xml;
using MeldaRix.Storage.Wopi.Server.BusinessLogic;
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

        public (string? ProofKey, string? OldProofKey) GetProofKeys()
        {
            XmlNode? node =
                Utils.GetXmlNodeFromDiscoveryPage(_domainConfig.OwaServerUrl, PROOFKEY_XPATH_EXPRESSION);
            // A missing proof-key element gives (null, null). An element that lacks either
            // attribute throws NullReferenceException despite the ! operators, and
            // ProofKeyValidator catches that.
            if (node == null)
            {
                return (null, null);
            }
            var proofKey = node.Attributes!["value"]!.Value;
            var oldProofKey = node.Attributes!["oldvalue"]!.Value;
            return (proofKey, oldProofKey);
        }
    }
}
