/*
 * Signs and verifies JWTs with HMAC-SHA256 through the jose-jwt library, using a key that the base
 * class fits to 32 bytes.
 */
using System;
using System.Collections.Generic;
using Jose;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security.Jwt
{
    public class JwsEncoder : JwtHelper, IJwsEncoder
    {
        public JwsAlgorithm SigningAlgorithm { get; } = JwsAlgorithm.HS256;

        private byte[] Key { get; }

        public JwsEncoder(byte[] jwtKey, bool throwOnIncorrectSize = false)
        {
            // Keys of other lengths are zero-padded or truncated to 32 bytes unless
            // throwOnIncorrectSize is set.
            Key = ModifyKeySizeIfNecessary(jwtKey, GetKeyLength(SigningAlgorithm), throwOnIncorrectSize);
            // This replaces the library-wide static mapper, so every JWT call that relies on
            // default settings uses SafeJsonConverter once any encoder is built.
            JWT.DefaultSettings.JsonMapper = new JsonNetJsonMapper();
        }

        public EncodedJwt Encode(object value, IDictionary<string, object> extraHeaders = null)
        {
            return new EncodedJwt
            {
                Token = JWT.Encode(value, Key, SigningAlgorithm, extraHeaders, null, null)
            };
        }

        public T Decode<T>(string token)
        {
            return JWT.Decode<T>(token, Key, SigningAlgorithm, null);
        }

        private int GetKeyLength(JwsAlgorithm signingAlgorithm)
        {
            switch (signingAlgorithm)
            {
                case JwsAlgorithm.HS256:
                    return 256 / 8;
                default:
                    throw new NotSupportedException("Signing Algorithm is not supported.");
            }
        }
    }
}
