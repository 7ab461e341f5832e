namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security.Jwt;

using System.Collections.Generic;

using Jose;

/// <summary>
/// HS256 only; the key is always held at exactly 32 bytes.
/// </summary>
public class JwsEncoder : JwtHelper, IJwsEncoder
{
    /// <summary>
    /// The algorithm used by this encoder (HS256)
    /// </summary>
    public JwsAlgorithm SigningAlgorithm { get; } = JwsAlgorithm.HS256;

    /// <summary>
    /// The key used for establishing Json Web Signature (JWS)
    /// </summary>
    private byte[] Key { get; }

    public JwsEncoder(byte[] jwtKey, bool throwOnIncorrectSize = false)
    {
        // By default a key of the wrong size is truncated or zero-padded, not rejected.
        Key = ModifyKeySizeIfNecessary(jwtKey, GetKeyLength(SigningAlgorithm), throwOnIncorrectSize);
        // JWT.DefaultSettings is process-wide; the last assignment wins for every encoder.
        JWT.DefaultSettings.JsonMapper = new JsonNetJsonMapper();
    }

    /// <summary>
    /// Serializes the data to json and converts it to a Json Web Signature
    /// </summary>
    /// <param name="value">The value to be serialized to json and turned into a Json Web Signature</param>
    /// <param name="extraHeaders">Additional headers to add to the token</param>
    /// <returns>The encoded token</returns>
    public EncodedJwt Encode(object value, IDictionary<string, object> extraHeaders = null)
    {
        // extraHeaders may be null; entries are merged into the JOSE header.
        string token = JWT.Encode(value, Key, SigningAlgorithm, extraHeaders);
        return new EncodedJwt
        {
            Token = token
        };
    }

    /// <summary>
    /// Decodes the provided JWS and converts it back to the specified type
    /// </summary>
    /// <typeparam name="T">The type to convert the json back to</typeparam>
    /// <param name="token">The JWS to be decoded (should match the signing algorithm)</param>
    /// <returns>The decoded value</returns>
    public T Decode<T>(string token)
    {
        // Signature verification happens here and throws on mismatch, before the caller checks any
        // claim.
        return JWT.Decode<T>(token, Key, SigningAlgorithm);
    }

    /// <summary>
    /// Gets the byte-length of the key based on the signing algorithm
    /// </summary>
    /// <param name="signingAlgorithm">See above description</param>
    /// <returns>The key length in bytes</returns>
    private int GetKeyLength(JwsAlgorithm signingAlgorithm)
    {
        if (signingAlgorithm == JwsAlgorithm.HS256)
        {
            return 32;
        }

        // Any other algorithm makes the constructor throw.
        throw new System.NotSupportedException("Signing Algorithm is not supported.");
    }
}
