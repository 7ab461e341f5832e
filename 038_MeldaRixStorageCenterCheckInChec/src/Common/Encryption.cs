/*
 * Provides two cryptographic helpers behind IEncryption. One decodes a protected Base64 string
 * through the shared platform library. The other computes an HMAC-SHA256 of a UTF-8 string using a
 * Base64-encoded key and returns the result as Base64. Both reject null or empty input with
 * ArgumentException before doing any work.
 */
using Microsoft.Extensions.Logging;
using MeldaRix.StorageCenter.Common.Security;
using System;
using System.Security.Cryptography;
using System.Text;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.Common;

public class Encryption : IEncryption
{
    private readonly ILogger<Encryption> _logger;
    public Encryption(ILogger<Encryption> logger) => _logger = logger ?? throw new ArgumentNullException(nameof(logger));

    public string Unprotect(string encryptedString)
    {
        _logger.LogDebug("Unprotect Enter");
        if (string.IsNullOrEmpty(encryptedString))
        {
            throw new ArgumentException("Encrypted string is null or empty");
        }

        return PlatformEncryption.UnprotectBase64(encryptedString);
    }

    public string GenerateHash(string data, string secret)
    {
        if (string.IsNullOrEmpty(data) || string.IsNullOrEmpty(secret))
        {
            throw new ArgumentException("Data or secret is null or empty");
        }

        _logger.LogDebug("GenerateHash Enter - Data to hash: " + data);

        // The secret must be valid Base64, or Convert throws FormatException. The decoded bytes,
        // not the text, become the HMAC key.
        var bytes = Convert.FromBase64String(secret);
        var hasher = new HMACSHA256(bytes);
        var hash = hasher.ComputeHash(Encoding.UTF8.GetBytes(data));
        // An HMAC-SHA256 is always 32 bytes, so the returned string is always 44 Base64
        // characters.
        var hashStr = Convert.ToBase64String(hash);

        _logger.LogDebug("GenerateHash Exit - Returning Hash: " + hashStr);
        return hashStr;
    }
}
