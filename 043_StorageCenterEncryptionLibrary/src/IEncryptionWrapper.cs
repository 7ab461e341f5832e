/*
 * Declares the factory for the crypto objects the library builds: an AES algorithm, MD5 and SHA-1
 * hashers, a parameter hash, and XTS crypto streams layered over a caller's base stream.
 */
using System.IO;
using System.Security.Cryptography;
using StorageCenter.EncryptionLibrary.AES;
using StorageCenter.EncryptionLibrary.Model;
using MeldaRix.Extensions.Security.Hashing;

namespace StorageCenter.EncryptionLibrary
{
    public interface IEncryptionWrapper
    {
        bool FipsOnly { get; }

        SymmetricAlgorithm CreateAESObject();

        MD5Base CreateMD5Object();

        IParameterHash CreateParameterHash();

        SHA1 CreateSHA1Object();

        /// <summary>
        /// In each XTS overload, disposeBaseStream defaults to false.
        /// </summary>
        XtsCryptoStream CreateXtsCryptoStream(Stream s, byte[] key, bool disposeBaseStream = false);

        /// <summary>
        /// Model is qualified because System.Security.Cryptography, also imported here, has its own
        /// CryptoStreamMode.
        /// </summary>
        XtsCryptoStream CreateXtsCryptoStream(Stream s, byte[] key, Model.CryptoStreamMode mode,
            bool disposeBaseStream = false);

        XtsCryptoStream CreateXtsCryptoStream(Stream s, byte[] key, int sectorSize, bool disposeBaseStream = false);

        XtsCryptoStream CreateXtsCryptoStream(Stream s, byte[] key, int sectorSize, Model.CryptoStreamMode mode,
            bool disposeBaseStream = false);
    }
}
