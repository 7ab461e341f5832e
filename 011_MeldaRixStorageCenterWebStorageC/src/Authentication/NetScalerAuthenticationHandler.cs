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
    internal readonly record struct NetScalerValidationResult(
        NetScalerValidationStatus Status,
        string RequestUri = null)
    {
        public bool IsValid => this.Status == NetScalerValidationStatus.Valid;
    }

    internal static class NetScalerRequestValidator
    {
        /// <summary>
        /// No BOM, and invalid byte sequences throw instead of being replaced.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new(false, true);

        private static bool TryGetSingleValue(IQueryCollection query, string key, out string value)
        {
            value = string.Empty;
            // A missing key and a repeated key are both rejected. A null single value becomes
            // empty.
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
            // The host must be checked because input such as "@host/x" turns the prefix into user
            // info. The signature covers the normalized path and query, e.g. "a/../b?x=1" becomes
            // "/b?x=1".
            if (!Uri.TryCreate("https://127.0.0.1" + (requestUri.StartsWith("/", StringComparison.Ordinal) ? string.Empty : "/") + requestUri, UriKind.Absolute, out var parsed) ||
                parsed.Host != "127.0.0.1")
            {
                return false;
            }

            return validateSignature(parsed.PathAndQuery, signature, secretBytes);
        }

        /// <summary>
        /// Exception types treated as a failed secret read.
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
