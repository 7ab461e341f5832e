// Stands in for MeldaRix.Extensions.Security.Hashing.IMD5HashingFactory of the maker's security library (not served).
namespace MeldaRix.Extensions.Security.Hashing
{
    public interface IMD5HashingFactory
    {
        MD5Base GetHashAlgorithm();
    }
}
