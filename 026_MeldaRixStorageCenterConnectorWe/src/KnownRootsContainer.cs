/*
 * A dictionary of remote references keyed by encrypted, URL-encoded ids. Keys are compared by
 * their decrypted text rather than their encoded form, so two different encryptions of the same id
 * reach the same entry.
 */
using System.Collections.Generic;

using MeldaRix.Api.Models;

namespace MeldaRix.StorageCenter.Connector.Web.Shared;

public class KnownRootsContainer : Dictionary<string, RemoteReference>
{
    public KnownRootsContainer(string encryptionKey) : base(new KnownRootsComparer(encryptionKey))
    {
    }

    private class KnownRootsComparer : IEqualityComparer<string>
    {
        private readonly string _encryptionKey;
        private readonly MeldaRix.Libraries.Security.Cryptography.IEncryptionService _encryptor;

        public KnownRootsComparer(string encryptionKey)
        {
            this._encryptionKey = encryptionKey;
            _encryptor = MeldaRix.Libraries.Security.Cryptography.EncryptionService.Instance;
        }

        public bool Equals(string x, string y)
        {
            // Each comparison decodes and decrypts both keys with the container's key, so every
            // key must be in EncodeId format. Hashing the decrypted text keeps GetHashCode
            // consistent with Equals.
            var idX = ConnectorUtils.DecodeId(x);
            var idY = ConnectorUtils.DecodeId(y);
            return _encryptor.DecryptFromBase64(idX, _encryptionKey) == _encryptor.DecryptFromBase64(idY, _encryptionKey);
        }

        public int GetHashCode(string obj)
        {
            var id = ConnectorUtils.DecodeId(obj);
            return _encryptor.DecryptFromBase64(id, _encryptionKey).GetHashCode();
        }
    }
}
