using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Management.Automation;

using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.ConfigService.Models;
using static MeldaRix.Libraries.StorageCenter.OnPremise;
using MeldaRix.Libraries.Logging;

namespace SfConfigBR
{
    /// <summary>
    /// <para type="synopsis">Exports the configuration of the StorageZone from the Primary StorageZone Controller (If this is the first zone, then it exports settings of its own)</para>
    /// <para type="description">Exports the configuration of the StorageZone in a textfile</para>
    /// <example>
    ///   <para>STEP 1: Download ConfigBR to the server that hosts StorageZone Controller and extract in C:\ConfigBR (ConfigBR.zip got download as ConfigBR_VersionNo.zip)</para>
    ///   <para>STEP 2: Export settings by executing below command. (File got download in step 1 has to be extract in C:\ConfigBR)</para>
    ///   <para>Import-Module C:\ConfigBR\ConfigBR.dll</para>
    ///   <para>Get-SfConfig -PrimaryZoneController PrimaryZoneController -Passphrase Passphrase -Filepath Filepath  </para>
    /// </example>
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "SfConfig")]
    public class ExportSfConfig : PSCmdlet, IModuleAssemblyInitializer
    {
        /// <summary>
        /// <para type="description">Enter the server address where SZC config settings will be exported from. This may be in the format "servername" or "serverip" or "http://servername.subdomain.com/configservice" or "http://serverip/configservice" or "https://servername/configservice"</para>
        /// </summary>
        [Parameter(Position = 0, Mandatory = true, HelpMessage = "Enter the server address where SZC config settings will be exported from. This may be in the format \"servername\" or \"serverip\" or \"http://servername.subdomain.com/configservice\" or \"http://serverip/configservice\" or \"https://servername/configservice\"")]
        [ValidateNotNullOrEmpty]
        public string PrimaryZoneController { get; set; }

        /// <summary>
        /// <para type="description">Passphrase of the StorageZone</para>
        /// </summary>
        [Parameter(Position = 1, Mandatory = true, HelpMessage = "Passphrase of the StorageZone")]
        [ValidateNotNullOrEmpty]
        public string Passphrase { get; set; }

        /// <summary>
        /// <para type="description">Location where the backup file will be saved.</para>
        /// </summary>
        [Parameter(Position = 2, Mandatory = true, HelpMessage = "Location where the backup file will be saved.")]
        [ValidateNotNullOrEmpty]
        public string Filepath { get; set; }

        /// <summary>
        /// Writes six lines, one JSON value each, in a fixed order that Set-SfConfig reads back by
        /// position: the service config, StorageCenterID, DeleteSvcStartTick, ProductVersion,
        /// StorageCenterVersion, then a map of the other registry values.
        /// </summary>
        protected override void ProcessRecord()
        {
            //get settings from the service
            var settings = Utils.GetAllConfigfromCS(Utils.GetPrimaryCSUrl(PrimaryZoneController), Passphrase);

            if (settings == null)
            {
                // An error is written instead of a file, so no partial backup is created.
                WriteError(new ErrorRecord(new Exception("Error getting Config setting from the service"), "ExportSfConfig1", ErrorCategory.NotSpecified, settings));
                return;
            }

            //export config in a filepath
            try
            {
                // Overwrites any existing file at the path.
                using (StreamWriter outputFile = new StreamWriter(Filepath, false))
                {
                    outputFile.WriteLine(SafeJsonConverter.Serialize(settings));

                    // These values come from the local registry, not from the primary controller
                    // named in the parameter.
                    outputFile.WriteLine(SafeJsonConverter.Serialize(Utils.getRegistryValue("StorageCenterID")));

                    outputFile.WriteLine(SafeJsonConverter.Serialize(Utils.getRegistryValue("DeleteSvcStartTick")));

                    outputFile.WriteLine(SafeJsonConverter.Serialize(Utils.getRegistryValue("ProductVersion")));

                    outputFile.WriteLine(SafeJsonConverter.Serialize(Utils.getRegistryValue("StorageCenterVersion")));

                    //export registry settings in a filepath except InstallDir since package has new PSCMD and Version is exported seperatly
                    var registryKeys = Utils.getRegistryValueNames();
                    Dictionary<string, string> additionalRegistryConfig = new Dictionary<string, string>();
                    for (int i = 0; i < registryKeys.Length; ++i)
                    {
                        // ProductVersion is already on its own line. InstallDir is left out so the
                        // target keeps its own install path.
                        if (!registryKeys[i].Equals("InstallDir", StringComparison.InvariantCultureIgnoreCase) && !registryKeys[i].Equals("ProductVersion", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Add throws if a name repeats; the catch below then reports the
                            // failure for the whole file.
                            additionalRegistryConfig.Add(registryKeys[i], Utils.getRegistryValue(registryKeys[i]));
                        }
                    }
                    outputFile.WriteLine(SafeJsonConverter.Serialize(additionalRegistryConfig));

                }
            }
            catch (Exception ex)
            {
                WriteError(new ErrorRecord(ex, "ExportSfConfig2", ErrorCategory.NotSpecified, Filepath));
                return;
            }

            Console.WriteLine("Settings exported successfully!");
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
