/*
 * Decides whether a CORS origin is allowed: first against the trusted domains, and failing that,
 * only while preview is enabled, against the host of the configured Office Online server.
 */
using System;
using System.Collections.Generic;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Security;

namespace MeldaRix.StorageCenter.Wopi.Security;

public static class WopiCorsOriginPolicy
{
    public static bool IsAllowedOrigin(string origin, IEnumerable<string> trustedDomains,
        WopiServerOptions wopiOptions)
    {
        if (TrustedOriginValidator.IsAllowedOrigin(origin, trustedDomains))
        {
            return true;
        }

        var officeOnlineServerUri = wopiOptions.OfficeOnlineServerUri;
        if (!wopiOptions.IsPreviewEnabled
            || officeOnlineServerUri == null
            || !officeOnlineServerUri.IsAbsoluteUri
            || (officeOnlineServerUri.Scheme != Uri.UriSchemeHttp && officeOnlineServerUri.Scheme != Uri.UriSchemeHttps)
            || !string.IsNullOrEmpty(officeOnlineServerUri.UserInfo)
            || officeOnlineServerUri.HostNameType != UriHostNameType.Dns)
        {
            return false;
        }

        // The server's IdnHost, the punycode form of its host, is passed as the only entry of the
        // third argument, with an empty list in place of trustedDomains.
        return TrustedOriginValidator.IsAllowedOrigin(
            origin,
            System.Array.Empty<string>(),
            new[] { officeOnlineServerUri.IdnHost });
    }
}
