/*
 * Legacy AES scheme in which both key and IV come from PBKDF2 (HMAC-SHA1, 1000 iterations) over
 * the key text and one fixed salt. A given key therefore always yields the same key and IV, and
 * equal plaintexts encrypt to equal bytes. Encrypt writes UTF-8 text through a CryptoStream using
 * the Aes default mode and padding. Decrypt reverses this and, when built with
 * useDecryptDecompression, inflates the decrypted bytes with Deflate before reading text. Encrypt
 * never compresses, so its output reads back only through an instance built with false.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Security;
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace MeldaRix.Libraries.Security.Cryptography.EncryptionAlgorithms
{
    // This should be used _only_ to decrypt data that was encrypted with an
    // older algorithm, and should _never_ be used to encrypt data.
    internal class AesSymmetricWithHardcodedSalt : IEncryptionAlgorithm
    {
        /// <summary>
        /// This salt is shared by every instance and is returned from Decrypt as the salt part of
        /// the tuple.
        /// </summary>
        private static readonly byte[] Salt = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");
        private readonly bool _useDecryptDecompression;

        public AesSymmetricWithHardcodedSalt( bool useDecryptDecompression ) => _useDecryptDecompression = useDecryptDecompression;

        public byte[] Encrypt( string data, string encryptionKey )
        {
            using ( var aesAlg = Aes.Create() )
            {
                // Aes.Create defaults to a 256-bit key and a 128-bit block, so 32 + 16 = 48 bytes
                // are derived. Bytes 0-31 become the key and bytes 32-47 the IV.
                var encryptedDerivedBytes = GenerateDerivedBytes( encryptionKey, Salt, ( aesAlg.KeySize / 8 ) + ( aesAlg.BlockSize / 8 ) );
                aesAlg.Key = encryptedDerivedBytes.AsSpan( 0, aesAlg.KeySize / 8 ).ToArray();
                aesAlg.IV = encryptedDerivedBytes.AsSpan( aesAlg.KeySize / 8, aesAlg.BlockSize / 8 ).ToArray();

                using ( var stream = new MemoryStream() )
                {
                    // The writer must be disposed before ToArray so the final padded block is
                    // flushed through the CryptoStream into the MemoryStream. That is why this
                    // inner using block ends first.
                    using ( var encryptor = aesAlg.CreateEncryptor( aesAlg.Key, aesAlg.IV ) )
                    using ( var cs = new CryptoStream( stream, encryptor, CryptoStreamMode.Write ) )
                    using ( var sw = new StreamWriter( cs, Encoding.UTF8 ) )
                    {
                        sw.Write( data );
                    }

                    return stream.ToArray();
                }
            }
        }

        public (string decryptedValue, byte[] initVector, byte[] salt) Decrypt( byte[] encryptedData, string encryptionKey )
        {
            using ( var aesAlg = Aes.Create() )
            {
                var encryptedDerivedBytes = GenerateDerivedBytes( encryptionKey, Salt, ( aesAlg.KeySize / 8 ) + ( aesAlg.BlockSize / 8 ) );
                aesAlg.Key = encryptedDerivedBytes.AsSpan( 0, aesAlg.KeySize / 8 ).ToArray();

                // The IV is kept in a local so it can be returned with the text; it is the same
                // for every call with this key.
                var iv = encryptedDerivedBytes.AsSpan( aesAlg.KeySize / 8, aesAlg.BlockSize / 8 ).ToArray();
                aesAlg.IV = iv;

                // The StreamReader decodes with its default UTF-8 setting. Decryption errors, such
                // as bad padding under a wrong key, surface as exceptions from ReadToEnd.
                using ( var stream = new MemoryStream( encryptedData ) )
                using ( var encryptor = aesAlg.CreateDecryptor( aesAlg.Key, aesAlg.IV ) )
                using ( var cs = new CryptoStream( stream, encryptor, CryptoStreamMode.Read ) )
                using ( var sw = new StreamReader( _useDecryptDecompression ? new DeflateStream( cs, CompressionMode.Decompress ) : cs ) )
                {
                    return (sw.ReadToEnd(), iv, Salt);
                }
            }
        }

        /// <summary>
        /// GenerateDerivedMacParameters takes a size in bits, hence length * 8, so a length of 48
        /// requests 384 bits. The key text becomes bytes through the overridable GetStringBytes.
        /// </summary>
        private byte[] GenerateDerivedBytes( string encryptionKey, byte[] salt, int length )
        {
            var pdbg = new Pkcs5S2ParametersGenerator( new Org.BouncyCastle.Crypto.Digests.Sha1Digest() );
            pdbg.Init( GetStringBytes( encryptionKey ), salt, 1000 );

            var key = pdbg.GenerateDerivedMacParameters( length * 8 ) as Org.BouncyCastle.Crypto.Parameters.KeyParameter;

            if ( key != null )
                return key.GetKey();

            throw new Org.BouncyCastle.Security.EncryptionException( "Could not get derived bytes from encryption key" );
        }

        /// <summary>
        /// Encodes as UTF-8 here. The NoUtf subclass replaces only this step, so the two results
        /// differ only for keys containing non-ASCII characters.
        /// </summary>
        protected virtual byte[] GetStringBytes( string input )
        {
            return Org.BouncyCastle.Utilities.Strings.ToUtf8ByteArray( input );
        }
    }
}
