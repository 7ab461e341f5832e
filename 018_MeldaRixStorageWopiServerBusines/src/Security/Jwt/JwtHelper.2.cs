/*
 * Shared helpers for the JWT classes: fitting a secret to an algorithm's key length, and routing
 * the JWT library's JSON handling through SafeJsonConverter.
 */
using System;
using Jose;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security.Jwt
{
    public class JwtHelper
    {
        protected byte[] ModifyKeySizeIfNecessary(byte[] keySecret, int keyLength, bool throwOnIncorrectSize)
        {
            if (keySecret.Length == keyLength)
            {
                return keySecret;
            }

            if (throwOnIncorrectSize)
            {
                throw new ArgumentOutOfRangeException("keySecret", keySecret.Length, string.Format("Key was expected to be {0} bytes long", keyLength));
            }
            // Example: a 20-byte secret for a 32-byte key keeps its 20 bytes followed by 12 zero
            // bytes, while a 40-byte secret keeps only its first 32.
            var key = new byte[keyLength];
            Array.Copy(keySecret, key, Math.Min(keySecret.Length, key.Length));

            return key;
        }

        protected class JsonNetJsonMapper : IJsonMapper
        {
            public T Parse<T>(string json) => MeldaRix.Libraries.Common.SafeJsonConverter.Deserialize<T>(json);

            /// <summary>
            /// Formatting.None keeps the serialized header and payload compact.
            /// </summary>
            public string Serialize(object obj) => MeldaRix.Libraries.Common.SafeJsonConverter.Serialize(obj, Newtonsoft.Json.Formatting.None);
        }
    }
}
