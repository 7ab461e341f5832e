/*
 * Holds the compact serialized JWT string that JwsEncoder.Encode produces.
 */
namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security.Jwt
{
    public class EncodedJwt
    {
        public string Token { get; set; }
    }
}
