// Stands in for MeldaRix.Extensions.Security.Encryption.SymmetricEncryptionFactory<TFips, TNonFips> of the maker's
// security library (not served).
using System.Security.Cryptography;

namespace MeldaRix.Extensions.Security.Encryption
{
    /// <summary>
    /// Creates a new TFips (a FIPS validated implementation) when FipsOnly is set, else a new TNonFips.
    /// </summary>
    public class SymmetricEncryptionFactory<TFips, TNonFips> : SecurityAlgorithmFactory, ISymmetricEncryptionFactory
        where TFips : SymmetricAlgorithm, new()
        where TNonFips : SymmetricAlgorithm, new()
    {
        public SymmetricEncryptionFactory(bool fipsOnly) : base(fipsOnly)
        {
        }

        public SymmetricAlgorithm GetSymmetricAlgorithm()
        {
            if (FipsOnly)
            {
                return new TFips();
            }

            return new TNonFips();
        }
    }
}
