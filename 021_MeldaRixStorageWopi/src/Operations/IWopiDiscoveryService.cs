namespace MeldaRix.Storage.Wopi.Operations
{
    /// <summary>
    /// Gives the proof key as its modulus and exponent parts.
    /// </summary>
    public interface IWopiDiscoveryService
    {
        (string modulus, string exponent) GetProofKeys();
    }
}
