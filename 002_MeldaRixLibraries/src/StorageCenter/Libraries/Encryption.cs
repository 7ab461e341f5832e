/*
 * Chooses between RC4 and XTS-AES-256 stream encryption, either from an object key's extension or
 * from configuration, and derives per-object keys. GetEncryptionObject and
 * GetDefaultEncryptionStream pick a method and a mode, then GetEncryptionStream wraps the caller's
 * base stream. CreateEncryptionKey derives RC4 keys by hashing the on-premise key plus the
 * lower-cased bucket and object key. It derives AES keys by running the same text through
 * HMACSHA512, keyed with a hex secret. The extension from GetEncryptedFileExtensionToUse decides
 * which method later reads select.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using MeldaRix.Libraries.StorageCenter;
using StorageCenter.EncryptionLibrary;
using StorageCenter.EncryptionLibrary.Model;
using StorageCenter.EncryptionLibrary.RC4;
using CryptoStreamMode = StorageCenter.EncryptionLibrary.Model.CryptoStreamMode;

namespace StorageCenter.Libraries
{
    public static class Encryption
    {
        /// <summary>
        /// Used only as the fallback source of the HMAC secret when configuration has none.
        /// </summary>
        private static readonly IAppConfigHelper _appConfigHelper = new AppConfigHelper();
        public const string RC4_Encryption_Ext = ".renc";
        public const string RC4_Ext = ".s3enc";
        public const string AES_Encryption_Ext = ".aenc";
        /// <summary>
        /// One wrapper is shared by all XTS streams. FipsOnly is read once, during type
        /// initialization, so later configuration changes do not reach it.
        /// </summary>
        public static EncryptionWrapper Wrapper { get; } = new EncryptionWrapper(new Microsoft.Extensions.Options.OptionsWrapper<EncryptionOptions>(new EncryptionOptions { FipsOnly = MeldaRix.Libraries.StorageCenter.Configuration.FipsOnly }));

        /// <summary>
        /// Passed as the XTS sector size. Data written with one sector size has to be read back
        /// with the same size.
        /// </summary>
        public const int SectorSize = 1048576; // 1MB

        public static System.IO.Stream GetEncryptionObject(System.IO.Stream baseStream, string objectKey, byte[] encryptionKey, CryptoStreamMode mode)
        {
            // The key is checked first, so a null key throws before the extension is examined.
            // objectKey itself must be non-null, because EndsWith is called on it.
            if (encryptionKey == null)
            {
                throw new ArgumentException("The encryptionKey parameter is missing for the given objectKey", objectKey);
            }

            EncryptionMethod encrMethod;
            // The extension comparison is case-sensitive, so a key ending in ".AENC" falls through
            // to the exception.
            if (objectKey.EndsWith(RC4_Ext))
            {
                encrMethod = EncryptionMethod.RC4;
            }
            else if (objectKey.EndsWith(AES_Encryption_Ext))
            {
                encrMethod = EncryptionMethod.XtsAes256;
                if (mode == CryptoStreamMode.Read) mode = CryptoStreamMode.ReadAndWrite; //Read operations use the read/write mode (the encryption library has no authenticated-read mode)
            }
            else
            {
                throw new ArgumentException("The objectKey parameter is missing an encryption extension!", objectKey);
            }

            return GetEncryptionStream(baseStream, encryptionKey, encrMethod, mode);
        }

        /// <summary>
        /// Gets the current system's default encryption stream with read/write
        /// </summary>
        /// <param name="baseStream">The filestream we want to encrypt</param>
        /// <param name="key">The encryption key</param>
        /// <returns>An encryption stream based off of the current system's default encryption method</returns>
        public static System.IO.Stream GetDefaultEncryptionStream(System.IO.Stream baseStream, byte[] key, CryptoStreamMode mode = CryptoStreamMode.ReadAndWrite)
        {
            // Here the configuration flag picks the method, not any extension. The caller should
            // name the stored file with GetEncryptedFileExtensionToUse so that a later
            // GetEncryptionObject read picks the same method.
            if (MeldaRix.Libraries.StorageCenter.Configuration.UseAESEncryptionByDefault)
            {
                if (mode == CryptoStreamMode.Read) mode = CryptoStreamMode.ReadAndWrite; //Read operations use the read/write mode (the encryption library has no authenticated-read mode)
                return GetEncryptionStream(baseStream, key, EncryptionMethod.XtsAes256, mode);
            }
            else
            {
                // The caller's mode is discarded on this path; GetEncryptionStream ignores the
                // mode for RC4 anyway.
                return GetEncryptionStream(baseStream, key, EncryptionMethod.RC4, CryptoStreamMode.ReadAndWrite); //Rc4 don't support authtenticating ciphertext
            }
        }

        private static System.IO.Stream GetEncryptionStream(System.IO.Stream baseStream, byte[] key, EncryptionMethod method, CryptoStreamMode mode)
        {
            switch (method)
            {
                case EncryptionMethod.RC4:
                    // RC4Stream receives no mode, so RC4 streams behave the same for every
                    // CryptoStreamMode.
                    return new RC4Stream(baseStream, key);
                case EncryptionMethod.XtsAes256:
                    // The key is passed through as given. For AES, CreateEncryptionKey supplies 64
                    // bytes from HMACSHA512.
                    return Wrapper.CreateXtsCryptoStream(baseStream, key, SectorSize, mode);
                default:
                    throw new ArgumentException("Invalid EncryptionMethod!", nameof(method));
            }
        }

    /// <summary>
    /// Creates the encryption key for the given object, picking the correct algorithm
    /// based on the file extension (RC4 or AES)
    /// </summary>
    /// <param name="bucket">The bucket the object will be stored in</param>
    /// <param name="key">The object's key</param>
    /// <param name="filePath">The filePath the key will use (used to determine encryption method)</param>
    /// <returns>A byte array of the encryption key</returns>
        public static byte[] CreateEncryptionKey(string bucket, string key, string filePath)
    {

            //If a file has a '.s3enc' extension then it was encrypted with the RC4 algorithm
            //If the  useAESEncryptionByDefault setting is false, most files will have a '.s3enc' extension
            //and so should use RC4
            if (filePath.EndsWith(RC4_Ext) || (!Configuration.UseAESEncryptionByDefault && !filePath.EndsWith(AES_Encryption_Ext)))
            {

                // With UseAESEncryptionByDefault false, "f.txt" lands here and "f.aenc" goes to
                // the AES branch. With it true, only ".s3enc" paths land here. For example, bucket
                // "Docs" and key "A.txt" hash the on-premise key + "docs" + "a.txt", so letter
                // case never changes the key. The GetBytes extension UTF-8 encodes the text before
                // hashing.
                string encryptionKey = OnPremise.GetEncryptionKey();

                return Wrapper.CreateMD5Object().GetBytes(encryptionKey + bucket.ToLower() + key.ToLower());
            }
            //Otherwise, use the new AES encryption setting and algorithm
            else if (filePath.EndsWith(AES_Encryption_Ext) || Configuration.UseAESEncryptionByDefault)
            {

                // This uses the same concatenated text as the RC4 branch, UTF-8 encoded, but
                // HMACSHA512 turns it into a 64-byte key.
                return ComputeAESEncryptionKey(Encoding.UTF8.GetBytes(OnPremise.GetEncryptionKey() + bucket.ToLower() + key.ToLower()));

            }
            else
            {

                throw new ArgumentException("The objectKey parameter is missing an encryption extension!", filePath);

            }
        }

    /// <summary>
    /// Wrapper method that returns the desired file extension for encrypted files
    /// </summary>
    /// <returns>Empty when encryption is disabled, otherwise either .aenc or .s3enc depending on the .useAESEncryptionByDefault web.config value</returns>
    public static string GetEncryptedFileExtensionToUse()
    {
        // A disabled setting wins over the AES setting. Names built with the empty extension would
        // make GetEncryptionObject throw, since it accepts only .s3enc and .aenc.
        if (OnPremise.IsEncrDisabled())
        {
            return System.String.Empty;
        }

        if (Configuration.UseAESEncryptionByDefault)
        {
            return AES_Encryption_Ext;
        }
        else
        {
            return RC4_Ext;
        }
    }

    /// <summary>
    /// Creates the key used to encrypt files with the AES algorithm. In
    /// order to create this key, the CDS encryption key is hashed with the
    /// HMACSHA512 (SHA2/512-bit) algorithm keyed with a secret key
    /// </summary>
    /// <param name="encryptionKey">The CDS encryption key to compute the hashcode for</param>
    /// <returns>The computed hashcode to be used as the encryption key for AES encryption operations</returns>
    private static byte[] ComputeAESEncryptionKey(byte[] encryptionKey)
    {
        // The HMAC object is disposed after one hash. The secret is fetched and hex-decoded again
        // on every call.
        using (HMACSHA512 hmacAlgorithm = new HMACSHA512(GetHMACSecretKey()))
        {
            return hmacAlgorithm.ComputeHash(encryptionKey);
        }
    }

    /// <summary>
    /// Creates the HMAC secret key to be used in conjunction with the encryption key
    /// for computing the key to be used in the AES encryption operations
    /// </summary>
    /// <returns>The secret key to be used in conjunction with the HMAC algorithm</returns>
    private static byte[] GetHMACSecretKey()
    {
        string sharedSecretKey;

        // A non-empty configured secret takes precedence. Otherwise the embedded XML element is
        // read, which throws AppConfigNotFoundException if the element is absent.
        if (string.IsNullOrEmpty(MeldaRix.Libraries.StorageCenter.Configuration.SharedEncryptionSecretKey))
        {
            sharedSecretKey = _appConfigHelper.GetValueByName("EncryptionSecretKey");
        }
        else
        {
            sharedSecretKey = MeldaRix.Libraries.StorageCenter.Configuration.SharedEncryptionSecretKey;
        }

        //Convert the Hex string into a byte array
        return Encryption.HexStringToByteArray(sharedSecretKey);
    }

    /// <summary>
    /// Converts a Hex string into a byte array.
    /// </summary>
    /// <param name="hex">The Hex string to convert</param>
    /// <returns>The byte array conversion of the input string</returns>
    public static byte[] HexStringToByteArray(string hex)
    {
        int NumberChars = hex.Length;
        byte[] bytes = new byte[NumberChars / 2];
        // Each pair of characters becomes one byte in base 16: "0aFF" gives {0x0A, 0xFF}. Upper
        // and lower case both parse. A non-hex character throws FormatException, and an odd length
        // throws from Substring on the last single character.
        for (int i = 0; i < NumberChars; i += 2)
        {
            bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
        }
        return bytes;
    }

}                     
}
