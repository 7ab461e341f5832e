using System.Collections.Generic;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security.Jwt
{
    /// <summary>
    /// C# Object to JWT
    /// </summary>
    public interface IJwsEncoder
    {
        /// <summary>
        /// Encode a C# object to a JWT.
        /// </summary>
        /// <param name="value">Assumed to be a simple object, not a dictionary.</param>
        /// <param name="extraHeaders"></param>
        /// <returns></returns>
        EncodedJwt Encode(object value, IDictionary<string, object> extraHeaders = null);

        /// <summary>
        /// Decodes a JWT back into a C# object.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="token"></param>
        /// <returns></returns>
        T Decode<T>(string token);
    }
}
