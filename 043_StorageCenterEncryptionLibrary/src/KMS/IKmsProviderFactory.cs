namespace StorageCenter.EncryptionLibrary.KMS
{
    /// <summary>
    /// Creates instances of KMS Providers.
    /// </summary>
    public interface IKmsProviderFactory
    {
        /// <summary>
        /// Returns an instance of KmsProvider that will know how to call out to the Key's appropriate KMS.
        /// </summary>
        /// <param name="keyId">The key id.</param>
        IKmsProvider GetNewKmsProviderFromKeyId(string keyId, CloudTrailAnnotations annotations = null);

        /// <summary>
        /// Unlike the overload above, this resolves a provider from a provider id, as returned by
        /// IKmsProvider.GetProviderId, not from a key id.
        /// </summary>
        IKmsProvider GetNewProviderFromProviderId(string providerId, CloudTrailAnnotations annotations = null);
    }
}
