using System;
using System.Collections.Generic;
using System.Linq;

namespace MeldaRix.StorageCenter.Common.Security;

/// <summary>
/// Origin and host matching rules used to decide whether a cross-origin request comes from a trusted site.
/// </summary>
public static class TrustedOriginValidator
{
    /// <summary>
    /// Returns true when <paramref name="origin"/> is a syntactically safe HTTP(S) origin whose host is
    /// under (or equal to) one of <paramref name="trustedTlds"/> per the dotted-suffix rules below.
    /// </summary>
    public static bool IsAllowedOrigin(string origin, IEnumerable<string> trustedTlds)
        => IsAllowedOrigin(origin, trustedTlds, exactTrustedHosts: null);

    /// <summary>
    /// Returns true when <paramref name="origin"/> is a syntactically safe HTTP(S) origin without an explicit
    /// port whose host either matches one of <paramref name="trustedTlds"/> or is exactly an entry in
    /// <paramref name="exactTrustedHosts"/>.
    /// </summary>
    public static bool IsAllowedOrigin(
        string origin,
        IEnumerable<string> trustedTlds,
        IEnumerable<string>? exactTrustedHosts)
    {
        if (origin is null || origin.Length == 0 || !string.Equals(origin, origin.Trim(), StringComparison.Ordinal))
        {
            return false;
        }

        // With both lists null nothing could match, so the URI is not even parsed.
        if (trustedTlds is null && exactTrustedHosts is null)
        {
            return false;
        }

        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri) ||
            uri is null ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            uri.AbsolutePath != "/" ||
            !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment) ||
            HasExplicitPort(origin))
        {
            return false;
        }

        // IdnHost gives the punycode form, so Unicode hosts are compared against the trust lists
        // in ASCII.
        var host = uri.IdnHost;
        return host is not null && (IsAllowedHost(host, trustedTlds) || IsExactAllowedHost(host, exactTrustedHosts));
    }

    /// <summary>
    /// Returns true when <paramref name="host"/> matches any of <paramref name="trustedTlds"/> as either
    /// an exact host (case-insensitive) or a dotted suffix; see <see cref="MatchesTrustedHost"/> for the
    /// full rules.
    /// </summary>
    public static bool IsAllowedHost(string host, IEnumerable<string> trustedTlds)
    {
        // IP literals fail here because CheckHostName reports them as IPv4 or IPv6, not Dns. A
        // null trust list also returns false.
        if (host is null ||
            host.Length == 0 ||
            Uri.CheckHostName(host) != UriHostNameType.Dns ||
            trustedTlds is not { } trustedTldList)
        {
            return false;
        }

        // MatchesTrustedHost compares ordinally and relies on this lowercasing.
        var normalizedHost = host.ToLowerInvariant();
        return trustedTldList.Any(trustedTld => MatchesTrustedHost(normalizedHost, trustedTld));
    }

    /// <summary>
    /// Match an already-lowercased host against a single configured trust entry. A leading dot in
    /// <paramref name="trustedTld"/> triggers a strict-suffix match (the host must contain at least one
    /// label before the suffix, so the bare suffix itself is rejected); otherwise the host must equal the
    /// entry or end with it as a dotted suffix.
    /// </summary>
    private static bool MatchesTrustedHost(string host, string trustedTld)
    {
        // Entries are trimmed and lowercased on every call. Null or blank entries are skipped, not
        // treated as errors.
        var normalizedTrustedTld = trustedTld?.Trim().ToLowerInvariant();
        if (normalizedTrustedTld is null || normalizedTrustedTld.Length == 0)
        {
            return false;
        }

        // ".example.com" matches "a.example.com" but not "example.com" itself.
        if (normalizedTrustedTld[0] == '.')
        {
            var suffix = normalizedTrustedTld.Substring(1);
            return Uri.CheckHostName(suffix) == UriHostNameType.Dns
                && host.Length > suffix.Length
                && host.EndsWith("." + suffix, StringComparison.Ordinal);
        }

        // "example.com" matches "example.com" and "a.example.com". It does not match
        // "badexample.com", because the dot before the suffix is required.
        return Uri.CheckHostName(normalizedTrustedTld) == UriHostNameType.Dns
            && (string.Equals(host, normalizedTrustedTld, StringComparison.Ordinal)
                || host.EndsWith("." + normalizedTrustedTld, StringComparison.Ordinal));
    }

    /// <summary>
    /// This list allows only equal hosts; subdomains of an entry do not match.
    /// </summary>
    private static bool IsExactAllowedHost(string host, IEnumerable<string>? exactTrustedHosts)
    {
        if (exactTrustedHosts is null)
        {
            return false;
        }

        var normalizedHost = host.ToLowerInvariant();
        return exactTrustedHosts.Any(exactTrustedHost =>
        {
            var normalizedExactTrustedHost = exactTrustedHost?.Trim().ToLowerInvariant();
            return normalizedExactTrustedHost is not null
                   && Uri.CheckHostName(normalizedExactTrustedHost) == UriHostNameType.Dns
                   && string.Equals(normalizedHost, normalizedExactTrustedHost, StringComparison.Ordinal);
        });
    }

    /// <summary>
    /// Detect an explicit port component in the original Origin string. Browser Origin headers cannot
    /// express userinfo or path, so any colon between the scheme separator and a possible bracketed IPv6
    /// closing bracket means a port was written.
    /// </summary>
    private static bool HasExplicitPort(string origin)
    {
        // A string without "://" is reported as having a port, which makes the caller reject it.
        var schemeSeparator = origin.IndexOf("://", StringComparison.Ordinal);
        if (schemeSeparator < 0)
        {
            return true;
        }

        var authorityStart = schemeSeparator + 3;
        // The authority ends at the first '/', '?' or '#', or at the end of the string.
        var authorityEnd = origin.IndexOfAny(new[] { '/', '?', '#' }, authorityStart);
        if (authorityEnd < 0)
        {
            authorityEnd = origin.Length;
        }

        var authority = origin.Substring(authorityStart, authorityEnd - authorityStart);
        // For a bracketed IPv6 host, anything after ']' means a port, as in "[::1]:8080".
        if (authority.StartsWith("[", StringComparison.Ordinal))
        {
            return authority.IndexOf(']') != authority.Length - 1;
        }

        // Any colon counts, including an empty port such as "a.com:".
        return authority.IndexOf(':') >= 0;
    }
}
