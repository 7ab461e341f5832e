using System;
using MeldaRix.Libraries.StorageInterfaces;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.Libraries.StorageCenter.StorageConfig
{
    /// <summary>
    /// Creates cloud storage providers, from the configured settings or from given credentials.
    /// </summary>
    public static class StorageUtils
    {
        /// <summary>
        /// A provider for the configured storage provider type and its stored credentials; null when the zone keeps
        /// its files on local storage only (the encryption service builds its cloud cleanup with it either way).
        /// </summary>
        public static ICloudStorageProvider GetNewCloudStorageProvider()
        {
            var providerType = OnPremise.GetStorageProviderType();
            if (providerType != StorageProviderType.WindowsAzure && providerType != StorageProviderType.AmazonS3)
            {
                return null;
            }
            var source = StorageConfig.GetSource(providerType);
            if (providerType == StorageProviderType.WindowsAzure)
            {
                return GetNewAzureCloudStorage(source.GetAccountName(), source.GetSecretKey(), source.GetEndpointAddress());
            }
            return GetNewS3CloudStorage(source.GetAccountName(), source.GetSecretKey(), source.GetEndpointAddress(), S3CloudStorageConfigSource.Default.GetS3ForcePathStyle());
        }

        public static ICloudStorageProvider GetNewS3CloudStorage(string accessKey, string secretKey, string endpointAddress, bool forcePathStyle)
        {
            return new S3CloudStorageProvider(accessKey, secretKey, endpointAddress, forcePathStyle);
        }

        public static ICloudStorageProvider GetNewAzureCloudStorage(string accountName, string secretKey, string endpointAddress)
        {
            return new AzureCloudStorageProvider(accountName, secretKey, new Uri(endpointAddress));
        }
    }
}
