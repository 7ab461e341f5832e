using System;
using System.Linq;
using System.IO;
using System.Management.Automation;
using System.Collections.Generic;

using MeldaRix.Libraries.ConfigService.Models;
using MeldaRix.Libraries.Common;
using static MeldaRix.Libraries.StorageCenter.OnPremise;
using MeldaRix.Libraries.Logging;


namespace SfConfigBR
{
    /// <summary>
    /// <para type="synopsis">Recovers a client storage zone to an existing controller zone</para>
    /// <para type="description">Restores the configuration of a StorageZone from a file exported from another StorageZone Controller using Get-SfConfig</para>
    /// <example>
    ///   <para>STEP 1: Download ConfigBR to the server that hosts StorageZone Controller and extract in C:\ConfigBR.</para>
    ///   <para>STEP 2: Recover profile into an existing client storage zone controller by executing below command (File got download in step 1 has to be extract in C:\ConfigBR and backup file has to extract in C:\ConfigBR\backupfile.txt).</para>
    ///   <para>Import-Module C:\ConfigBR\ConfigBR.dll</para>
    ///   <para>Set-SfConfig -PrimaryZoneController PrimaryZoneController -Passphrase Passphrase -Filepath C:\ConfigBR\backupfile.txt</para>
    /// </example>
    /// </summary>
    [Cmdlet(VerbsCommon.Set, "SfConfig")]
    public class ImportConfig : PSCmdlet, IModuleAssemblyInitializer
    {
        /// <summary>
        /// <para type="description">Enter the server address where SZC Config settings will be exported from. This may be in the format "servername" or "serverip" or "http://servername.subdomain.com/configservice" or "http://serverip/configservice" or "https://servername/configservice"</para>
        /// </summary>
        [Parameter(Position = 0, Mandatory = true, HelpMessage = "Enter the server address where SZC Config settings will be exported from. This may be in the format \"servername\" or \"serverip\" or \"http://servername.subdomain.com/configservice\" or \"http://serverip/configservice\" or \"https://servername/configservice\"")]
        [ValidateNotNullOrEmpty]
        public string PrimaryZoneController { get; set; }

        /// <summary>
        /// <para type="description">Passphrase of the StorageZone</para>
        /// </summary>
        [Parameter(Position = 1, Mandatory = true, HelpMessage = "Passphrase of the StorageZone")]
        [ValidateNotNullOrEmpty]
        public string Passphrase { get; set; }

        /// <summary>
        /// <para type="description">Location where the back up is saved</para>
        /// </summary>
        [Parameter(Position = 2, Mandatory = true, HelpMessage = "Location where the back up is saved")]
        [ValidateNotNullOrEmpty]
        public string Filepath { get; set; }

        /// <summary>
        /// Restores a backup written by Get-SfConfig. The line order must match the export, and the
        /// exported ProductVersion is read but not applied.
        /// </summary>
        protected override void ProcessRecord()
        {
            //Construct the Url to the primary SZC Service
            string csUrl = Utils.GetPrimaryCSUrl(PrimaryZoneController);

            StroageZoneConfig config = null;
            string SCID = null;
            string DelSCTick = null;
            string szcVersion = string.Empty;
            Dictionary<String, string> additionalRegistryConfig = new Dictionary<string, string>();
            //registry keys matching those are never imported from the backup file into the target storage zone
            HashSet<string> excludedSettings = new HashSet<string>(StringComparer.OrdinalIgnoreCase) 
            {
                "tempdata1",
                "tempdata2",
                "storagetempdata"
            };
            //read from config JSON file
            try
            {
                // Reading by lines means each JSON value must stay on one line. A short file
                // yields null lines, which are rejected by the check below.
                using (StreamReader file = new StreamReader(Filepath, true))
                {
                    config = SafeJsonConverter.Deserialize<StroageZoneConfig>(file.ReadLine());
                    SCID = SafeJsonConverter.Deserialize<string>(file.ReadLine());
                    DelSCTick = SafeJsonConverter.Deserialize<string>(file.ReadLine());
                    string szcProductVersion = SafeJsonConverter.Deserialize<string>(file.ReadLine());
                    szcVersion = SafeJsonConverter.Deserialize<string>(file.ReadLine());
                    // Older backups may lack the sixth line; an empty map is kept then.
                    string addSettingsJson = file.ReadLine();
                    additionalRegistryConfig = !String.IsNullOrEmpty(addSettingsJson) ? SafeJsonConverter.Deserialize<Dictionary<String, string>>(addSettingsJson) : additionalRegistryConfig;
                }
            }
            catch (Exception ex)
            {
                WriteError(new ErrorRecord(ex, "ImportSfConfig1", ErrorCategory.NotSpecified, config));
                return;
            }

            // Only the config and SCID are required. Missing versions or tick values are still
            // written or skipped further down.
            if (config == null || String.IsNullOrEmpty(SCID))
            {
                WriteError(new ErrorRecord(new Exception("Error reading Config setting from the file"), "ImportSfConfig2", ErrorCategory.NotSpecified, config));
                return;
            }
            

            //Save config server registry to indicate that we can use this client SZC.
            bool bStatus = setRegistryValue("isPrimaryConfigServer", "true");
            bStatus = bStatus && setRegistryValue("PrimaryConfigServiceUrl", csUrl);
            if (!bStatus)
            {
                WriteError(new ErrorRecord(new Exception("Error saving Primary Zone Controller"), "ImportSfConfig3", ErrorCategory.NotSpecified, csUrl));
                return;
            }

            //save Passphrase & SCID in registry
            if (!Utils.SavePassAndScid(Passphrase, SCID))
            {
                WriteError(new ErrorRecord(new Exception("Error saving passphrase"), "ImportSfConfig4", ErrorCategory.NotSpecified, SCID));
                return;
            }
            //Save wizardconfig in registry
            if (!Utils.UpdateSCConfigRegistry(config.ZoneConfig, Passphrase, csUrl, false))
            {
                WriteError(new ErrorRecord(new Exception("Error saving Config setting"), "ImportSfConfig5", ErrorCategory.NotSpecified, config.ZoneConfig));
                return;
            }

            //Save config using the config service
            if (!Utils.UpdateSZConfigUsingCS(csUrl, Passphrase, config))
            {
                WriteError(new ErrorRecord(new Exception("Error saving Config setting using the service"), "ImportSfConfig6", ErrorCategory.NotSpecified, csUrl));
                return;
            }

            //Save config in storagelocation
            if (!String.IsNullOrEmpty(config.ZoneConfig.StorageLocation))
            {
                // Proxy mode is read from the backed-up config text, which CreateSfConfig writes
                // as lowercase "true" or "false".
                bool bIsProxy = config.ZoneConfig.ProxyServiceEnabled.Equals("true", StringComparison.InvariantCultureIgnoreCase);
                if (!Utils.SaveConfig(config.ZoneConfig.StorageLocation, bIsProxy, config.storageCenters))
                {
                    WriteError(new ErrorRecord(new Exception("Error saving Config to File"), "ImportSfConfig7", ErrorCategory.NotSpecified, config.ZoneConfig.StorageLocation));
                    return;
                }
            }
            //save StorageCenterEnabled in registry
            if (!setRegistryValue("StorageCenterEnabled", config.ZoneConfig.StorageCenterEnabled))
            {
                WriteError(new ErrorRecord(new Exception("Error setting StorageCenterEnabled registry value"), "ImportSfConfig8", ErrorCategory.NotSpecified, config.ZoneConfig.StorageCenterEnabled));
                return;
            }
           //Store SZC version in Registry
            if (!setRegistryValue("StorageCenterVersion", szcVersion))
            {
                WriteError(new ErrorRecord(new Exception("Error setting StorageCenterVersion registry value"), "ImportSfConfig8", ErrorCategory.NotSpecified, config.ZoneConfig.StorageCenterEnabled));
                return;
            }    
            //Save CloudStorageUploader config settings in registry
            if (config.cloudStorageUploaderConfig != null)
            {
                // An empty account name is stored as an empty string rather than null before the
                // registry write.
                if (String.IsNullOrEmpty(config.cloudStorageUploaderConfig.AzureAccountName)) //if no value is passed as an input
                {
                    config.cloudStorageUploaderConfig.AzureAccountName = String.Empty;
                }
                // The result is ignored, so a failure here does not stop the import.
                Utils.UpdateCloudStorageConfigRegistry(config.cloudStorageUploaderConfig, Passphrase, false);
            }

            //save DeleteSCStartTick in registry if not empty
            if (!String.IsNullOrEmpty(DelSCTick) && !setRegistryValue("DeleteSvcStartTick", DelSCTick))
            {
                WriteError(new ErrorRecord(new Exception("Error setting DeleteSvcStartTick registry value"), "ImportSfConfig8", ErrorCategory.NotSpecified, DelSCTick));
                return;
            }

            //save the other registry settings from the backup file except the excluded keys
            if (additionalRegistryConfig != null && additionalRegistryConfig.Count >0 )
            {
                // Runs last so backed-up values overwrite any of the same keys set above, except
                // the encrypted secrets listed in excludedSettings.
                foreach (var key in additionalRegistryConfig)
                {
                    if (!excludedSettings.Contains(key.Key) && !setRegistryValue(key.Key, key.Value))
                    {
                        WriteError(new ErrorRecord(new Exception("Error setting " + key.Key + " registry value"), "ImportSfConfig8", ErrorCategory.NotSpecified, key.Value));
                        return;
                    }
                }
            }

            Console.WriteLine("Settings imported successfully!");
            return;
        }

        public void OnImport()
        {
            //Setup assembly resolver only once
            System.AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver.GetResolvedAssembly);

            //Setup logging
            Startup.Configure();
        }
    }
}
