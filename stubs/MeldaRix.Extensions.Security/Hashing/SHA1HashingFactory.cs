// Stands in for MeldaRix.Extensions.Security.Hashing.SHA1HashingFactory of the maker's security library (not served).
using System.Security.Cryptography;

namespace MeldaRix.Extensions.Security.Hashing
{
    /// <summary>
    /// Hands out SHA-1 objects: the platform (CSP/CNG) implementation, which is FIPS validated, when
    /// FipsOnly is set, else the managed one.
    /// </summary>
    public class SHA1HashingFactory : SecurityAlgorithmFactory, IHashingFactory
    {
        public SHA1HashingFactory(bool fipsOnly) : base(fipsOnly)
        {
        }

        public HashAlgorithm GetHashAlgorithm()
        {
#if NETFRAMEWORK
            if (FipsOnly)
            {
                return new SHA1CryptoServiceProvider();
            }

            return new SHA1Managed();
#else
            return SHA1.Create();
#endif
        }
    }
}
