namespace MeldaRix.StorageCenter.Common.Configuration;

public enum StorageProviderType
{
    LocalStorage = 0,
    WindowsAzure = 1,
    /// <summary>
    /// Values are explicit, so existing members must keep their numbers if new providers are added.
    /// </summary>
    AmazonS3 = 2
}
