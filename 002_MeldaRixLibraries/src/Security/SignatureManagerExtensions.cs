/*
 * Adds an overload that reads the zone secret from OnPremise.GetZoneSecret and passes it on to the
 * manager's own GetAuthenticatedXmlSignatureParameters.
 */
using System.Collections.Generic;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.Libraries.StorageCenter;


namespace MeldaRix.Libraries.Security
{
    public static class SignatureManagerExtensions
    {
        public static IEnumerable<XmlSignatureParameters> GetAuthenticatedXmlSignatureParameters(this ISignatureManager signatureManager)
        {
            return signatureManager.GetAuthenticatedXmlSignatureParameters(OnPremise.GetZoneSecret());
        }
    }
}
