/*
 * Static helpers that read, write and clear the on-premise registry values that tie this machine
 * to a storage center and its primary config service, and that build and check the config service
 * connection. The class is a PowerShell cmdlet and a module initializer: OnImport runs when the
 * module loads, hooking assembly resolution and then logging. The connection-check methods call
 * the config service helpers and turn any failure into false. The one exception is a failure whose
 * message is "UpdatePassphrase", which is logged and rethrown to the caller.
 */
using System;
using System.Management.Automation;  // Windows PowerShell assembly.

using System.Text;
using MeldaRix.Libraries.StorageCenter;
using System.Security.Cryptography.X509Certificates;
using MeldaRix.Libraries.Security;
using MeldaRix.Libraries.Logging;

namespace SfConfig
{
    public class ZoneUtilities : PSCmdlet, IModuleAssemblyInitializer
    {
        /// <summary>
        /// Cached log path; empty means GetLogFilePath has not built it yet.
        /// </summary>
        public static string slogFilePath { get; set; } = string.Empty;

        public static string sStorageCenterID
        {
            get;set;
        }


        public static string sExtAddress
        {
            get; set;
        }

        public static string sHostname
        {
            get; set;
        }

        /// <summary>
        /// Counts the zone as configured only when all three registry values are neither null nor
        /// empty.
        /// </summary>
        public static bool IsConnectorsConfigured()
        {
            var scId = MeldaRix.Libraries.StorageCenter.OnPremise.getRegistryValue("StorageCenterID", null);
            var primaryCSURL = MeldaRix.Libraries.StorageCenter.OnPremise.getRegistryValue("PrimaryConfigServiceUrl", null);
            var isPrimaryCS = MeldaRix.Libraries.StorageCenter.OnPremise.getRegistryValue("isPrimaryConfigServer", null);

              // isPrimaryConfigServer only has to be present, so a stored "false" still counts as
              // configured.
              if (!string.IsNullOrEmpty(scId) &&
                 !string.IsNullOrEmpty(primaryCSURL) &&
                 !string.IsNullOrEmpty(isPrimaryCS))
            {
                return true;
            }
            return false;
        }




        public static bool IsPrimaryConfigServer()
        {
            var isPrimaryCS = MeldaRix.Libraries.StorageCenter.OnPremise.getRegistryValue("isPrimaryConfigServer", null);

            // The null-conditional call means a missing value gives false instead of throwing, and
            // ToLower makes "True" match.
            return "true" == isPrimaryCS?.ToLower();
        }

        public static bool ResetSCConfiguration()
        {
            // The && chain short-circuits, so if one write fails the later keys are left untouched
            // and false is returned.
            if (MeldaRix.Libraries.StorageCenter.OnPremise.setRegistryValue("StorageCenterID",
                    string.Empty) &&
                MeldaRix.Libraries.StorageCenter.OnPremise.setRegistryValue("PrimaryConfigServiceUrl",
                    string.Empty) &&
                    MeldaRix.Libraries.StorageCenter.OnPremise.setRegistryValue("isPrimaryConfigServer",
                        string.Empty))
            {
                return true;
            }
            return false;
        }


        public static bool ConfigureConfigService(string passphrase)
        {
            // The passphrase is stored only in its ProtectBase64 form, and the method returns
            // whether the registry write succeeded.
            string encpassphrase = PlatformEncryption.ProtectBase64(passphrase);

            return MeldaRix.Libraries.StorageCenter.OnPremise.setRegistryValue("TempData1", encpassphrase);

        }

        public static string GetPrimaryCSUrl(string PrimaryController)
        {
            LogManager.WriteLog1(LogLevel.Debug, LogMessageType.Info, String.Format("GetPrimaryCSUrl Enter"));

            string sUrl = PrimaryController.Trim();
            StringBuilder sbr = new StringBuilder();

            if (sUrl.ToLower().StartsWith("http://") || sUrl.ToLower().StartsWith("https://"))
            {
                sbr.Append(sUrl);
            }
            else
            {
                sbr.AppendFormat("http://{0}", sUrl);
            }

            // These checks run on the trimmed input rather than the builder; this is safe because
            // only a scheme is ever prepended.
            if (!sUrl.ToLower().EndsWith("/configservice") && !sUrl.ToLower().EndsWith("/configservice/"))
            {
                if (!sUrl.ToLower().EndsWith("/"))
                {
                    sbr.Append("/configservice/");
                }
                else
                {
                    sbr.Append("configservice/");
                }
            }

            return sbr.ToString();
        }

        public void OnImport()
        {
            // The resolver is attached before logging is configured, so assemblies loaded during
            // that setup can already be resolved through it.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver.GetResolvedAssembly);
            Startup.Configure();
        }
      


        public static string GetLogFilePath()
        {
            if (string.IsNullOrEmpty(slogFilePath))
            {
                // Built only once and then cached; no separator is inserted, so InstallDir
                // "C:\App\" yields "C:\App\SC\logs\sfconfig_YYYYMM.log".
                slogFilePath = MeldaRix.Libraries.StorageCenter.OnPremise.getRegistryValue("InstallDir", null);
                slogFilePath += "SC\\logs\\sfconfig_YYYYMM.log";
            }
            return slogFilePath;
        }

        public static bool ValidatePassphrase(string passPhrase, string PrimaryCS = null)
        {
            bool returnValue = false;

            try
            {
                // A non-null config set fetched with this passphrase and optional primary server
                // is treated as proof that the passphrase is valid.
                if (ConfigServiceHelpers.GetAllConfigfromCS(ConfigServiceHelpers.ConfigServerType.SQLService, true, passPhrase, PrimaryCS, true) != null)
                {
                    returnValue = true;
                }
            }
            catch (Exception ex)
            {
                if (ex.Message == "UpdatePassphrase")
                {
                    LogManager.WriteLog(LogLevel.Error, LogMessageType.Exception,
                        String.Format("ValidatePassphrase::The passphrase for this Zone has changed. Please enter the new passphrase."));
                    throw ex;
                }
                return false;
            }

            return returnValue;
        }

        public static bool UpdatePassHandler(string passPhrase, string PrimaryCS = null)
        {
            bool returnValue = false;

            try
            {
                // Unlike ValidatePassphrase, neither passPhrase nor PrimaryCS is passed on, so the
                // result depends only on the call made with a null argument.
                if (ConfigServiceHelpers.GetConfigfromCS(ConfigServiceHelpers.ConfigServerType.SQLService, true, null, true) != null)
                {
                    returnValue = true;
                }
            }
            catch (Exception ex)
            {
                if (ex.Message == "UpdatePassphrase")
                {
                    LogManager.WriteLog(LogLevel.Error, LogMessageType.Exception,
                        String.Format("UpdatePassHandler::The passphrase for this Zone has changed. Please enter the new passphrase."));
                    throw ex;
                }
                return false;
            }

            return returnValue;
        }

    }
}
