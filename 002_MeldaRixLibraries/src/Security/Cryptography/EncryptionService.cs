/*
 * Single entry point for symmetric encryption. New data is always sealed with the AES-GCM scheme,
 * while decryption tries several schemes in turn so older ciphertexts still open. Encrypt methods
 * go through DoEncrypt, which validates input and wraps algorithm failures in EncryptionException.
 * Decrypt methods go through DoDecrypt, which returns the result of the first algorithm that does
 * not throw. A leading '~' on a Base64 string selects the legacy scheme with Deflate
 * decompression.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.Exceptions;
using MeldaRix.Libraries.Security.Cryptography.EncryptionAlgorithms;
using MeldaRix.Libraries.Logging;
using MeldaRix.StorageCenter.Common.Extensions;

namespace MeldaRix.Libraries.Security.Cryptography
{
    public class EncryptionService : IEncryptionService
    {
        public static IEncryptionService Instance { get; } = new EncryptionService( new SzcLogger<EncryptionService>() );
        private readonly ILogger<EncryptionService> _logger;
        private readonly IEncryptionAlgorithm[] _defaultDecryptionOrder;

        private readonly IEncryptionAlgorithmExtended _aes = new AesWithEmbeddedMacSaltNonce();
        private readonly IEncryptionAlgorithmExtended _aesNoUtf = new AesWithEmbeddedMacSaltNonceNoUtf();
        private readonly IEncryptionAlgorithm _legacyAes = new AesSymmetricWithHardcodedSalt( false );
        private readonly IEncryptionAlgorithm _legacyAesNoUtf = new AesSymmetricWithHardcodedSaltNoUtf( false );
        private readonly IEncryptionAlgorithm _legacyAesWithDecryptDecompression = new AesSymmetricWithHardcodedSalt( true );

        public EncryptionService( ILogger<EncryptionService> logger )
        {
            _logger = logger;
            // Order matters here, because the first algorithm that decrypts without throwing wins.
            // The GCM schemes come first, since their tag check throws on input they did not
            // produce, and in each pair the UTF-8 key variant precedes the byte-per-character one.
            // The decompressing legacy instance is left out of this list and is reached only
            // through the '~' prefix.
            _defaultDecryptionOrder = new IEncryptionAlgorithm[]
            {
                _aes,
                _aesNoUtf,
                _legacyAes,
                _legacyAesNoUtf
            };
        }

        /// <summary>
        /// Encrypts the data using AES encryption with the provided encryption key.
        /// </summary>
        /// <param name="data">The data to encrypt</param>
        /// <param name="encryptionKey">The encyption key used to encrypt the data</param>
        public byte[] Encrypt( string data, string encryptionKey )
        {
            // A random nonce and salt are used on each call, so results differ for the same
            // inputs.
            return DoEncrypt( data, encryptionKey, () => _aes.Encrypt( data, encryptionKey ) );
        }

        /// <summary>
        /// Encrypts the data using AES encryption with the provided encryption key.
        /// </summary>
        /// <param name="data">The data to encrypt</param>
        /// <param name="encryptionKey">The encyption key used to encrypt the data</param>
        /// <param name="initVector">The initVector to use as part of the encryption process</param>
        /// <param name="salt">The salt value to use as part of the encryption process</param>
        public byte[] EncryptExtended( string data, string encryptionKey, byte[] initVector, byte[] salt )
        {
            // A caller-chosen nonce and salt make the output repeatable. A null for either throws
            // ArgumentNullException inside the algorithm, which DoEncrypt rewraps as
            // EncryptionException.
            return DoEncrypt( data, encryptionKey, () => _aes.EncryptExtended( data, encryptionKey, initVector, salt ) );
        }

        /// <summary>
        /// Encrypts the provided data using AES algorithm with the provided encryption key. The
        /// encrypted data will be Base64 encoded
        /// </summary>
        /// <param name="data">The data that will be fed into the AES algorithm</param>
        /// <param name="encryptionKey">The encryption key used to encrypt the data</param>
        /// <returns>Encrypted data</returns>
        public string EncryptToBase64( string data, string encryptionKey )
        {
            return Encrypt( data, encryptionKey ).ToBase64();
        }

        /// <summary>
        /// Encrypts the provided data using AES algorithm using the provided encryption initVector, salt 
        /// and encryption key. The encrypted data will be Base64 encoded
        /// </summary>
        /// <param name="data">The data that will be fed into the AES algorithm</param>
        /// <param name="encryptionKey">The encryption key used to encrypt the data</param>
        /// <param name="initVector">The initVector to use as part of the encryption process</param>
        /// <param name="salt">The salt value to use as part of the encryption process</param>
        /// <returns>Encrypted data</returns>
        public string EncryptToBase64Extended( string data, string encryptionKey, byte[] initVector, byte[] salt )
        {
            return EncryptExtended( data, encryptionKey, initVector, salt ).ToBase64();
        }

        /// <summary>
        /// Decrypts the provided encrypted data using AES algorithm with the provided encryption 
        /// key. The provided encrypted data is expected to be in the following format:
        /// {EncryptedData + IV + Salt}
        /// </summary>
        /// <param name="encryptedData">Encrypted data that will be decrypted by the AES algorithm</param>
        /// <param name="encryptionKey">The encryption key the data was encrypted with</param>
        public string Decrypt( byte[] encryptedData, string encryptionKey )
        {
            // Keeps only the text and discards the nonce and salt returned by whichever algorithm
            // succeeded.
            return DoDecrypt( _defaultDecryptionOrder, encryptedData, encryptionKey ).Item1;
        }

        /// <summary>
        /// Decrypts the provided encrypted data using AES algorithm with the provided encryption 
        /// key. The provided encrypted data is expected to be in the following format:
        /// {EncryptedData + IV + Salt}
        /// </summary>
        /// <param name="encryptedData">Encrypted data that will be decrypted by the AES algorithm</param>
        /// <param name="encryptionKey">The encryption key the data was encrypted with</param>
        public (string decryptedValue, byte[] initVector, byte[] salt) DecryptExtended( byte[] encryptedData, string encryptionKey )
        {
            // When a legacy scheme succeeds, the returned initVector is the IV derived from the
            // key and salt is the fixed salt; neither is read from the data.
            return DoDecrypt( _defaultDecryptionOrder, encryptedData, encryptionKey );
        }

        /// <summary>
        /// Decrypts the provided encrypted data using AES algorithm with the provided encryption 
        /// key. The provided encrypted data is expected to be in the following format:
        /// {EncryptedData + IV + Salt}. Provided encrypted data is expected to be a Base64 string
        /// </summary>
        /// <param name="encryptedBase64String">A Base64 encoded encrypted byte array</param>
        /// <param name="encryptionKey">The encryption key the data was encrypted with</param>
        public string DecryptFromBase64( string encryptedBase64String, string encryptionKey )
        {
            string rawBase64String;

            // For example, '~QUJD' counts as compressed: 'QUJD' is decoded and tried only with the
            // decompressing legacy scheme, with no fallback. A lone '~' is too short to count and
            // goes down the normal path whole.
            if ( IsCompressedEncryptedValue( encryptedBase64String, out rawBase64String ) )
            {
                return DoDecrypt(new IEncryptionAlgorithm[] { _legacyAesWithDecryptDecompression }, rawBase64String.FromBase64(), encryptionKey).Item1;
            }

            return Decrypt( encryptedBase64String.FromBase64(), encryptionKey );
        }

        /// <summary>
        /// Argument checks run before the try, so they reach the caller as ArgumentException with
        /// the parameter name as message. Any failure inside executeAlgorithm becomes
        /// EncryptionException, with the original kept as inner exception.
        /// </summary>
        private byte[] DoEncrypt(string data, string encryptionKey, Func<byte[]> executeAlgorithm)
        {
            using var loggerScope = MeldaRix.StorageCenter.Common.Extensions.LoggerExtensions.BeginScope(_logger, nameof(DoEncrypt));

            if (string.IsNullOrEmpty(data))
                throw new ArgumentException("data");

            if (string.IsNullOrEmpty(encryptionKey))
                throw new ArgumentException("encryptionKey");

            try
            {
                return executeAlgorithm();
            }
            catch (Exception inner)
            {
                throw new EncryptionException("Encryption failed", inner);
            }
        }

        private (string, byte[] initVector, byte[] salt) DoDecrypt(IEnumerable<IEncryptionAlgorithm> algorithms, byte[] encryptedData, string encryptionKey)
        {
            using var loggerScope = MeldaRix.StorageCenter.Common.Extensions.LoggerExtensions.BeginScope(_logger, nameof(DoDecrypt));

            if (encryptedData is null || encryptedData.Length == 0)
                throw new ArgumentException("encryptedData");

            // An empty key raises ArgumentNullException here, whereas DoEncrypt raises
            // ArgumentException for the same case.
            if (string.IsNullOrEmpty(encryptionKey))
                throw new ArgumentNullException("encryptionKey");

            // Each failure is logged at debug level with the algorithm's class name and then
            // swallowed. The caller sees an exception only when every algorithm throws, and the
            // individual causes are not attached to it.
            foreach (var algo in algorithms)
            {
                try
                {
                    return algo.Decrypt(encryptedData, encryptionKey);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, $"Decryption using {algo.GetType().Name} failed");
                }
            }

            throw new EncryptionException("Decryption failed using all algorithms");
        }

        // Indicates that the data value uses compression.
        private static bool IsCompressedEncryptedValue( string input, out string rawBase64String )
        {
            // Null or one-character input is never treated as compressed. Otherwise the '~' is
            // sliced off and the rest is returned through the out parameter.
            var result = input?.Length > 1 && input[0] == '~';
            rawBase64String = result ? input.AsSpan( 1 ).ToString() : input;
            return result;
        }
    }
}
