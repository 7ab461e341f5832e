/*
 * Contract supplying the WOPI proof key exponent and modulus as strings.
 */
namespace MeldaRix.StorageCenter.Wopi.Operations
{
    public interface IWopiDiscoveryService
    {
        (string Exponent, string Modulus) GetProofKeys();
    }
}
