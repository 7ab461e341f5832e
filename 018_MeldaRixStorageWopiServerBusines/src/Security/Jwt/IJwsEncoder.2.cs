/*
 * Contract for encoding an object with optional extra headers into an EncodedJwt and decoding a
 * token string back into a typed value.
 */
namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security.Jwt
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    public interface IJwsEncoder
    {
        EncodedJwt Encode(object value, IDictionary<string, object> extraHeaders = null);
        T Decode<T>(string token);
    }
}
