namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security;

using System;
using System.Collections.Generic;
using MeldaRix.StorageCenter.Common.Security;

/// <summary>
/// Boundary policy for endpoints and URLs supplied by WOPI responses.
/// Trusted-origin host matching is shared via MeldaRix.StorageCenter.Common.Security.
/// </summary>
public static class WopiOutboundUrlPolicy
{
    /// <summary>
    /// Returns true if <paramref name="uri"/> identifies a host that may issue document
    /// downloads/upload destinations. This accepts every configured trusted domain and
    /// falls back to the exact StorageCenter host.
    /// </summary>
    internal static bool IsCandidateDownloadHost(
        Uri uri,
        IEnumerable<string> trustedDomains,
        string storageCenterUrl)
    {
        // IdnHost compares Unicode host names in their ASCII (punycode) form.
        if (TrustedOriginValidator.IsAllowedHost(uri.IdnHost, trustedDomains))
        {
            return true;
        }

        // Exact-host fallback. Userinfo could have supplied the accepted host
        // before the authority, so it is not an authenticated StorageCenter origin.
        if (Uri.TryCreate(storageCenterUrl, UriKind.Absolute, out Uri scUri)
            && (scUri.Scheme == Uri.UriSchemeHttp || scUri.Scheme == Uri.UriSchemeHttps)
            && string.IsNullOrEmpty(scUri.UserInfo))
        {
            // Only the host is compared, exactly, so subdomains of the StorageCenter host do not
            // match here.
            return string.Equals(uri.IdnHost, scUri.IdnHost, StringComparison.OrdinalIgnoreCase);
        }

        // A missing, relative or non-HTTP StorageCenter URL gives no fallback.
        return false;
    }

    /// <summary>
    /// Normalizes a configured control-plane host to an HTTPS origin whose host is trusted.
    /// Paths, queries, fragments, userinfo, custom ports, non-DNS hosts, and non-HTTPS
    /// schemes are rejected.
    /// </summary>
    public static bool TryValidateControlPlaneUrl(
        string url,
        IEnumerable<string> trustedDomains,
        out string normalized)
    {
        normalized = null;
        // These checks run on the raw string because Uri parsing would silently turn '\' into '/'
        // and hide '?', '#' or '@' in the parsed parts.
        if (string.IsNullOrEmpty(url) ||
            !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            url.IndexOfAny(new[] { '\\', '?', '#', '@' }) >= 0)
        {
            return false;
        }

        // Whitespace and control characters are rejected outright, since the parser may trim or
        // strip them.
        foreach (char c in url)
        {
            if (char.IsWhiteSpace(c) || char.IsControl(c))
            {
                return false;
            }
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            !uri.IsDefaultPort ||
            uri.HostNameType != UriHostNameType.Dns ||
            uri.AbsolutePath != "/" ||
            !TrustedOriginValidator.IsAllowedHost(uri.IdnHost, trustedDomains))
        {
            return false;
        }

        int authorityEnd = url.IndexOf('/', url.IndexOf("://", StringComparison.Ordinal) + 3);
        if (authorityEnd >= 0 && url.Substring(authorityEnd) != "/")
        {
            return false;
        }

        normalized = "https://" + uri.IdnHost.ToLowerInvariant();
        return true;
    }
}
