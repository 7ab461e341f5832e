/*
 * Checks an RSA SHA-256 signature over the given bytes, with the key and signature both supplied
 * as Base64 text.
 */
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;

namespace MeldaRix.StorageCenter.Wopi.Security;

[ExcludeFromCodeCoverage]
public class OfficeOnlineSignatureVerifier : IOfficeOnlineSignatureVerifier
{
  public bool Verify(byte[] plainData, string signedData, string key)
  {
    using var verifier = new RSACryptoServiceProvider();

    // The key must be a Base64 CSP key blob. Malformed Base64 throws FormatException instead of
    // returning false.
    verifier.ImportCspBlob(Convert.FromBase64String(key));

    return verifier.VerifyData(plainData, "System.Security.Cryptography.SHA256CryptoServiceProvider", Convert.FromBase64String(signedData));
  }
}
