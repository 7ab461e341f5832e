namespace MeldaRix.StorageCenter.Common.Configuration
{
    /// <summary>
    /// The key is shared across all machines, so every node must be configured with the same value.
    /// </summary>
    public class SharedEncryptionConfiguration
    {
        /// <summary>
        /// Gets or sets a value indicating whether the encryption is used to protect configuration.
        /// </summary>
        public bool ProtectedConfig { get; init; }

        /// <summary>
        /// Gets or sets the secret configuration key shared across all machines. The key is used to secure certain URLs (e.g. UNC data files) and C2CDownloader configuration.
        /// </summary>
        public string SecretKey { get; init; }
    }
}
