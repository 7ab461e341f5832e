using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.Libraries.StorageCenter.StorageConfig
{
    /// <summary>
    /// Cloud storage settings kept in the config service's cloud storage uploader configuration.
    /// Secrets and container names are stored AES-encrypted with the zone pass phrase.
    /// </summary>
    public abstract class CloudStorageConfigSource
    {
        public abstract string GetAccountName();

        public abstract string GetSecretKey();

        public abstract string GetContainerName();

        public abstract string GetEndpointAddress();

        /// <summary>
        /// Stores config (already holding encrypted values) in the config service.
        /// </summary>
        public bool SaveConfig(CloudStorageUploaderConfig config)
        {
            return ConfigServiceHelpers.UpdateCloudStorageUploaderConfigUsingCS(config);
        }

        protected static CloudStorageUploaderConfig GetConfig()
        {
            return ConfigServiceHelpers.GetCloudStorageUploaderServiceConfig() ?? new CloudStorageUploaderConfig();
        }

        protected static string Decrypt(string encryptedValue)
        {
            return string.IsNullOrEmpty(encryptedValue)
                ? encryptedValue
                : OnPremise.DecryptKeyAES(encryptedValue, OnPremise.GetPassPhraseFromRegistry(), true);
        }
    }

    public class AzureCloudStorageConfigSource : CloudStorageConfigSource
    {
        private const string DefaultEndpointSuffix = "core.windows.net";

        public static AzureCloudStorageConfigSource Default { get; } = new AzureCloudStorageConfigSource();

        public override string GetAccountName() => GetConfig().AzureAccountName;

        public override string GetSecretKey() => Decrypt(GetConfig().AzureSecretKey);

        public override string GetContainerName() => Decrypt(GetConfig().AzureContainerName);

        /// <summary>
        /// The account's blob endpoint from the endpoint suffix ("core.windows.net" when unset); a
        /// suffix that is a full URL (an emulator) is the endpoint itself.
        /// </summary>
        public override string GetEndpointAddress()
        {
            var config = GetConfig();
            var suffix = string.IsNullOrEmpty(config.AzureEndpointSuffix) ? DefaultEndpointSuffix : config.AzureEndpointSuffix;
            if (suffix.Contains("://"))
            {
                return suffix.TrimEnd('/') + "/";
            }
            return $"https://{config.AzureAccountName}.blob.{suffix}/";
        }
    }

    public class S3CloudStorageConfigSource : CloudStorageConfigSource
    {
        public static S3CloudStorageConfigSource Default { get; } = new S3CloudStorageConfigSource();

        public override string GetAccountName() => Decrypt(GetConfig().S3AccessKey);

        public override string GetSecretKey() => Decrypt(GetConfig().S3SecretKey);

        public override string GetContainerName() => Decrypt(GetConfig().S3ContainerName);

        /// <summary>
        /// Service URL of an S3-compatible store; empty for Amazon S3 itself.
        /// </summary>
        public override string GetEndpointAddress() => GetConfig().S3EndpointAddress;

        public bool GetS3ForcePathStyle()
        {
            return bool.TryParse(GetConfig().S3ForcePathStyle, out var forcePathStyle) && forcePathStyle;
        }
    }
}
