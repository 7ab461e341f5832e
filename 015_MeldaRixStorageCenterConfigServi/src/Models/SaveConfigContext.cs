/*
 * Carries every value from the admin setup form into the save step as a single object. Many
 * settings come in pairs: a property ending in Saved holds the value already stored, and the plain
 * property holds the value entered now, so the save logic receives both. Besides these pairs, the
 * object carries storage provider credentials, connector and feature flags, ICAP scanner URLs,
 * preview and editing settings, service account details and the full StorageCenterConfig.
 */
using MeldaRix.StorageCenter.Common;
using MeldaRix.StorageCenter.Common.Configuration;
using System;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models
{
    /// <summary>
    /// Object containing all the information user provided, and they'll saved through SaveHandler 
    /// </summary>
    public class SaveConfigContext
    {
        /// <summary>
        /// Flags for the cloud providers; the Azure* and S3* properties below hold the matching
        /// account keys and container or bucket names.
        /// </summary>
        public bool IsAzureEnabled { get; set; }
        public bool IsS3Enabled { get; set; }
        public string PassphraseSaved { get; set; }
        public string Passphrase { get; set; }
        public string ZoneNameSaved { get; set; }
        public string ZoneName { get; set; }
        public string ZoneNameSelected { get; set; }
        public string ExtAddressSaved { get; set; }
        public string ExtAddress { get; set; }
        public string HostNameSaved { get; set; }
        public string HostName { get; set; }
        public string StorageLocationSaved { get; set; }
        public string StorageLocation { get; set; }
        public string StorageUserNameSaved { get; set; }
        public string StorageUserName { get; set; }
        /// <summary>
        /// Share password, stored and entered; it sits with the StorageLocation and StorageUserName
        /// pairs above.
        /// </summary>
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
        public bool CreateZone { get; set; }
        public bool IsJoin { get; set; }
        public string PrimaryCSSaved { get; set; }
        public string PrimaryCS { get; set; }
        public bool EnableDomainTrust { get; set; }
        public string DomainUserName { get; set; }
        public string DomainPassword { get; set; }
        /// <summary>
        /// Each ICAP feature has an enable flag followed by its server URL; IAdminService checks
        /// these URLs through ValidateIcapDlpUrl and ValidateIcapAVUrl.
        /// </summary>
        public bool EnableDlp { get; set; }
        public string IcapDlpUrl { get; set; }
        public bool EnableAV { get; set; }
        public string IcapAVUrl { get; set; }
        public bool EnableOnPremPreviews { get; set; }
        /// <summary>
        /// Editing depends on the previews being enabled and configured. So, while this is being set by 
        /// the user - the backend will set this value directly based on the selections the user has made.
        /// </summary>
        public bool EnableOnPremEditing { get; set; }
        public string OwaUrlSaved { get; set; }
        /// <summary>
        /// OWA URL, stored and entered; IAdminService.ConfigureOwaWopiUrls takes an OWA URL
        /// together with the external address, a zone id and the preview provider.
        /// </summary>
        public string OwaUrl { get; set; }
        public string PreviewProvider { get; set; }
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
        /// <summary>
        /// Flags a passphrase change, alongside the PassphraseSaved and Passphrase pair above.
        /// </summary>
        public bool ChangePassphrase { get; set; }

        public string StorageCenterIdSaved { get; set; }
        public string ZoneIdSaved { get; set; }

        public bool IsEncryptionEnabled { get; set; }

        public StorageProviderType StorageProviderTypeSelected { get; set; }

        public bool EnableSentry { get; set; }

        public bool EnableEncryption { get; set; }

        /// <summary>
        /// The whole storage center configuration, carried along with the individual fields;
        /// IConfigurationService reads and writes this type through GetSCConfigValuesFromRegistry
        /// and SetSCConfigValuesInRegistry.
        /// </summary>
        public StorageCenterConfig StorageCenterConfig { get; set; }
        public bool IsMultiTenant  { get; set; }
    }
}
