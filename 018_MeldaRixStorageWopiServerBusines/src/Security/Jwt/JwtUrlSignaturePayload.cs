/*
 * Claims carried in URL signature tokens: verification compares verb and url with the request and
 * exp with the current time, then returns the whole payload.
 */
namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security.Jwt;

using Newtonsoft.Json;

public class JwtUrlSignaturePayload : Jwt
{
    [JsonProperty("verb")]
    public string Verb { get; set; }

    [JsonProperty("userid")]
    public string UserId { get; set; }

    /// <summary>
    /// The account id of the user
    /// </summary>
    [JsonProperty("accountid")]
    public string AccountId { get; set; }

    [JsonProperty("url")]
    public string Url { get; set; }
}
