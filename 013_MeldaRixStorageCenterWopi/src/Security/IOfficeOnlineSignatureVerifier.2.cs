namespace MeldaRix.StorageCenter.Wopi.Security
{
    /// <summary>
    /// Validates digital signatures created by OOC
    /// </summary>
    public interface IOfficeOnlineSignatureVerifier
    {
        /// <summary>
        /// Verifies that a piece of signed data is valid
        /// </summary>
        bool Verify(byte[] plainData, string signedData, string key);
    }
}
