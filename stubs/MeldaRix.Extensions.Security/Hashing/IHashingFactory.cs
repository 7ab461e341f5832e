// Stands in for MeldaRix.Extensions.Security.Hashing.IHashingFactory of the maker's security library (not served).
using System.Security.Cryptography;

namespace MeldaRix.Extensions.Security.Hashing
{
    public interface IHashingFactory
    {
        HashAlgorithm GetHashAlgorithm();
    }
}
