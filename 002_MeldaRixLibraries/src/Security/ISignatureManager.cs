/*
 * Declares deriving the signature parameter sets for AuthenticatedXml from a zone secret.
 */
using System;
using System.Collections.Generic;
using MeldaRix.Libraries.RemoteStorage;

namespace MeldaRix.Libraries.Security
{
    public interface ISignatureManager
    {
        IEnumerable<XmlSignatureParameters> GetAuthenticatedXmlSignatureParameters(string zoneSecret);
    }
}
