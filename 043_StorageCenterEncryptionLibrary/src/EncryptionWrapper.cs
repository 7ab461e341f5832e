/*
 * Builds the cryptographic objects the library uses, all set up by one FipsOnly switch read from
 * options at construction. The constructor creates an AES factory, SHA-1 and MD5 hashing factories
 * and one parameter hash, and tells each whether only FIPS-approved implementations are allowed.
 * The Create methods then hand out algorithms from these factories. XTS streams are built by
 * choosing an XTS-AES variant from the key length and wrapping the caller's stream.
 */
using Microsoft.Extensions.Options;
using MeldaRix.Extensions.Security.Encryption;
using MeldaRix.Extensions.Security.Hashing;
using StorageCenter.EncryptionLibrary.AES;
using StorageCenter.EncryptionLibrary.Model;

using System;
using System.IO;
using System.Security.Cryptography;
using CryptoStreamMode = StorageCenter.EncryptionLibrary.Model.CryptoStreamMode;

namespace StorageCenter.EncryptionLibrary
{
    public class EncryptionWrapper : IEncryptionWrapper
    {
        private ISymmetricEncryptionFactory _aesFactory;
        private IHashingFactory _sha1Factory;
        private IMD5HashingFactory _md5Factory;

        private IParameterHash _parameterHash;

        public bool FipsOnly { get; }

        /// <summary>
        /// FipsOnly is fixed here, so changing the options later does not affect a wrapper that
        /// already exists.
        /// </summary>
        public EncryptionWrapper(IOptions<EncryptionOptions> options)
        {
            FipsOnly = options.Value.FipsOnly;

            _aesFactory = new SymmetricEncryptionFactory<AesCryptoServiceProvider, RijndaelManaged>(FipsOnly);
            _sha1Factory = new SHA1HashingFactory(FipsOnly);
            _md5Factory = new MD5HashingFactory(FipsOnly);

            _parameterHash = new ParameterHash(FipsOnly);
        }

        public SymmetricAlgorithm CreateAESObject()
        {
            return _aesFactory.GetSymmetricAlgorithm();
        }

        /// <summary>
        /// The cast throws InvalidCastException if the factory returns a hash algorithm that is not
        /// SHA1.
        /// </summary>
        public SHA1 CreateSHA1Object()
        {
            return (SHA1)_sha1Factory.GetHashAlgorithm();
        }

        public MD5Base CreateMD5Object()
        {
            return _md5Factory.GetHashAlgorithm();
        }

        /// <summary>
        /// These overloads default the sector size to 512 bytes and the mode to ReadAndWrite.
        /// </summary>
        public XtsCryptoStream CreateXtsCryptoStream(Stream s, byte[] key, bool disposeBaseStream = false)
            => CreateXtsCryptoStream(s, key, 512, CryptoStreamMode.ReadAndWrite, disposeBaseStream);

        public XtsCryptoStream CreateXtsCryptoStream(Stream s, byte[] key, CryptoStreamMode mode, bool disposeBaseStream = false)
            => CreateXtsCryptoStream(s, key, 512, mode, disposeBaseStream);

        public XtsCryptoStream CreateXtsCryptoStream(Stream s, byte[] key, int sectorSize, bool disposeBaseStream = false)
            => CreateXtsCryptoStream(s, key, sectorSize, CryptoStreamMode.ReadAndWrite, disposeBaseStream);

        public XtsCryptoStream CreateXtsCryptoStream(Stream s, byte[] key, int sectorSize, CryptoStreamMode mode, bool disposeBaseStream = false)
        {
            return new XtsCryptoStream(s, CreateXts(key), sectorSize, mode, disposeBaseStream);
        }

        /// <summary>
        /// XTS uses two equal AES keys, so a 64-byte key (512 bits) selects AES-256 and a 32-byte
        /// key (256 bits) selects AES-128. Any other length throws. The wrapper itself is passed on
        /// to the XTS object.
        /// </summary>
        private Xts CreateXts(byte[] key)
        {
            if (key.Length * 8 == 512)
                return XtsAes256.Create(key, this);

            if (key.Length * 8 == 256)
                return XtsAes128.Create(key, this);

            throw new ArgumentException("Invalid key size!", "key");
        }

        /// <summary>
        /// Returns the single instance created in the constructor, shared by every caller.
        /// </summary>
        public IParameterHash CreateParameterHash()
        {
            return _parameterHash;
        }

    }
}
