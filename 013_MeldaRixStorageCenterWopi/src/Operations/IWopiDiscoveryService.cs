/*
 * Supplies the current and old proof keys as a named tuple.
 */
namespace MeldaRix.StorageCenter.Wopi.Operations
{
    public interface IWopiDiscoveryService
    {
        (string ProofKey, string OldProofKey) GetProofKeys();
    }
}
