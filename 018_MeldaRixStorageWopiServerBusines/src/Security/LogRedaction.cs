namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security;

using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Helpers for building log messages that do not carry bearer credentials.
/// Values are turned into non-reversible identifiers (SHA-256 prefix fingerprints)
/// that still let operators correlate across log lines.
/// </summary>
public static class LogRedaction
{
    /// <summary>
    /// Returns a SHA-256 prefix fingerprint of the supplied value. The first eight
    /// bytes (as hex) are enough to correlate observations of the same value across
    /// log lines without exposing the value itself.
    /// </summary>
    /// <param name="value">Raw value. Caller is responsible for null handling.</param>
    /// <returns>A 16-character lowercase hex fingerprint.</returns>
    public static string Fingerprint(string value)
    {
        // A null value throws; UTF-8 bytes make the fingerprint stable across platforms.
#if NETFRAMEWORK
        byte[] hash;
        using (var sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
        return BitConverter.ToString(hash, 0, 8).Replace("-", string.Empty).ToLowerInvariant();
#else
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        // The first 8 of 32 hash bytes give 16 hex characters, enough to correlate but not to
        // recover the value.
        return Convert.ToHexString(hash.AsSpan(0, 8)).ToLowerInvariant();
#endif
    }

    /// <summary>
    /// Returns the exception type plus stacktrace. Excludes Exception.Message because
    /// call sites may put user-controlled data into messages, which would defeat redaction.
    /// </summary>
    public static string DescribeException(Exception exception)
    {
        // Exception.Message is left out because it may carry user-controlled data.
        return $"{exception.GetType().FullName}\n{exception.StackTrace}";
    }

    /// <summary>
    /// Keeps scheme, host, and port while omitting path and query. Signed callback and
    /// download URLs carry short-lived tokens there.
    /// </summary>
    public static string RedactUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return string.Empty;
        }

        // Absolute non-HTTP URIs such as file: also map to "<invalid>".
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri parsed)
             || (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps))
        {
            return "<invalid>";
        }

        return parsed.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped);
    }
}
