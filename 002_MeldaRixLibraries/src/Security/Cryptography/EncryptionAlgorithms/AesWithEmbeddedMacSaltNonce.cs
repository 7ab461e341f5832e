/*
 * AES-GCM scheme that compresses UTF-8 text with Deflate before encrypting. It uses a 16-byte key
 * derived by PBKDF2 (HMAC-SHA512, 1000 iterations) from the key text and a salt, and appends the
 * 16-byte nonce and the salt to the output. The layout is ciphertext with its 16-byte tag, then
 * nonce, then salt, so Decrypt can recover everything from the bytes and key alone. A changed byte
 * or a wrong key makes DoFinal fail the tag check and throw.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using System;
using System.IO;
using System.IO.Compression;
using static Org.BouncyCastle.Utilities.Strings;

namespace MeldaRix.Libraries.Security.Cryptography.EncryptionAlgorithms
{
    internal class AesWithEmbeddedMacSaltNonce : IEncryptionAlgorithmExtended
    {
        private static readonly int InitVectorSize = 16;
        private static readonly int SaltSize = 16;


        public byte[] Encrypt( string data, string encryptionKey )
        {
            // A fresh random nonce and salt are drawn on each call, so encrypting the same text
            // twice gives different bytes.
            return EncryptExtended( data, encryptionKey, GenerateSecureRandomBytes( InitVectorSize ), GenerateSecureRandomBytes( SaltSize ) );
        }

        public byte[] EncryptExtended( string data, string encryptionKey, byte[] initVector, byte[] salt )
        {
            initVector = initVector ?? throw new ArgumentNullException( nameof( initVector ) );
            salt = salt ?? throw new ArgumentNullException( nameof( salt ) );

            var cipher = new AesEngine();
            // GetBlockSize returns 16, so the derived key is 16 bytes (AES-128) and the tag is 128
            // bits. initVector, at whatever length the caller gave, serves as the GCM nonce.
            var aeadParams = new AeadParameters( new KeyParameter( GenerateDerivedBytes( encryptionKey, salt, cipher.GetBlockSize() ) ),
                cipher.GetBlockSize() * 8, initVector );

            var aead = new GcmBlockCipher( cipher );
            aead.Init( true, aeadParams );

            var compressedInput = Compress( ToUtf8ByteArray( data ) );
            // When encrypting, GetOutputSize adds the 16-byte tag. For 20 compressed bytes the
            // buffer is 20 + 16 + 16 + 16 = 68 bytes, with the nonce copied at offset 36 and the
            // salt at 52. Decrypt assumes both appended fields are exactly 16 bytes.
            var encryptedData = new byte[aead.GetOutputSize( compressedInput.Length ) + initVector.Length + salt.Length];

            var bytesEncrypted = aead.ProcessBytes( compressedInput, 0, compressedInput.Length, encryptedData, 0 );
            var bytesEncrypted2 = aead.DoFinal( encryptedData, bytesEncrypted );

            Array.Copy( initVector, 0, encryptedData, bytesEncrypted + bytesEncrypted2, initVector.Length );
            Array.Copy( salt, 0, encryptedData, bytesEncrypted + bytesEncrypted2 + initVector.Length, salt.Length );

            return encryptedData;
        }

        public (string decryptedValue, byte[] initVector, byte[] salt) Decrypt( byte[] encryptedData, string encryptionKey )
        {
            // The last 32 bytes are read as two 16-byte fields, so a 68-byte input gives a
            // ciphertextLength of 36. Inputs under 32 bytes give a negative length, and the span
            // calls throw.
            var ciphertextLength = encryptedData.Length - InitVectorSize - SaltSize;
            // The variable named salt gets the 16 bytes right after the ciphertext, which
            // EncryptExtended wrote as the nonce. initVector gets the trailing 16, the
            // key-derivation salt. Each is used in that role below and returned in the tuple slot
            // matching that role.
            var initVector = encryptedData.AsSpan( ciphertextLength + InitVectorSize, InitVectorSize ).ToArray();
            var salt = encryptedData.AsSpan( ciphertextLength, SaltSize ).ToArray();

            var cipher = new AesEngine();
            var aeadParams = new AeadParameters( new KeyParameter( GenerateDerivedBytes( encryptionKey, initVector, cipher.GetBlockSize() ) ),
                cipher.GetBlockSize() * 8, salt );

            var aead = new GcmBlockCipher( cipher );
            aead.Init( false, aeadParams );

            // When decrypting, GetOutputSize subtracts the tag, so the buffer holds exactly the
            // compressed plaintext. DoFinal verifies the tag and throws on a mismatch before
            // anything is decompressed.
            var plaintext = new byte[aead.GetOutputSize( ciphertextLength )];
            var bytesEncrypted = aead.ProcessBytes( encryptedData, 0, ciphertextLength, plaintext, 0 );
            var bytesEncrypted2 = aead.DoFinal( plaintext, bytesEncrypted );

            return (FromUtf8ByteArray( Decompress( plaintext ) ), salt, initVector);
        }

        private byte[] GenerateSecureRandomBytes( int length )
        {
            var key = new byte[length];
            var random = new SecureRandom();
            random.NextBytes( key );

            return key;
        }

        private byte[] GenerateDerivedBytes( string encryptionKey, byte[] salt, int length )
        {
            var pdbg = new Pkcs5S2ParametersGenerator( new Org.BouncyCastle.Crypto.Digests.Sha512Digest() );
            pdbg.Init( GetStringBytes( encryptionKey ), salt, 1000 );

            var key = pdbg.GenerateDerivedMacParameters( length * 8 ) as Org.BouncyCastle.Crypto.Parameters.KeyParameter;

            if ( key != null )
                return key.GetKey();

            throw new Org.BouncyCastle.Security.EncryptionException( "Could not get derived bytes from encryption key" );
        }

        /// <summary>
        /// Only the key text goes through this method; the data itself is always encoded as UTF-8.
        /// </summary>
        protected virtual byte[] GetStringBytes( string input ) => ToUtf8ByteArray( input );

        private static byte[] Compress( byte[] input )
        {
            using ( var output = new MemoryStream() )
            using ( var deflate = new DeflateStream( output, CompressionLevel.Optimal ) )
            {
                deflate.Write( input, 0, input.Length );
                // Closing the DeflateStream writes the final compressed block, so reading the
                // output before this point would miss trailing bytes. MemoryStream.ToArray still
                // works after the stream is closed.
                deflate.Close();
                return output.ToArray();
            }
        }

        private static byte[] Decompress( byte[] input )
        {
            using ( var stream = new MemoryStream( input ) )
            using ( var input2 = new DeflateStream( stream, CompressionMode.Decompress ) )
            using ( var output = new MemoryStream() )
            {
                input2.CopyTo( output );
                input2.Close();
                return output.ToArray();
            }
        }

    }
}
