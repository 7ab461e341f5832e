/*
 * Verifies an RSA signature over raw bytes, taking the key as a base64 CSP blob and the signature
 * as base64 text.
 */
using System;
using System.Security.Cryptography;

namespace MeldaRix.Storage.Wopi.Security
{
    /// <inheritdoc />
    public class OfficeOnlineSignatureVerifier : IOfficeOnlineSignatureVerifier
    {
        /// <inheritdoc />
        public bool Verify(byte[] plainData, string signedData, string key)
        {
            // A new provider is created for each call and disposed once verification finishes.
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportCspBlob(Convert.FromBase64String(key));
                return rsa.VerifyData(plainData, new SHA256CryptoServiceProvider().ToString(), Convert.FromBase64String(signedData));
            }
        }
    }
}
