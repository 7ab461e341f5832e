/*
 * Wraps the compact JWS string that JwsEncoder.Encode produces.
 */
namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security.Jwt;

public class EncodedJwt
{
    public string Token { get; set; }
}
