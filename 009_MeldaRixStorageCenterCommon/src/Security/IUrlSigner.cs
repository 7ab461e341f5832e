using System;

namespace MeldaRix.StorageCenter.Common.Security;

/// <summary>
///     Signed URL hash function interface
/// </summary>
public interface IUrlSigner
{
    /// <summary>
    ///     Generates hash for request (uri and secret) for message integrity check.
    /// </summary>
    string CalculateHash(Uri uri, string secret);
}
