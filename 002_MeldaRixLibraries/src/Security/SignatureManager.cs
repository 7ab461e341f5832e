/*
 * Builds the XML signature parameters for authenticated requests: a single entry that signs under
 * the zoneSignature attribute with the supplied zone secret.
 */
using System.Collections.Generic;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.Libraries.StorageCenter;

namespace MeldaRix.Libraries.Security
{
    public class SignatureManager : ISignatureManager
    {
        public IEnumerable<XmlSignatureParameters> GetAuthenticatedXmlSignatureParameters(string zoneSecret)
        {
            return new[]
            {
                new XmlSignatureParameters
                {
                    SignatureAttributeName = "zoneSignature",
                    Secret = zoneSecret,
                }
            };
        }
    }
}
