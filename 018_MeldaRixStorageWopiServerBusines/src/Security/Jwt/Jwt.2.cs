/*
 * Base for JWT payloads, holding the standard exp and iat claims as Unix-time numbers.
 */
using Newtonsoft.Json;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security.Jwt
{
    public abstract class Jwt
    {
        [JsonProperty("exp")]
        public long Expiration { get; set; }

        [JsonProperty("iat")]
        public long? IssuedAt { get; set; }
    }
}
