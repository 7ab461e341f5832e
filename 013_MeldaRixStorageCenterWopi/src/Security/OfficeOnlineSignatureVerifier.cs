/*
 * Checks an RSA signature: key is a base64 CSP public-key blob, signedData is a base64 signature,
 * and plainData is verified with SHA-256 and PKCS#1 v1.5 padding. Malformed base64 or a bad blob
 * throws instead of returning false.
 */
using System;
using System.Security.Cryptography;

namespace MeldaRix.StorageCenter.Wopi.Security;

public class OfficeOnlineSignatureVerifier : IOfficeOnlineSignatureVerifier
{
    public bool Verify(byte[] plainData, string signedData, string key)
    {
        using RSACryptoServiceProvider RSACryptoServiceProvider = new RSACryptoServiceProvider();

        RSACryptoServiceProvider.ImportCspBlob(Convert.FromBase64String(key));
        return RSACryptoServiceProvider.VerifyData(plainData, "System.Security.Cryptography.SHA256CryptoServiceProvider",
            Convert.FromBase64String(signedData));
    }
}
