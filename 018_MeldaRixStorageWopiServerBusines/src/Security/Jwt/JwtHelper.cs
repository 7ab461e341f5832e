namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security.Jwt;

using System;

using Jose;

using MeldaRix.Libraries.Common;

public class JwtHelper
{
    /// <summary>
    /// Example with keyLength 32: a 20-byte key gets 12 zero bytes appended; a 40-byte key loses
    /// its last 8 bytes, so keys sharing the first 32 bytes sign alike.
    /// </summary>
    protected byte[] ModifyKeySizeIfNecessary(byte[] keySecret, int keyLength, bool throwOnIncorrectSize)
    {
        if (keySecret.Length == keyLength)
        {
            // The exact-length key is returned as the same array, not a copy.
            return keySecret;
        }

        if (throwOnIncorrectSize)
        {
            throw new ArgumentOutOfRangeException(
                nameof(keySecret),
                keySecret.Length,
                $"Key was expected to be {keyLength} bytes long");
        }

        // This copies the key into a byte array of keyLength bytes (the key is truncated when it is longer
        // and zero bytes are added as end padding when it is shorter)
        // This is only to be used for backwards compatibility
        var expectedLengthKeySecret = new byte[keyLength];
        Array.Copy(keySecret, expectedLengthKeySecret, Math.Min(keySecret.Length, expectedLengthKeySecret.Length));
        return expectedLengthKeySecret;
    }

    /// <summary>
    /// Formatting.None keeps whitespace out of the signed header and payload segments.
    /// </summary>
    protected class JsonNetJsonMapper : IJsonMapper
    {
        public T Parse<T>(string json)
        {
            return SafeJsonConverter.Deserialize<T>(json);
        }

        public string Serialize(object obj)
        {
            return SafeJsonConverter.Serialize(obj, Newtonsoft.Json.Formatting.None);
        }
    }
}
