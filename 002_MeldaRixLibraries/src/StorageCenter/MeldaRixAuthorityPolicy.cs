/*
 * Checks that a configured host or base URI names an HTTPS, port-443 DNS host inside an approved
 * domain, and returns a normalized Uri for outbound requests. The constructor normalizes the
 * approved list once. ValidateAuthority, ValidateApiBase and ValidateOutboundUri all end in
 * ValidateUri, which rejects malformed or disguised authorities, IDN-encodes and lowercases the
 * host, and matches it against that list on a label boundary. NormalizeDnsHost is used for the
 * list entries, bare-host inputs and the parsed host alike, so both sides of every comparison
 * share one ASCII lowercase form. GetApiAuthority swaps web suffixes for API suffixes and
 * revalidates the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MeldaRix.Libraries.V6Compatibility;

namespace MeldaRix.Libraries.StorageCenter
{
    /// <summary>
    /// Validates remote authority and base-URI configurations before they are used as
    /// dynamic outbound HTTPS request destinations.
    /// </summary>
    public sealed class MeldaRixAuthorityPolicy
    {
        /// <summary>
        /// ValidateUri cuts the raw authority out of the input string at the first of these
        /// characters, so its checks see the text before Uri parsing can rewrite it.
        /// </summary>
        private static readonly char[] AuthorityTerminators = { '/', '?', '#' };

        /// <summary>
        /// Maps a web domain suffix to its API suffix, so "acme.meldarix.com" becomes
        /// "acme.sf-api.com".
        /// </summary>
        private static readonly Dictionary<string, string> ApiDomainMappings = new Dictionary<string, string>
        {
            ["meldarix.com"] = "sf-api.com",
            ["meldarix.eu"] = "sf-api.eu",
            ["meldarixtest.com"] = "sf-apitest.com",
            ["meldarixstaging.com"] = "sf-apistaging.com",
            ["meldarixstaging.eu"] = "sf-apistaging.eu"
        };

        /// <summary>
        /// Normalized domains with no leading dot and no duplicates; never null, but it may be
        /// empty, and then every host fails the domain check.
        /// </summary>
        private readonly string[] _approvedDomains;

        /// <summary>
        /// Reads the approved domain list from the storage center options through the compatibility
        /// configuration layer.
        /// </summary>
        public MeldaRixAuthorityPolicy()
            : this(V6Config.Get<global::MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().GetTrustedTLDsList())
        {
        }

        public MeldaRixAuthorityPolicy(IEnumerable<string> approvedDomains)
        {
            // Only a null sequence throws; blank or invalid entries inside it are dropped by
            // TryNormalizeApprovedDomain instead of failing construction.
            if (approvedDomains == null)
            {
                throw new ArgumentNullException(nameof(approvedDomains));
            }

            // Approved domains may be given with a leading dot or as a bare domain.
            // Normalize both to the exact DNS label boundary used by the comparisons below.
            _approvedDomains = approvedDomains
                .Select(TryNormalizeApprovedDomain)
                .Where(domain => domain != null)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        /// Applies the same rules as ValidateApiBase: a bare host is accepted, and any path beyond
        /// a single trailing slash is rejected.
        /// </summary>
        public Uri ValidateAuthority(string value)
        {
            return ValidateApiBase(value);
        }

        public Uri ValidateApiBase(string value)
        {
            if (!string.IsNullOrEmpty(value) && value.IndexOf("://", StringComparison.Ordinal) < 0)
            {
                value = "https://" + NormalizeDnsHost(value);
            }

            return ValidateUri(value, requireAuthority: true);
        }

        /// <summary>
        /// Unlike ValidateApiBase, any path and query are allowed, but HTTPS on port 443 with no
        /// userinfo or fragment is still required.
        /// </summary>
        public Uri ValidateOutboundUri(string value)
        {
            return ValidateUri(value, requireAuthority: false);
        }

        public Uri GetApiAuthority(string value)
        {
            var normalized = ValidateApiBase(value);
            // A host equal to a web key, or ending in "." plus one, has that suffix replaced by
            // the mapped API suffix, longest key first, and the rebuilt URI must pass
            // ValidateApiBase again. If no web key matches, a host already under an API suffix is
            // returned unchanged; any other host throws ArgumentException.
            return ApiDomainMappings.Keys
                .Where(domain => normalized.Host == domain || normalized.Host.EndsWith("." + domain, StringComparison.Ordinal))
                .OrderByDescending(domain => domain.Length)
                .Select(domain => normalized.Host.Substring(0, normalized.Host.Length - domain.Length) + ApiDomainMappings[domain])
                .Select(host => new UriBuilder(normalized) { Host = host }.Uri.AbsoluteUri)
                .Select(ValidateApiBase)
                .FirstOrDefault()
                ?? (ApiDomainMappings.Values.Any(domain => normalized.Host == domain || normalized.Host.EndsWith("." + domain, StringComparison.Ordinal))
                    ? normalized
                    : throw new ArgumentException("The authority is not an approved MeldaRix API endpoint.", nameof(value)));
        }

        /// <summary>
        /// Checks both the raw string and the parsed Uri, because parsing can normalize away
        /// characters the string checks must see. Port -1 in the returned builder means the default
        /// HTTPS port is implied.
        /// </summary>
        private Uri ValidateUri(string value, bool requireAuthority)
        {
            if (string.IsNullOrWhiteSpace(value) ||
                value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)) ||
                value.Contains("\\") ||
                !Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
                uri.Scheme != Uri.UriSchemeHttps ||
                uri.Port != 443 ||
                uri.HostNameType != UriHostNameType.Dns ||
                uri.UserInfo.Length > 0 ||
                uri.Fragment.Length > 0)
            {
                throw new ArgumentException("An absolute HTTPS URI with an approved DNS authority is required.", nameof(value));
            }

            var authorityStart = value.IndexOf("://", StringComparison.Ordinal) + 3;
            var authorityEnd = value.IndexOfAny(AuthorityTerminators, authorityStart);
            var rawAuthority = authorityEnd < 0 ? value.Substring(authorityStart) : value.Substring(authorityStart, authorityEnd - authorityStart);
            // '%' blocks percent-encoded hosts that Uri would decode, and '@' catches userinfo
            // that the parsed UserInfo check could miss.
            if (rawAuthority.Contains("@") || rawAuthority.Contains("%") || (requireAuthority && authorityEnd >= 0 && value.Substring(authorityEnd) != "/"))
            {
                throw new ArgumentException("Userinfo, encoded authorities and non-authority API bases are not permitted.", nameof(value));
            }

            // IdnHost gives the punycode form, so Unicode hosts are compared in the same ASCII
            // form as the approved list.
            var host = NormalizeDnsHost(uri.IdnHost);
            // Requiring the "." boundary stops "evilmeldarix.com" from matching "meldarix.com".
            if (!_approvedDomains.Any(domain => host == domain || host.EndsWith("." + domain, StringComparison.Ordinal)))
            {
                throw new ArgumentException("The URI authority is not an approved MeldaRix domain.", nameof(value));
            }

            return new UriBuilder(uri) { Host = host, Port = -1 }.Uri;
        }

        /// <summary>
        /// Returns null rather than throwing, so one bad configured entry is skipped; e.g. "
        /// .Example.COM " is trimmed, loses its leading dot and becomes "example.com".
        /// </summary>
        private static string TryNormalizeApprovedDomain(string domain)
        {
            domain = domain?.Trim();
            if (string.IsNullOrEmpty(domain))
            {
                return null;
            }

            if (domain.StartsWith(".", StringComparison.Ordinal))
            {
                domain = domain.Substring(1);
            }

            try
            {
                return NormalizeDnsHost(domain);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// UseStd3AsciiRules limits labels to letters, digits and hyphens. A trailing dot is
        /// trimmed after lowercasing, and a name with no dot, such as "localhost", or longer than
        /// 253 characters is rejected. Null is treated as empty, which fails the mapping; both
        /// failure paths throw ArgumentException naming host.
        /// </summary>
        private static string NormalizeDnsHost(string host)
        {
            string normalized;
            try
            {
                normalized = new IdnMapping { UseStd3AsciiRules = true }.GetAscii(host ?? string.Empty).ToLowerInvariant().TrimEnd('.');
            }
            catch (ArgumentException)
            {
                throw new ArgumentException("A valid DNS hostname is required.", nameof(host));
            }

            if (normalized.Length > 253 || !normalized.Contains(".") || Uri.CheckHostName(normalized) != UriHostNameType.Dns)
            {
                throw new ArgumentException("A valid fully qualified DNS hostname is required.", nameof(host));
            }

            return normalized;
        }
    }
}
