using System;
using System.Linq;
using System.Management.Automation;

using MeldaRix.Libraries.ConfigService.Models;
using MeldaRix.Libraries.Security.Cryptography;
using static MeldaRix.Libraries.StorageCenter.OnPremise;
using MeldaRix.Libraries;
using MeldaRix.Api.Client.Models;
using MeldaRix.Libraries.Logging;


namespace SfConfigBR
{
    /// <summary>
    /// <para type="synopsis">Joins an existing StorageZone to MeldaRix</para>
    /// <para type="description">Connects to MeldaRix and recovers the configuration from MeldaRix for the StorageZone</para>
    /// <example>
    ///   <para>STEP 1: Download ConfigBR to the server that hosts StorageZone Controller and extract in C:\ConfigBR (ConfigBR.zip got download as ConfigBR_VersionNo.zip)</para>
    ///   <para>STEP 2: Connect to MeldaRix and recover profile by executing below command. (File got download in step 1 has to be extract in C:\ConfigBR )</para>
    ///   <para>Import-Module C:\ConfigBR\ConfigBR.dll</para>
    ///   <para>Join-SfConfig -MeldaRixUserName Username -MeldaRixPassword Password -subdomain subdomain -ZoneId ZoneId -SCID SCID -Passphrase Passphrase  </para>
    /// </example>
    /// </summary>
    [Cmdlet(VerbsCommon.Join, "SfConfig", DefaultParameterSetName = ParameterAttribute.AllParameterSets)]
    public class CreateSfConfig : PSCmdlet, IModuleAssemblyInitializer
    {
        /// <summary>
        /// <para type="description">MeldaRix User Name</para>
        /// </summary>
        [Parameter(Position = 0, Mandatory = true, HelpMessage = "MeldaRix User Name")]
        [ValidateNotNullOrEmpty]
        public string MeldaRixUserName { get; set; }

        /// <summary>
        /// <para type="description">MeldaRix Password</para>
        /// </summary>
        [Parameter(Position = 1, Mandatory = true, HelpMessage = "MeldaRix Password")]
        [ValidateNotNullOrEmpty]
        public string MeldaRixPassword { get; set; }

        /// <summary>
        /// <para type="description">Your MeldaRix account subdomain (the first part of the host name in your account URL)</para>
        /// </summary>
        [Parameter(Position = 2, Mandatory = true, HelpMessage = "subdomain account")]
        [ValidateNotNullOrEmpty]
        public string subdomain { get; set; }

        /// <summary>
        /// <para type="description">Zone ID (right-click your zone from MeldaRix account Admin -> Storage Zones and copy the zone id from the link address. eg zae4fb8c-8520-478f-8f87-aa589a8fd181))</para>
        /// </summary>
        [Parameter(Position = 3, Mandatory = true, HelpMessage = "Zone ID (right-click your zone from MeldaRix account Admin -> Storage Zones and copy the zone id from the link address. eg zae4fb8c-8520-478f-8f87-aa589a8fd181))")]
        [ValidateNotNullOrEmpty]
        public string ZoneId { get; set; }

        /// <summary>
        /// <para type="description">SCID – StorageCenter ID (right-click your StorageCenter from Admin -> Storage Zones -> Your Zone -> Your StorageCenter and copy the id from the link address. e.g. scd344cf-8043-4ce2-974b-8f9cd83e2978)</para>
        /// </summary>
        [Parameter(Position = 4, Mandatory = true, HelpMessage = "SCID – StorageCenter ID (right-click your StorageCenter from Admin -> Storage Zones -> Your Zone -> Your StorageCenter and copy the id from the link address. e.g. scd344cf-8043-4ce2-974b-8f9cd83e2978)")]
        [ValidateNotNullOrEmpty]
        public string SCID { get; set; }

        /// <summary>
        /// <para type="description">Config Passphrase</para>
        /// </summary>
        [Parameter(Position = 5, Mandatory = true, HelpMessage = "Config Passphrase")]
        [ValidateNotNullOrEmpty]
        public string Passphrase { get; set; }

        /// <summary>
        /// <para type="description">storage location (only needed if your zone has StorageZone for MeldaRix Data enabled)</para>
        /// </summary>
        [Parameter(Position = 6, Mandatory = false, HelpMessage = "storage location (only needed if your zone has StorageZone for MeldaRix Data enabled)")]
        public string StorageZoneLocation { get; set; }

        /// <summary>
        /// <para type="description">Username to access storage location (only needed if your zone has StorageZone for MeldaRix Data enabled and your storage location requires authentication)</para>
        /// </summary>
        [Parameter(Position = 7, Mandatory = false, HelpMessage = "Username to access storage location (only needed if your zone has StorageZone for MeldaRix Data enabled and your storage location requires authentication)")]
        public string StorageUsername { get; set; }

        /// <summary>
        /// <para type="description">Password to access storage location (only needed if your zone has StorageZone for MeldaRix Data enabled and your storage location requires authentication)</para>
        /// </summary>
        [Parameter(Position = 8, Mandatory = false, HelpMessage = "Password to access storage location (only needed if your zone has StorageZone for MeldaRix Data enabled and your storage location requires authentication)")]
        public string Storagepass { get; set; }

        /// <summary>
        /// <para type="description">Azure account name (only needed if your zone data is stored in a Windows Azure storage container)</para>
        /// </summary>
        [Parameter(Mandatory = true, HelpMessage = "Azure account name (only needed if your zone data is stored in a Windows Azure storage container)", ParameterSetName = ParamSetAzure)]
        [ValidateNotNullOrEmpty]
        public string AzureAccountName
        {
            // Each getter and setter reads or writes the shared uploader config, so binding a
            // parameter fills that config directly.
            get
            {
                return _cloudStorageUploaderConfig.AzureAccountName;
            }
            set
            {
                // Setting the account name is what switches the provider from the default
                // CLOUDFILES to Azure; the key and container setters leave the provider alone.
                _cloudStorageUploaderConfig.StorageProvider = StorageProviderType.Azure.ToString();
                _cloudStorageUploaderConfig.AzureAccountName = value;
            }
        }

        /// <summary>
        /// <para type="description">Azure secret key (only needed if your zone data is stored in a Windows Azure storage container)</para>
        /// </summary>
        [Parameter(Mandatory = true, HelpMessage = "Azure secret key (only needed if your zone data is stored in a Windows Azure storage container)", ParameterSetName = ParamSetAzure)]
        [ValidateNotNullOrEmpty]
        public string AzureSecretKey
        {
            get
            {
                return _cloudStorageUploaderConfig.AzureSecretKey;
            }
            set
            {
                _cloudStorageUploaderConfig.AzureSecretKey = value;
            }
        }

        /// <summary>
        /// <para type="description">Azure container name (only needed if your zone data is stored in a Windows Azure storage container)</para>
        /// </summary>
        [Parameter(Mandatory = true, HelpMessage = "Azure container name (only needed if your zone data is stored in a Windows Azure storage container)", ParameterSetName = ParamSetAzure)]
        [ValidateNotNullOrEmpty]
        public string AzureContainerName
        {
            get
            {
                return _cloudStorageUploaderConfig.AzureContainerName;
            }
            set
            {
                _cloudStorageUploaderConfig.AzureContainerName = value;
            }
        }

        /// <summary>
        /// <para type="description">S3 access key ID (only needed if your zone data is stored in a Amazon S3 storage container)</para>
        /// </summary>
        [Parameter(Mandatory = true, HelpMessage = "S3 access key ID (only needed if your zone data is stored in a Amazon S3 storage container)", ParameterSetName = ParamSetS3)]
        [ValidateNotNullOrEmpty]
        public string S3AccessKey
        {
            get
            {
                return _cloudStorageUploaderConfig.S3AccessKey;
            }
            set
            {
                // Setting the access key is what switches the provider to S3; the other S3 setters
                // only fill in values.
                _cloudStorageUploaderConfig.StorageProvider = StorageProviderType.S3.ToString();
                _cloudStorageUploaderConfig.S3AccessKey = value;
            }
        }

        /// <summary>
        /// <para type="description">S3 secret key (only needed if your zone data is stored in a Amazon S3 storage container)</para>
        /// </summary>
        [Parameter(Mandatory = true, HelpMessage = "S3 secret key (only needed if your zone data is stored in a Amazon S3 storage container)", ParameterSetName = ParamSetS3)]
        [ValidateNotNullOrEmpty]
        public string S3SecretKey
        {
            get
            {
                return _cloudStorageUploaderConfig.S3SecretKey;
            }
            set
            {
                _cloudStorageUploaderConfig.S3SecretKey = value;
            }
        }

        /// <summary>
        /// <para type="description">S3 container/bucket name (only needed if your zone data is stored in a Amazon S3 storage container)</para>
        /// </summary>
        [Parameter(Mandatory = true, HelpMessage = "S3 container/bucket name (only needed if your zone data is stored in a Amazon S3 storage container)", ParameterSetName = ParamSetS3)]
        [ValidateNotNullOrEmpty]
        public string S3ContainerName
        {
            get
            {
                return _cloudStorageUploaderConfig.S3ContainerName;
            }
            set
            {
                _cloudStorageUploaderConfig.S3ContainerName = value;
            }
        }

        /// <summary>
        /// <para type="description">S3-compatible storage endpoint address (only needed if your zone data is stored in a S3-compatible storage container)</para>
        /// </summary>
        [Parameter(Mandatory = false, HelpMessage = "S3-compatible storage endpoint address (only needed if your zone data is stored in a S3-compatible storage container)", ParameterSetName = ParamSetS3)]
        [ValidateNotNullOrEmpty]
        public string S3EndpointAddress
        {
            get
            {
                return _cloudStorageUploaderConfig.S3EndpointAddress;
            }
            set
            {
                _cloudStorageUploaderConfig.S3EndpointAddress = value;
            }
        }

        /// <summary>
        /// <para type="description">Indicates whether S3-compatible storage should use path style for container addresses (only needed if your zone data is stored in a S3-compatible storage container)</para>
        /// </summary>
        [Parameter(Mandatory = false, HelpMessage = "Indicates whether S3-compatible storage should use path style for container addresses (only needed if your zone data is stored in a S3-compatible storage container)", ParameterSetName = ParamSetS3)]
        [ValidateNotNullOrEmpty]
        public SwitchParameter S3ForcePathStyle
        {
            get
            {
                return _s3ForcePathStyle;
            }
            set
            {
                _s3ForcePathStyle = value.ToBool();
                // When the switch is absent the stored value is null, not "false". When present it
                // is the lowercase text, e.g. "true" or "false" for -S3ForcePathStyle:$false.
                _cloudStorageUploaderConfig.S3ForcePathStyle = value.IsPresent ? _s3ForcePathStyle.ToString().ToLower() : null;
            }
        }

        /// <summary>
        /// Process record
        /// </summary>
        protected override void ProcessRecord()
        {
            //get zone information from MeldaRix and check if it is a storage accelerator
            var zone = Utils.GetZone("https://" + subdomain, ZoneId, MeldaRixUserName, MeldaRixPassword);

            // A failed account or zone lookup stops before anything is written to the registry.
            if (zone == null)
            {
                Console.WriteLine("Error retrieving zone details");
                return;
            }

            // Parses the zone type's text so the comparison does not depend on the API enum
            // matching the local one.
            bool isProxy = (ZoneType)Enum.Parse(typeof(ZoneType), zone.ZoneType.ToString(), ignoreCase: true) == ZoneType.StorageAccelerator;

            //fill the wizard config
            StorageCenterConfig wizardConfig = new StorageCenterConfig();

            wizardConfig.ZoneID = this.ZoneId;

            //fill StorageLocation settings only if SFD is enabled
            if (!String.IsNullOrEmpty(this.StorageZoneLocation))
            {
                wizardConfig.StorageLocation = this.StorageZoneLocation;
                // StorageTempData holds the plain password here and is only encrypted later for
                // the service copy. The registry write below receives the unencrypted value.
                wizardConfig.StorageTempData = this.Storagepass;
                wizardConfig.StorageUserName = this.StorageUsername;
            }

            wizardConfig.MeldaRixUrl = String.Format("https://{0}/rest/", subdomain);
            wizardConfig.StorageCenterEnabled = "true";
            wizardConfig.CIFSEnabled = "false";
            wizardConfig.SPEnabled = "false";
            wizardConfig.ProxyServiceEnabled = isProxy.ToString().ToLower();
            wizardConfig.StorageProvider = _cloudStorageUploaderConfig.StorageProvider;
            // No config service URL in the registry means the controller software is absent, so
            // nothing is written.
            string csURL = Utils.getRegistryValue("ConfigServiceurl");
            if (String.IsNullOrEmpty(csURL))
            {
                Console.WriteLine("Storage Center not installed.");
                return;
            }

            string PrimaryCSurl = Utils.GetPrimaryCSUrl(csURL);

            //Save config server registry to indicate that we can enable SZC.
            bool bStatus = setRegistryValue("isPrimaryConfigServer", "true");
            // The && skips the second write once the first has failed.
            bStatus = bStatus && setRegistryValue("PrimaryConfigServiceUrl", PrimaryCSurl);
            if (!bStatus)
            {
                Console.WriteLine("Error saving Primary Zone Controller");
                return;
            }

            //save Passphrase & SCID in registry
            if (!Utils.SavePassAndScid(Passphrase, SCID))
            {
                Console.WriteLine("Error saving passphrase");
                return;
            }

            //Save wizardconfig in registry
            if (!Utils.UpdateSCConfigRegistry(wizardConfig, Passphrase, PrimaryCSurl, true))
            {
                Console.WriteLine(" Error saving Config setting");
                return;
            }

            // Save Cloud Storage Uploader Config to Registry
            if (!Utils.UpdateCloudStorageConfigRegistry(_cloudStorageUploaderConfig, Passphrase, true))
            {
                Console.WriteLine(" Error saving Cloud Storage Uploader Config setting");
                return;
            }

            var storageZoneConfig = new StroageZoneConfig();

            //Encrypt as needed
            wizardConfig.TempData2 = EncryptionService.Instance.EncryptToBase64(zone.Secret, Passphrase);
            // A null password is left as is instead of being encrypted.
            if (this.Storagepass != null)
            {
                wizardConfig.StorageTempData = EncryptionService.Instance.EncryptToBase64(this.Storagepass, Passphrase);
            }

            storageZoneConfig.ZoneConfig = wizardConfig;
            // The service receives an encrypted copy of the uploader settings, while the local
            // registry above was written from the unencrypted object.
            storageZoneConfig.cloudStorageUploaderConfig = Utils.EncryptCloudStorageConfigValues(_cloudStorageUploaderConfig, Passphrase);

            //Save config using the config service
            if (!Utils.UpdateSZConfigUsingCS(PrimaryCSurl, Passphrase, storageZoneConfig))
            {
                Console.WriteLine("Error saving Config setting using the service");
                return;
            }

            //Save config in storagelocation
            if (!String.IsNullOrEmpty(this.StorageZoneLocation) && !Utils.SaveConfig(this.StorageZoneLocation, isProxy, storageZoneConfig.storageCenters))
            {
                Console.WriteLine("Error saving Config to File");
                return;
            }

            //save StorageCenterVersion in registry
            if (!setRegistryValue("StorageCenterVersion", zone.Version))
            {
                Console.WriteLine("Error saving StorageCenterVersion");
                return;
            }

            Console.WriteLine("Recovered Successfully");
        }

        //Runs when the module is imported
        public void OnImport()
        {
            //Setup assembly resolver only once
            System.AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver.GetResolvedAssembly);

            //Setup logging
            Startup.Configure();
        }

        /// <summary>
        /// Parameter set names: Azure and S3 parameters cannot be combined. Without either set the
        /// default CLOUDFILES provider stays.
        /// </summary>
        private const string ParamSetAzure = "Azure";
        private const string ParamSetS3 = "S3";
        private bool _s3ForcePathStyle;
        private CloudStorageUploaderConfig _cloudStorageUploaderConfig = new CloudStorageUploaderConfig
        {
            StorageProvider = StorageProviderType.CLOUDFILES.ToString()
        };
    }
}
