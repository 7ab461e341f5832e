/*
 * Decides whether an absolute HTTP or HTTPS URL may be used as a discovery endpoint. The result is
 * either valid, carrying the addresses that were checked, or invalid with one of the reason codes
 * below. Every public entry point funnels into one private Validate, which rejects in a fixed
 * order: malformed URL, wrong scheme, embedded user info, named prohibited hosts, proxied hosts
 * missing from the trusted list, then literal or resolved addresses in blocked ranges. Private
 * addresses are rejected by default, allowed as candidates by ValidateForApproval, and accepted by
 * ValidateApproved only when listed as approved. The class holds no state.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using MeldaRix.StorageCenter.Common.Infrastructure;

namespace MeldaRix.Libraries.StorageCenter
{
    public static class DiscoveryUrlValidator
    {
        /// <summary>
        /// Reason codes stored in DiscoveryUrlValidationResult.Reason; a valid result carries an
        /// empty string instead.
        /// </summary>
        public const string InvalidUrl = "invalid_url";
        public const string UnsupportedScheme = "unsupported_scheme";
        public const string UserInformation = "user_information";
        public const string ProhibitedHost = "prohibited_host";
        public const string ProhibitedLoopback = "prohibited_loopback";
        public const string DnsResolutionFailed = "dns_resolution_failed";
        public const string UntrustedProxyDestination = "untrusted_proxy_destination";
        public const string UnapprovedPrivateAddress = "unapproved_private_address";

        /// <summary>
        /// Uses Dns.GetHostAddresses with no proxy and no trusted hosts, so the internal-suffix
        /// check is skipped and private addresses are rejected outright.
        /// </summary>
        public static DiscoveryUrlValidationResult Validate(string url)
        {
            return Validate(url, Dns.GetHostAddresses, proxyConfigured: false);
        }

        /// <summary>
        /// The only overload that can set proxyConfigured; when true, names ending in .internal,
        /// .intranet, .lan or .local are rejected before any lookup. No IWebProxy is passed, so
        /// nothing counts as proxied.
        /// </summary>
        public static DiscoveryUrlValidationResult Validate(string url, Func<string, IPAddress[]> addressResolver, bool proxyConfigured)
        {
            return Validate(url, addressResolver, null, proxyConfigured, null);
        }

        /// <summary>
        /// With no trusted host list, any destination the proxy would route is rejected as
        /// untrusted; only bypassed or direct URLs can pass.
        /// </summary>
        public static DiscoveryUrlValidationResult Validate(string url, Func<string, IPAddress[]> addressResolver, IWebProxy proxy)
        {
            return Validate(url, addressResolver, proxy, proxyConfigured: false, trustedDiscoveryHosts: null);
        }

        public static DiscoveryUrlValidationResult Validate(string url, Func<string, IPAddress[]> addressResolver, IWebProxy proxy, string trustedDiscoveryHosts)
        {
            return Validate(url, addressResolver, proxy, proxyConfigured: false, trustedDiscoveryHosts: trustedDiscoveryHosts);
        }

        /// <summary>
        /// Runs the same checks but lets private addresses through so they can be offered for
        /// approval; the ranges blocked in every mode still fail.
        /// </summary>
        public static DiscoveryUrlValidationResult ValidateForApproval(string url, Func<string, IPAddress[]> addressResolver, IWebProxy proxy, string trustedDiscoveryHosts)
        {
            return Validate(url, addressResolver, proxy, proxyConfigured: false, trustedDiscoveryHosts: trustedDiscoveryHosts, allowPrivateCandidates: true);
        }

        /// <summary>
        /// Two passes: the lenient check first, then every private address among the validated ones
        /// must match an approved entry. A proxied host name comes back from ValidateForApproval
        /// with no addresses, so the early return passes it on unchanged.
        /// </summary>
        public static DiscoveryUrlValidationResult ValidateApproved(string url, Func<string, IPAddress[]> addressResolver, IWebProxy proxy, string trustedDiscoveryHosts, string[] approvedAddresses)
        {
            DiscoveryUrlValidationResult result = ValidateForApproval(url, addressResolver, proxy, trustedDiscoveryHosts);
            if (!result.IsValid || result.ValidatedAddresses == null)
            {
                return result;
            }

            IPAddress[] approved = (approvedAddresses ?? Array.Empty<string>())
                .Select(value => IPAddress.TryParse(value, out IPAddress parsed) ? NormalizeAddress(parsed) : null)
                .Where(address => address != null)
                .ToArray();
            // One unapproved private address fails the whole URL, even when the other resolved
            // addresses are public or approved.
            return result.ValidatedAddresses.Any(address => IsPrivateAddress(address) && !approved.Contains(NormalizeAddress(address)))
                ? Invalid(UnapprovedPrivateAddress)
                : result;
        }

        /// <summary>
        /// Order matters: host-name bans run before the proxy check, and the proxy check runs
        /// before literal parsing, so a proxied IP literal must be on the trusted list and then
        /// also pass the range checks.
        /// </summary>
        private static DiscoveryUrlValidationResult Validate(string url, Func<string, IPAddress[]> addressResolver, IWebProxy proxy, bool proxyConfigured, string trustedDiscoveryHosts, bool allowPrivateCandidates = false)
        {
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri discoveryUri))
            {
                return Invalid(InvalidUrl);
            }

            if (!string.Equals(discoveryUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(discoveryUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return Invalid(UnsupportedScheme);
            }

            if (!string.IsNullOrEmpty(discoveryUri.UserInfo))
            {
                return Invalid(UserInformation);
            }

            string host;
            try
            {
                // IdnHost gives the ASCII form of an internationalised name, and trimming the
                // trailing dot lets "localhost." hit the same name checks as "localhost". A format
                // failure here is reported as an invalid URL.
                host = discoveryUri.IdnHost.TrimEnd('.');
            }
            catch (UriFormatException)
            {
                return Invalid(InvalidUrl);
            }

            if (IsExplicitlyProhibitedHost(host))
            {
                // Names under localhost get the loopback code; the other two fixed names get the
                // generic host code.
                return Invalid(IsLocalhost(host) ? ProhibitedLoopback : ProhibitedHost);
            }

            bool isProxied = IsProxied(proxy, discoveryUri);
            if (isProxied && !IsTrustedProxyHost(host, trustedDiscoveryHosts))
            {
                return Invalid(UntrustedProxyDestination);
            }

            // An IP literal is checked directly and never reaches the resolver; an accepted result
            // lists just that one address.
            if (IPAddress.TryParse(host, out IPAddress address))
            {
                string rejection = GetAddressRejectionReason(address, allowPrivateCandidates);
                return rejection == null ? Valid(new[] { address }) : Invalid(rejection);
            }

            // A proxied host name is accepted without local resolution, and the result carries no
            // addresses.
            if (isProxied)
            {
                return Valid();
            }

            if (proxyConfigured && IsInternalHostName(host))
            {
                return Invalid(ProhibitedHost);
            }

            IPAddress[] addresses;
            try
            {
                // A missing resolver counts as a resolution failure rather than skipping the
                // address checks.
                if (addressResolver == null)
                {
                    return Invalid(DnsResolutionFailed);
                }

                // Only SocketException and ArgumentException are turned into a reason code; other
                // resolver exceptions reach the caller.
                addresses = addressResolver(host);
            }
            catch (SocketException)
            {
                return Invalid(DnsResolutionFailed);
            }
            catch (ArgumentException)
            {
                return Invalid(DnsResolutionFailed);
            }

            // A name that resolves to nothing can never be accepted.
            if (addresses == null || addresses.Length == 0)
            {
                return Invalid(DnsResolutionFailed);
            }

            // The first rejecting address in resolver order supplies the reason. For example, a
            // public address followed by fd12::1 yields UnapprovedPrivateAddress unless private
            // candidates are allowed.
            string addressRejection = addresses
                .Select(value => GetAddressRejectionReason(value, allowPrivateCandidates))
                .FirstOrDefault(reason => reason != null);
            return addressRejection == null ? Valid(addresses) : Invalid(addressRejection);
        }

        /// <summary>
        /// Strict form: true for any address that is blocked or private.
        /// </summary>
        public static bool IsProhibitedAddress(IPAddress address)
        {
            return GetAddressRejectionReason(address, false) != null;
        }

        /// <summary>
        /// Lenient form: true only for addresses blocked in every mode, so a private address
        /// returns false.
        /// </summary>
        internal static bool IsAlwaysProhibitedAddress(IPAddress address)
        {
            return GetAddressRejectionReason(address, true) != null;
        }

        private static string GetAddressRejectionReason(IPAddress address, bool allowPrivateCandidates)
        {
            if (address == null)
            {
                return ProhibitedHost;
            }

            if (address.IsIPv4MappedToIPv6)
            {
                address = address.MapToIPv4();
            }

            if (IPAddress.IsLoopback(address))
            {
                return ProhibitedLoopback;
            }

            // Rejects the unspecified address of both families and IPv6 link-local addresses.
            if (address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any) || address.IsIPv6LinkLocal)
            {
                return ProhibitedHost;
            }

            byte[] bytes = address.GetAddressBytes();
            // Covers IPv4 addresses whose first two bytes are 169 and 254, such as 169.254.0.1.
            // The family test keeps 16-byte IPv6 arrays out of this comparison.
            if (address.AddressFamily == AddressFamily.InterNetwork &&
                bytes[0] == 169 && bytes[1] == 254)
            {
                return ProhibitedHost;
            }

            // Three fixed addresses are rejected in every mode, compared after mapped forms are
            // unwrapped.
            if (address.Equals(IPAddress.Parse("168.63.129.16")) ||
                address.Equals(IPAddress.Parse("100.100.100.200")) ||
                address.Equals(IPAddress.Parse("fd00:ec2::254")))
            {
                return ProhibitedHost;
            }

            // The private-range test is the only check that allowPrivateCandidates relaxes.
            if (allowPrivateCandidates || !IsPrivateAddress(address))
            {
                return null;
            }

            return UnapprovedPrivateAddress;
        }

        private static IPAddress NormalizeAddress(IPAddress address)
        {
            return address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
        }

        /// <summary>
        /// The IPv6 mask keeps the top seven bits. For fd12::1 the first byte is 0xFD, and 0xFD
        /// &amp; 0xFE is 0xFC, so it counts as private; fe80:: gives 0xFE and does not.
        /// </summary>
        private static bool IsPrivateAddress(IPAddress address)
        {
            address = NormalizeAddress(address);
            byte[] bytes = address.GetAddressBytes();
            return IpAddressRanges.IsRfc1918(address) ||
                IpAddressRanges.IsCgnat(address) ||
                (address.AddressFamily == AddressFamily.InterNetworkV6 && (bytes[0] & 0xFE) == 0xFC);
        }

        internal static bool IsProxied(IWebProxy proxy, Uri destination)
        {
            return GetProxyUri(proxy, destination) != null;
        }

        /// <summary>
        /// Null when there is no proxy, when the destination is bypassed, or when the proxy returns
        /// the destination itself; each case means a direct connection.
        /// </summary>
        internal static Uri GetProxyUri(IWebProxy proxy, Uri destination)
        {
            if (proxy == null || proxy.IsBypassed(destination))
            {
                return null;
            }

            Uri proxyUri = proxy.GetProxy(destination);
            return proxyUri != null && !proxyUri.Equals(destination) ? proxyUri : null;
        }

        /// <summary>
        /// A blank setting counts as valid and means an empty trusted list, so every proxied URL is
        /// then rejected as untrusted.
        /// </summary>
        public static bool AreTrustedDiscoveryHostsValid(string trustedDiscoveryHosts)
        {
            return string.IsNullOrWhiteSpace(trustedDiscoveryHosts) ||
                SplitTrustedDiscoveryHosts(trustedDiscoveryHosts).All(IsValidTrustedHostEntry);
        }

        private static bool IsValidTrustedHostEntry(string entry)
        {
            // Brackets and asterisks are refused, so entries must be bare names or unbracketed
            // addresses; "*.example.com" and "[::1]" fail.
            if (entry.IndexOfAny(new[] { '[', ']', '*' }) >= 0)
            {
                return false;
            }

            UriHostNameType hostType = Uri.CheckHostName(entry);
            return hostType == UriHostNameType.Dns || hostType == UriHostNameType.IPv4 || hostType == UriHostNameType.IPv6;
        }

        private static bool IsTrustedProxyHost(string host, string trustedDiscoveryHosts)
        {
            // Matching is exact and case-insensitive only, so "api.example.com" does not cover
            // "x.api.example.com".
            return !string.IsNullOrWhiteSpace(trustedDiscoveryHosts) &&
                SplitTrustedDiscoveryHosts(trustedDiscoveryHosts).Any(value => string.Equals(value, host, StringComparison.OrdinalIgnoreCase));
        }

        private static string[] SplitTrustedDiscoveryHosts(string trustedDiscoveryHosts)
        {
            // Entries may be separated by commas or semicolons. Each entry is trimmed and loses a
            // trailing dot, so "A.example.com ; b.example.com." yields "A.example.com" and
            // "b.example.com", and blank entries vanish.
            return trustedDiscoveryHosts
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(value => value.Trim().TrimEnd('.'))
                .Where(value => value.Length > 0)
                .ToArray();
        }

        private static bool IsExplicitlyProhibitedHost(string host)
        {
            return IsLocalhost(host) ||
                string.Equals(host, "metadata.google.internal", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(host, "metadata", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsLocalhost(string host)
        {
            // "localhost" and any name ending in ".localhost" match; "mylocalhost" does not.
            return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsInternalHostName(string host)
        {
            // Each suffix includes its leading dot, so "printer.lan" matches but a bare "lan" does
            // not.
            return host.EndsWith(".internal", StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith(".intranet", StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith(".lan", StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith(".local", StringComparison.OrdinalIgnoreCase);
        }

        private static DiscoveryUrlValidationResult Invalid(string reason)
        {
            return new DiscoveryUrlValidationResult
            {
                IsValid = false,
                Reason = reason,
            };
        }

        private static DiscoveryUrlValidationResult Valid(IPAddress[] addresses = null)
        {
            // ToArray gives the result its own array, so later changes to the resolver's array
            // leave it alone. With no addresses the property stays null.
            return new DiscoveryUrlValidationResult
            {
                IsValid = true,
                Reason = string.Empty,
                ValidatedAddresses = addresses?.ToArray(),
            };
        }
    }
}
