/*
 * A dictionary of RemoteReference values whose keys are encoded, encrypted strings compared by
 * their decrypted text. Two different key strings that decrypt to the same text under the
 * container's key address the same entry. Every lookup and insert decrypts the keys it compares.
 */
using System.Collections.Generic;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.Security.Cryptography;

namespace MeldaRix.StorageCenter.Connector.Web.Shared
{
    public class KnownRootsContainer : Dictionary<string, RemoteReference>
    {
        public KnownRootsContainer(string encryptionKey)
            : base(new KnownRootsComparer(encryptionKey))
        {
            
        }
        
        private class KnownRootsComparer : IEqualityComparer<string>
        {
            private readonly string _encryptionKey;
            private readonly IEncryptionService _encryptor;
            public KnownRootsComparer(string encryptionKey)
            {
                _encryptionKey = encryptionKey;
                _encryptor = EncryptionService.Instance;
            }

            /// <summary>
            /// Each side goes through DecodeId and is then decrypted with the container's key
            /// before the texts are compared.
            /// </summary>
            public bool Equals(string x, string y)
            {
                var decodedX = ConnectorUtils.DecodeId(x);
                var decodedY = ConnectorUtils.DecodeId(y);
                return _encryptor.DecryptFromBase64(decodedX, _encryptionKey) == 
                       _encryptor.DecryptFromBase64(decodedY, _encryptionKey);
            }

            /// <summary>
            /// Hashes the decrypted text, so keys that are equal under Equals always give equal
            /// hash codes.
            /// </summary>
            public int GetHashCode(string obj)
            {
                var decodedObj = ConnectorUtils.DecodeId(obj);
                return _encryptor.DecryptFromBase64(decodedObj, _encryptionKey).GetHashCode();
            }
        }

    }
}
