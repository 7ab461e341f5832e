// Stands in for MeldaRix.Extensions.Security.Hashing.MD5HashingFactory of the maker's security library (not served).
namespace MeldaRix.Extensions.Security.Hashing
{
    /// <summary>
    /// MD5 is not a FIPS-approved algorithm, so the platform implementations throw on a machine in
    /// FIPS mode. MD5 is still needed for checksums (not for security), so both settings get the
    /// managed implementation, which works in FIPS mode too.
    /// </summary>
    public class MD5HashingFactory : SecurityAlgorithmFactory, IMD5HashingFactory
    {
        public MD5HashingFactory(bool fipsOnly) : base(fipsOnly)
        {
        }

        public MD5Base GetHashAlgorithm()
        {
            return new MD5Managed();
        }
    }
}
