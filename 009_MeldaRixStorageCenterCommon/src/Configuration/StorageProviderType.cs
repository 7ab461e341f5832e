namespace MeldaRix.StorageCenter.Common.Configuration;

public enum StorageProviderType
{
    LocalStorage = 0,
    WindowsAzure = 1,
    /// <summary>
    /// Values are explicit, so existing members must keep their numbers if new providers are added.
    /// </summary>
    AmazonS3 = 2,
    // The names the configuration site and the config modules use for the same providers.
    Unknown = LocalStorage,
    Azure = WindowsAzure,
    S3 = AmazonS3
}
