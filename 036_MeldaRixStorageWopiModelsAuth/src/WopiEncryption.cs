/*
 * Provides two independent string transforms: a static HMAC-SHA256 key derivation, and a matched
 * pair that AES-encrypts text to Base64 and back. EncodeData and DecodeData each turn the password
 * and salt into an AES key and IV with PBKDF2, then hand them to a private stream-based helper.
 * Decoding succeeds only when it gets the same password and salt that were used to encode.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MeldaRix.Storage.Wopi.Models.Auth
{
    public class WopiEncryption
    {
        /// <summary>
        /// Keys an HMAC-SHA256 with the Base64-decoded shared secret and hashes the UTF-8 bytes of
        /// key, so it always returns a 32-byte hash as 44 Base64 characters. A shared secret that
        /// is not valid Base64 throws FormatException.
        /// </summary>
        public static string DeriveEncryptionKey(string key, string sharedSecret)
        {
            HMACSHA256 myHmac = new HMACSHA256(
                Convert.FromBase64String(sharedSecret));
            byte[] rfcKeyBytes = myHmac.ComputeHash(new UTF8Encoding().GetBytes(key));

            return Convert.ToBase64String(rfcKeyBytes);
        }
        public string EncodeData(string dataToBeEncoded, string salt, string password)
        {
            // The salt's ASCII bytes go to PBKDF2 with the constructor's default iteration count
            // and hash; that constructor rejects salts shorter than 8 bytes.
            using (var deriveBytes = new Rfc2898DeriveBytes(password, Encoding.ASCII.GetBytes(salt)))
            {
                using (var aesCryptoServiceProvider = new AesCryptoServiceProvider())
                {
                    // The provider is used only for its default sizes: 256/8 gives 32 key bytes,
                    // then 128/8 gives 16 IV bytes. Successive GetBytes calls continue one derived
                    // stream, so the key must be taken before the IV, as DecodeData does.
                    var text = EncryptStringToBytes_Aes(
                        dataToBeEncoded, deriveBytes.GetBytes(
                        aesCryptoServiceProvider.KeySize / 8),
                        deriveBytes.GetBytes(aesCryptoServiceProvider.BlockSize / 8));

                    return Convert.ToBase64String(text);
                }
            }

        }

        /// <summary>
        /// Writes the text as UTF-8 through an encrypting CryptoStream using the provider's default
        /// CBC mode and PKCS7 padding, so a 5-byte text yields one 16-byte block.
        /// </summary>
        private byte[] EncryptStringToBytes_Aes(string plainText, byte[] key, byte[] iv)
        {
            byte[] encrypted;
            // Create an Aes object
            // with the specified key and IV.
            using (var aesCryptoServiceProvider = new AesCryptoServiceProvider())
            {
                aesCryptoServiceProvider.Key = key;
                aesCryptoServiceProvider.IV = iv;

                // Create an encryptor to perform the stream transform.
                using (var encryptor = aesCryptoServiceProvider.CreateEncryptor(aesCryptoServiceProvider.Key, aesCryptoServiceProvider.IV))
                {
                    // Create the streams used for encryption.
                    using (MemoryStream msEncrypt = new MemoryStream())
                    {
                        // Disposing the writer and crypto stream flushes the text and writes the
                        // final padded block, so the output is complete only after this block
                        // closes.
                        using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            //Write all data to the stream.
                            swEncrypt.Write(plainText);
                        }
                        // ToArray still works on a MemoryStream that has been closed, which is why
                        // it can be read after the crypto stream disposes it.
                        encrypted = msEncrypt.ToArray();
                    }
                }
            }

            // Return the encrypted bytes from the memory stream.
            return encrypted;
        }

        public string DecodeData(string dataToBeDecoded, string salt, string password)
        {
            using (var deriveBytes = new Rfc2898DeriveBytes(password, Encoding.ASCII.GetBytes(salt)))
            {
                using (var aesCryptoServiceProvider = new AesCryptoServiceProvider())
                {
                    // Text that is not valid Base64 throws FormatException here, before any
                    // decryption.
                    var encodedBytes = Convert.FromBase64String(dataToBeDecoded);

                    // The key and IV are drawn in the same order and sizes as in EncodeData, so
                    // the same password and salt give the same key and IV.
                    return DecryptStringFromBytes_Aes(
                                    encodedBytes, deriveBytes.GetBytes(
                                    aesCryptoServiceProvider.KeySize / 8),
                                    deriveBytes.GetBytes(aesCryptoServiceProvider.BlockSize / 8));
                }
            }

        }

        private string DecryptStringFromBytes_Aes(byte[] cipherText, byte[] key, byte[] iv)
        {
            string plaintext;

            // Create an Aes object
            // with the specified key and IV.
            using (var aesCryptoServiceProvider = new AesCryptoServiceProvider())
            {
                aesCryptoServiceProvider.Key = key;
                aesCryptoServiceProvider.IV = iv;

                // Create a decryptor to perform the stream transform.
                using (var decryptor = aesCryptoServiceProvider.CreateDecryptor(aesCryptoServiceProvider.Key, aesCryptoServiceProvider.IV))
                {
                    // Create the streams used for decryption.
                    using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                    {
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            // ReadToEnd pulls everything through the decryptor; a wrong key or IV
                            // usually fails the padding check with a CryptographicException.
                            using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                            {
                                // Read the decrypted bytes from the decrypting stream
                                // and place them in a string.
                                plaintext = srDecrypt.ReadToEnd();
                            }
                        }
                    }
                }
            }

            return plaintext;
        }
    }
}
