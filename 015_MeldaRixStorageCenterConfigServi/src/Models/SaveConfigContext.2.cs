/*
 * Carries every input to IAdminService.Save in one object. It holds feature switches, zone and
 * passphrase values, storage credentials for the file share, Azure and S3, and ICAP, OWA, CIFS
 * service-account and domain-trust settings. An optional full StorageCenterConfig can also be
 * attached. Nothing here validates values, so unset strings are null and unset flags false.
 */
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models
{
    public class SaveConfigContext
    {
        public bool IsAzureEnabled { get; set; }

        public bool IsS3Enabled { get; set; }

        /// <summary>
        /// The passphrase, zone name, external address, host name, storage location, storage
        /// credentials, primary config server and OWA URL each appear twice, as a plain value and a
        /// Saved value. Nothing in the type keeps the two in step.
        /// </summary>
        public string PassphraseSaved { get; set; }

        public string Passphrase { get; set; }

        public string ZoneNameSaved { get; set; }

        public string ZoneName { get; set; }

        /// <summary>
        /// A third zone name field, separate from ZoneName and ZoneNameSaved.
        /// </summary>
        public string ZoneNameSelected { get; set; }

        public string ExtAddressSaved { get; set; }

        public string ExtAddress { get; set; }

        public string HostNameSaved { get; set; }

        public string HostName { get; set; }

        public string StorageLocationSaved { get; set; }

        public string StorageLocation { get; set; }

        public string StorageUserNameSaved { get; set; }

        public string StorageUserName { get; set; }

        public string StoragePasswordSaved { get; set; }

        public string StoragePassword { get; set; }

        public string AzureAccountName { get; set; }

        public string AzureSecretKey { get; set; }

        public string AzureContainerName { get; set; }

        public string S3AccessKey { get; set; }

        public string S3SecretKey { get; set; }

        public string S3BucketName { get; set; }

        public string WhiteList { get; set; }

        public string BlackList { get; set; }

        /// <summary>
        /// CreateZone and IsJoin are independent flags; the type does not keep them exclusive.
        /// </summary>
        public bool CreateZone { get; set; }

        public bool IsJoin { get; set; }

        public string PrimaryCSSaved { get; set; }

        public string PrimaryCS { get; set; }

        public bool EnableDomainTrust { get; set; }

        public string DomainUserName { get; set; }

        public string DomainPassword { get; set; }

        public bool EnableDlp { get; set; }

        /// <summary>
        /// IAdminService offers ValidateIcapDlpUrl and ValidateIcapAVUrl for checking URL strings
        /// of this kind.
        /// </summary>
        public string IcapDlpUrl { get; set; }

        public bool EnableAV { get; set; }

        public string IcapAVUrl { get; set; }

        public bool EnableOnPremPreviews { get; set; }

        public bool EnableOnPremEditing { get; set; }

        public string OwaUrlSaved { get; set; }

        public string OwaUrl { get; set; }

        public bool IsCifsEnabled { get; set; }

        public bool EnableCicoForCifs { get; set; }

        public string ServiceAccountDomain { get; set; }

        public string ServiceAccountUserName { get; set; }

        public string ServiceAccountPassword { get; set; }

        public bool IsStorageCenterEnabled { get; set; }

        public bool IsSPEnabled { get; set; }

        public bool IsFilePreviewingEnabled { get; set; }

        public bool IsFileEditingEnabled { get; set; }

        public bool OwaWopi { get; set; }

        public string QSdkAddress { get; set; }

        public bool ChangePassphrase { get; set; }

        public string StorageCenterIdSaved { get; set; }

        public string ZoneIdSaved { get; set; }

        /// <summary>
        /// Encryption appears both here and as EnableEncryption further down; they are separate
        /// properties.
        /// </summary>
        public bool IsEncryptionEnabled { get; set; }

        /// <summary>
        /// Holds the enum's zero value when it is not set.
        /// </summary>
        public StorageProviderType StorageProviderTypeSelected { get; set; }

        public bool EnableSentry { get; set; }
        public bool EnableEncryption { get; set; }
        /// <summary>
        /// Null unless a caller assigns a full storage center configuration.
        /// </summary>
        public StorageCenterConfig StorageCenterConfig { get; set; }
        public bool IsMultiTenant { get; set; }
    }
}
