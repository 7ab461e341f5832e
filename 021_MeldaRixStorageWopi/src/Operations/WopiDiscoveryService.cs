/*
 * Reads the current and previous proof keys from the WOPI discovery XML at the configured app URL,
 * taking the value and oldvalue attributes of the proof-key element.
 */
namespace MeldaRix.Storage.Wopi.Operations {
    using System;
    using System.Xml;
    using MeldaRix.Storage.Wopi.Configuration;
    using MeldaRix.Storage.Wopi.Server.BusinessLogic;

    public class WopiDiscoveryService : IWopiDiscoveryService {
        private const string PROOFKEY_XPATH_EXPRESSION = "//wopi-discovery/proof-key";

        public (String proofKey, String oldProofKey) GetProofKeys() {
            XmlNode discoveryNode = Utils.GetXmlNodeFromDiscoveryPage(
                WopiConfigProvider.WopiAppUrl(),
                PROOFKEY_XPATH_EXPRESSION
            );

            // A missing proof-key element gives (null, null), which ProofKeyValidator rejects as
            // having no keys.
            if (discoveryNode == null) {
                return (null, null);
            }
            return (discoveryNode.Attributes["value"].Value, discoveryNode.Attributes["oldvalue"].Value);
        }
    }
}
