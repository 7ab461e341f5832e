using System;
using System.Security.Cryptography;
using System.Text;

namespace MeldaRix.StorageCenter.Common.Security;

/// <summary>
///     Signs a URL with HMAC-SHA256 over its path and query; the key is the Base64-decoded secret.
///     Scheme and host are not part of the signed text.
/// </summary>
public class Sha256UrlSigner : IUrlSigner
{
    public string CalculateHash(Uri uri, string secret)
    {
        using var hmac = new HMACSHA256(Convert.FromBase64String(secret));
        return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(uri.PathAndQuery)));
    }
}
