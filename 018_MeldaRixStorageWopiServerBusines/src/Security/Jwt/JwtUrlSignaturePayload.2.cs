/*
 * Claims for a signed URL; these JSON names are the keys JwtUrlSignatureHelper writes into the
 * token and reads back from it.
 */
using Newtonsoft.Json;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security.Jwt
{
    public class JwtUrlSignaturePayload : Jwt
    {
        [JsonProperty("verb")]
        public string Verb { get; set; }

        [JsonProperty("userid")]
        public string UserId { get; set; }

        [JsonProperty("accountid")]
        public string AccountId { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }
    }
}
