/*
 * Chooses between RC4 and XTS (AES) stream encryption for stored objects, either from the object's
 * file extension or from the AES-by-default setting. Each object's key is derived from the
 * on-premise key plus the lowercased bucket and key names. GetEncryptionObject and
 * GetDefaultEncryptionStream both lead into GetEncryptionStream. CreateEncryptionKey and
 * GetEncryptedFileExtensionToUse apply the same extension rules when writing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using MeldaRix.Libraries.StorageCenter;
using StorageCenter.EncryptionLibrary;
using StorageCenter.EncryptionLibrary.AES;
using StorageCenter.EncryptionLibrary.Model;
using StorageCenter.EncryptionLibrary.RC4;
using CryptoStreamMode = StorageCenter.EncryptionLibrary.Model.CryptoStreamMode;

namespace StorageCenter.Libraries
{

	/// <summary>
    /// <c>Encryption</c> is a wrapper class that contains encryption objects and methods used to encrypt objects.
	/// </summary>
	public static class Encryption
	{
        public const string RC4_Encryption_Ext = ".renc";
		public const string RC4_Ext = ".s3enc";
        public const string AES_Encryption_Ext = ".aenc";
        /// <summary>
        /// Sector size in bytes (1024 × 1024) handed to every XTS stream.
        /// </summary>
        public const int SectorSize = 1048576;

        private static readonly IAppConfigHelper _appConfigHelper = new AppConfigHelper();
        /// <summary>
        /// Built once, when the class is first used, so FipsOnly is read from configuration only at
        /// that moment.
        /// </summary>
        public static EncryptionWrapper Wrapper { get; } = 
            new EncryptionWrapper(
                new Microsoft.Extensions.Options.OptionsWrapper<EncryptionOptions>(
                    new EncryptionOptions
                    {
                        FipsOnly = MeldaRix.Libraries.StorageCenter.Configuration.FipsOnly
                    }));


        public static Stream GetEncryptionObject(Stream baseStream, string objectKey, byte[] encryptionKey, CryptoStreamMode mode)
        {
            // The key is checked first, so a null key fails even when the extension is unknown.
            if (encryptionKey == null)
                throw new ArgumentException("The encryptionKey parameter is missing for the given objectKey", objectKey);

            EncryptionMethod encMethod;
            if (objectKey.EndsWith(RC4_Ext))
                encMethod = EncryptionMethod.RC4;
            else if (objectKey.EndsWith(AES_Encryption_Ext))
            {
                encMethod = EncryptionMethod.XTS;
                // XTS reads use the position-suppressing read mode; write modes pass through
                // unchanged.
                if (mode == CryptoStreamMode.Read)
                    mode = CryptoStreamMode.Read_SuppressForwardingPosition;
            }
            else
                throw new ArgumentException("The objectKey parameter is missing an encryption extension!", objectKey);
            return GetEncryptionStream(baseStream, encryptionKey, encMethod, mode);
        }

		/// <summary>
        /// Gets the default encryption stream.
		/// </summary>
		/// <param name="baseStream">Base stream.</param>
        /// <param name="mode">Mode.</param>
		/// <returns>The encryption stream.</returns>
        public static Stream GetDefaultEncryptionStream(Stream baseStream, byte[] key, CryptoStreamMode mode = CryptoStreamMode.Read_SuppressForwardingPosition)
        {
            if (Configuration.UseAESEncryptionByDefault)
            {
                if (mode == CryptoStreamMode.Read)
                    mode = CryptoStreamMode.Read_SuppressForwardingPosition;
                return GetEncryptionStream(baseStream, key, EncryptionMethod.XTS, mode);
            }
            else
                return GetEncryptionStream(baseStream, key, EncryptionMethod.RC4);
        }

		/// <summary>
		/// Gets the specified encryption stream.
		/// </summary>
        /// <returns>The encryption stream.</returns>
        private static Stream GetEncryptionStream(Stream baseStream, byte[] key, EncryptionMethod method, 
            CryptoStreamMode mode = CryptoStreamMode.Read_SuppressForwardingPosition)
        {
            Stream cStream;
            switch (method)
            {
                case EncryptionMethod.RC4:
                    // RC4Stream takes no mode, so the mode argument only affects the XTS path.
                    cStream = new RC4Stream(baseStream, key);
                    break;
                case EncryptionMethod.XTS:
                    cStream = Wrapper.CreateXtsCryptoStream(baseStream, key, SectorSize, mode);
                    break;
                default:
                    throw new ArgumentException("Invalid EncryptionMethod!", nameof(method));
            }

            return cStream;
		}

		public static byte[] CreateEncryptionKey(string bucket, string key, string filePath)
		{
            // Takes the RC4 path when the name ends with the RC4 extension, or when AES is not the
            // default and the name lacks the AES extension. Example: with AES off, "a.aenc" takes
            // the AES path and "a.txt" the RC4 path; with AES on, only "a.s3enc" goes to RC4.
            // Bucket and key are lowercased, so case variants give the same key.
            if (filePath.EndsWith(RC4_Ext) || (!Configuration.UseAESEncryptionByDefault && !filePath.EndsWith(AES_Encryption_Ext)))
            {
                string initKey = OnPremise.GetEncryptionKey();
                return (Wrapper.CreateMD5Object().GetBytes(initKey + bucket.ToLower() + key.ToLower()));
            }
            else if (filePath.EndsWith(AES_Encryption_Ext) || Configuration.UseAESEncryptionByDefault)
            {
                // AES keys are an HMAC-SHA512 of the UTF-8 text, so they are always 64 bytes long.
                return ComputeAESEncryptionKey(Encoding.UTF8.GetBytes(OnPremise.GetEncryptionKey() + bucket.ToLower() + key.ToLower()));
            }
            else
            {
                throw new ArgumentException("The objectKey parameter is missing an encryption extension!", filePath);
            }
		}

        /// <summary>
        /// Returns an empty string when encryption is disabled, so callers append nothing.
        /// </summary>
        public static string GetEncryptedFileExtensionToUse() =>
            OnPremise.IsEncrDisabled() ? string.Empty :
            Configuration.UseAESEncryptionByDefault ?
            AES_Encryption_Ext : RC4_Ext;

        private static byte[] ComputeAESEncryptionKey(byte[] encryptionKey)
        {
            using (var hmSha512 = new HMACSHA512(GetHMACSecretKey()))
            {
                return hmSha512.ComputeHash(encryptionKey);
            }
        }

        private static byte[] GetHMACSecretKey()
        {
            string key;

            // A configured shared secret takes precedence; only when it is null or empty is the
            // embedded app config value used.
            if (string.IsNullOrEmpty(Configuration.SharedEncryptionSecretKey))
            {
              key = _appConfigHelper.GetValueByName("EncryptionSecretKey");
            }
            else
            {
            key = Configuration.SharedEncryptionSecretKey;
            }

            return HexStringToByteArray(key);
        }

        /// <summary>
        /// Reads two hex digits per byte, in upper or lower case: "0aFF" gives {0x0A, 0xFF}. An odd
        /// length makes the last Substring throw, and a non-hex pair throws FormatException.
        /// </summary>
        public static byte[] HexStringToByteArray(string hex)
        {
            int numberChars = hex.Length;
            byte[] bytes = new byte[numberChars / 2];
            for (int i = 0; i < numberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }
	}
}
