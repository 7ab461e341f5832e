namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security.Jwt;

using Newtonsoft.Json;

/// <summary>
/// Expiration is a non-nullable long, so a token without exp deserializes with 0.
/// </summary>
public abstract class Jwt
{
    /// <summary>
    /// Expiration time on or after which the JWT MUST NOT be accepted for processing. - Taken from RFC 7519
    /// </summary>
    [JsonProperty("exp")]
    public long Expiration { get; set; }

    /// <summary>
    /// Identifies the time at which the JWT was issued. - Taken from RFC 7519
    /// </summary>
    [JsonProperty("iat")]
    public long? IssuedAt { get; set; }
}
