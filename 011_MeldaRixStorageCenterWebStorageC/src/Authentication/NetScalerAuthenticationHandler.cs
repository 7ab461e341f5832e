/*
 * Checks a request forwarded by a NetScaler. It takes exactly one "uri" and one "h" value from the
 * query and reads a secret through the caller's delegate. It rebuilds the URI as a path and query
 * against a fixed local host, then compares an HMAC-SHA256 of that path and query with the base64
 * signature. Each failure maps to a status rather than an exception: missing parameters, an
 * unreadable or empty secret, or a bad signature.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.StorageCenter.BusinessLogic.Authentication;
using System;
using System.Security.Cryptography;
using System.Text;

namespace MeldaRix.StorageCenter.Web.StorageCenter.Authentication
{
    /// <summary>
    /// RequestUri is set only when the status is Valid and stays null otherwise.
    /// </summary>
    internal readonly record struct NetScalerValidationResult(
        NetScalerValidationStatus Status,
        string RequestUri = null)
    {
        public bool IsValid => this.Status == NetScalerValidationStatus.Valid;
    }

    internal static class NetScalerRequestValidator
    {
        /// <summary>
        /// The second argument makes GetBytes throw on text that can't be encoded, such as a lone
        /// surrogate, instead of silently substituting characters.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new(false, true);

        /// <summary>
        /// The query carries the request URI the NetScaler passed on ("uri") and its signature
        /// ("h"): base64 HMAC-SHA256, keyed with the secret, of the URI's normalized path and query.
        /// </summary>
        public static NetScalerValidationResult Validate(IQueryCollection query, Func<byte[]> readSecret)
        {
            // A repeated key counts as missing, and so does an empty value. TryGetSingleValue
            // turns a null entry into an empty string, so the Length checks can't fail on null.
            if (!TryGetSingleValue(query, "uri", out var requestUri) || !TryGetSingleValue(query, "h", out var signature) ||
                requestUri.Length == 0 || signature.Length == 0)
            {
                return new NetScalerValidationResult(NetScalerValidationStatus.MissingParameters);
            }

            byte[] secretBytes;
            try
            {
                // Only the exception types listed in IsSecretReadException become
                // SecretUnavailable; any other exception propagates out of Validate.
                secretBytes = readSecret();
            }
            catch (Exception exception) when (IsSecretReadException(exception))
            {
                return new NetScalerValidationResult(NetScalerValidationStatus.SecretUnavailable);
            }

            // A null or empty secret is treated like one that couldn't be read.
            if (secretBytes == null || secretBytes.Length == 0)
            {
                return new NetScalerValidationResult(NetScalerValidationStatus.SecretUnavailable);
            }

            return IsValidNormalizedUri(requestUri, signature, secretBytes, IsValidSignature)
                ? new NetScalerValidationResult(NetScalerValidationStatus.Valid, requestUri)
                : new NetScalerValidationResult(NetScalerValidationStatus.InvalidSignature);
        }

        private static bool IsValidSignature(string pathAndQuery, string signature, byte[] secretBytes)
        {
            byte[] expected;
            byte[] received;
            try
            {
                // Hashing and base64 decoding share one try block, so an unencodable path or a
                // malformed signature both return false.
                using var hmac = new HMACSHA256(secretBytes);
                expected = hmac.ComputeHash(StrictUtf8.GetBytes(pathAndQuery));
                received = Convert.FromBase64String(signature);
            }
            catch (Exception exception) when (exception is FormatException or ArgumentException)
            {
                return false;
            }

            // A signature that doesn't decode to 32 bytes fails here because the lengths differ.
            // For equal lengths, the time taken doesn't depend on where the bytes differ.
            return CryptographicOperations.FixedTimeEquals(expected, received);
        }

        private static bool TryGetSingleValue(IQueryCollection query, string key, out string value)
        {
            value = string.Empty;
            if (!query.TryGetValue(key, out var values) || values.Count != 1)
            {
                return false;
            }

            value = values[0] ?? string.Empty;
            return true;
        }

        private static bool IsValidNormalizedUri(
            string requestUri,
            string signature,
            byte[] secretBytes,
            Func<string, string, byte[], bool> validateSignature)
        {
            if (!Uri.TryCreate("https://127.0.0.1" + (requestUri.StartsWith("/", StringComparison.Ordinal) ? string.Empty : "/") + requestUri, UriKind.Absolute, out var parsed) ||
                parsed.Host != "127.0.0.1")
            {
                return false;
            }

            // The delegate passed in by Validate is IsValidSignature.
            return validateSignature(parsed.PathAndQuery, signature, secretBytes);
        }

        /// <summary>
        /// Lists which exceptions from the secret reader mean "secret unavailable"; anything else,
        /// such as a NullReferenceException, escapes Validate.
        /// </summary>
        private static bool IsSecretReadException(Exception exception) =>
            exception is FormatException or
                CryptographicException or
                System.Security.SecurityException or
                UnauthorizedAccessException or
                System.IO.IOException or
                InvalidOperationException;
    }
}
