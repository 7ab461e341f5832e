/*
 * Maps a storage provider type to the default cloud storage settings source for Azure or S3.
 */
using System;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.Libraries.StorageCenter.StorageConfig
{
    /// <summary>
    /// Picks the cloud storage settings for the configured storage provider.
    /// </summary>
    public static class StorageConfig
    {
        public static CloudStorageConfigSource GetSource()
        {
            // This form reads the provider type from OnPremise anew on every call.
            return GetSource(OnPremise.GetStorageProviderType());
        }

        public static CloudStorageConfigSource GetSource(StorageProviderType providerType)
        {
            switch (providerType)
            {
                case StorageProviderType.WindowsAzure:
                    return AzureCloudStorageConfigSource.Default;
                case StorageProviderType.AmazonS3:
                    return S3CloudStorageConfigSource.Default;
                default:
                    // Any other provider type throws NotSupportedException rather than returning
                    // null.
                    throw new NotSupportedException($"Storage provider {providerType} has no cloud storage settings.");
            }
        }
    }
}
