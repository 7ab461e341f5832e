// Stands in for MeldaRix.Extensions.Security.Encryption.ISymmetricEncryptionFactory of the maker's security library (not served).
using System.Security.Cryptography;

namespace MeldaRix.Extensions.Security.Encryption
{
    public interface ISymmetricEncryptionFactory
    {
        SymmetricAlgorithm GetSymmetricAlgorithm();
    }
}
