/*
 * Sets up logging, builds the concrete helpers, wrappers and cloud storage operations, and passes
 * them to one EncryptionService instance that the service controller runs. The download, upload
 * scheduling and cleanup operations are combined into a single CloudStorageOpService; the same
 * OnPremiseWrapper, ApiHelper, ConfigServiceWrapper and Utils instances are shared by the settings
 * evaluator and the service.
 */
using EncryptionService.Constants;
using EncryptionService.Helpers;
using EncryptionService.Services;
using EncryptionService.Services.CloudStorageOperations;
using EncryptionService.Wrappers;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.PathSelection;
using MeldaRix.Libraries.StorageCenter.StaticWrappers;
using MeldaRix.Libraries.StorageCenter.StorageConfig;
using System.Diagnostics.CodeAnalysis;
using System.ServiceProcess;

namespace EncryptionService
{
    [ExcludeFromCodeCoverage]
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main()
        {
            // Logging is configured first so the start message below and every later log call have
            // their settings.
            SzcLoggerSetup.AddLogging(new SzcLoggerConfiguration
            {
                EnableExtendedLogging = Configuration.EnableExtendedLogging,
                LogFilesPath = Configuration.LogFile
            });

            LogManager.WriteLog(LogLevel.LOG_INFORMATION, LogMessageType.INFORMATION, "Starting service");

            // One instance is shared by Utils, the settings evaluator, the cloud file helpers and
            // the service.
            OnPremiseWrapper onPremWrapper = new OnPremiseWrapper();
            var configService = new ConfigServiceWrapper();
            var apiHelper = new ApiHelper();

            var utils = new Utils(onPremWrapper);
            var evaluateEncryptionSettings = new EvaluateEncryptionSettings(apiHelper, onPremWrapper,
                configService, utils);
            var fileDownload = new FileDownloaderService(new WebClientWrapper(null));
            var downloadCloudFile =
                new Services.CloudStorageOperations.DownloadCloudFile(onPremWrapper, new CloudStorage(), new IOWrapper());
            var scheduleUploadWrapper = new ScheduleCloudUpload(new QueueSvcHelpers());
            var cleanupWrapper = new CleanupUnencryptedCloudFile(onPremWrapper, null, new StorageConfigWrapper());
            // The service receives only this combined object, which carries the three cloud
            // operations built above.
            var cloudStorageOps = new CloudStorageOpService(downloadCloudFile, scheduleUploadWrapper, cleanupWrapper);
            // More information on service lifecycle -> https://docs.microsoft.com/en-us/dotnet/framework/windows-services/how-to-start-stop-pause-and-resume-a-service
            ServiceBase.Run(new ServiceBase[] { new EncryptionService(evaluateEncryptionSettings, onPremWrapper,
                    apiHelper, configService, fileDownload, cloudStorageOps, utils) });
        }
    }
}
