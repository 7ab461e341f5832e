namespace MeldaRix.Storage.Wopi.Operations
{
    /// <summary>
    /// Gives the current and the old proof key from the discovery page.
    /// </summary>
    public interface IWopiDiscoveryService
    {
        (string proofKey, string oldProofKey) GetProofKeys();
    }
}
