/*
 * Groups the product's option sections into two holders, one that snapshots each section's current
 * values when built and one that keeps write-capable handles to the sections. Both are filled only
 * by constructor injection and do no other work, so callers read or change configuration through
 * their public fields. The two cover overlapping but not identical sections: only the reader has
 * ConfigurationServiceOptions, and only the writer has CloudStorageUploaderServiceOptions.
 */
using Microsoft.Extensions.Options;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic
{
    /// <summary>
    /// Each field holds the Value taken from an IOptionsSnapshot, which the options framework
    /// computes once per dependency-injection scope. Because the values are copied in the
    /// constructor, a container sees configuration as it stood when it was created and does not
    /// follow later reloads.
    /// </summary>
    public class ProductOptionsReaderContainer
    {
        /// <summary>
        /// Readonly fixes the references only; the option objects they point to can still be
        /// changed by any code holding this container.
        /// </summary>
        public readonly StorageCenterOptions StorageCenter;
        public readonly AntivirusFileScanTaskOptions AntivirusScanTask;
        public readonly DlpFileScanTaskOptions DlpScanTask;
        public readonly WopiServerOptions WopiServer;
        public readonly NetworkShareConnectorOptions NetworkShareConnector;
        public readonly SharePointConnectorOptions SharePointConnector;
        public readonly CicoServiceOptions CicoServiceOptions;
        public readonly ConfigurationServiceOptions ConfigurationServiceOptions;

        public ProductOptionsReaderContainer(
            IOptionsSnapshot<StorageCenterOptions> scOptions,
            IOptionsSnapshot<AntivirusFileScanTaskOptions> avTaskOptions,
            IOptionsSnapshot<DlpFileScanTaskOptions> dlpScanTaskOptions,
            IOptionsSnapshot<WopiServerOptions> wopiServerOptions,
            IOptionsSnapshot <NetworkShareConnectorOptions> networkShareOptions,
            IOptionsSnapshot<SharePointConnectorOptions> sharePointOptions,
            IOptionsSnapshot<CicoServiceOptions> cicoServiceOptions,
            IOptionsSnapshot<ConfigurationServiceOptions> configurationServiceOptions
        )
        {
            // Reading Value here is what binds each section, so any binding or validation failure
            // is raised while the container is being constructed, in the order the sections are
            // read.
            StorageCenter = scOptions.Value;
            AntivirusScanTask = avTaskOptions.Value;
            DlpScanTask = dlpScanTaskOptions.Value;
            WopiServer = wopiServerOptions.Value;
            NetworkShareConnector = networkShareOptions.Value;
            SharePointConnector = sharePointOptions.Value;
            CicoServiceOptions = cicoServiceOptions.Value;
            ConfigurationServiceOptions = configurationServiceOptions.Value;
        }
    }
    /// <summary>
    /// Unlike the reader, this stores the injected IWritableOptions wrappers themselves rather than
    /// values read from them, so every read or change goes through the wrapper at the time of use.
    /// </summary>
    public class ProductOptionsWriterContainer
    {
        public readonly Common.Infrastructure.Configuration.WritableOptions.IWritableOptions<StorageCenterOptions> StorageCenter;
        public readonly Common.Infrastructure.Configuration.WritableOptions.IWritableOptions<AntivirusFileScanTaskOptions> AntivirusScanTask;
        public readonly Common.Infrastructure.Configuration.WritableOptions.IWritableOptions<DlpFileScanTaskOptions> DlpScanTask;
        public readonly Common.Infrastructure.Configuration.WritableOptions.IWritableOptions<WopiServerOptions> WopiServer;
        public readonly Common.Infrastructure.Configuration.WritableOptions.IWritableOptions<NetworkShareConnectorOptions> NetworkShareConnector;
        public readonly Common.Infrastructure.Configuration.WritableOptions.IWritableOptions<SharePointConnectorOptions> SharePointConnector;
        public readonly Common.Infrastructure.Configuration.WritableOptions.IWritableOptions<CicoServiceOptions> CicoServiceOptions;
        public readonly Common.Infrastructure.Configuration.WritableOptions.IWritableOptions<CloudStorageUploaderServiceOptions> CloudStorageUploaderServiceOptions;

        public ProductOptionsWriterContainer(
            Common.Infrastructure.Configuration.WritableOptions.IWritableOptions<StorageCenterOptions> scOptions,
            Common.Infrastructure.Configuration.WritableOptions.IWritableOptions<AntivirusFileScanTaskOptions> avTaskOptions,
            Common.Infrastructure.Configuration.WritableOptions.IWritableOptions<DlpFileScanTaskOptions> dlpScanTaskOptions,
            Common.Infrastructure.Configuration.WritableOptions.IWritableOptions<WopiServerOptions> wopiOptions,
            Common.Infrastructure.Configuration.WritableOptions.IWritableOptions<NetworkShareConnectorOptions> networkShareOptions,
            Common.Infrastructure.Configuration.WritableOptions.IWritableOptions<SharePointConnectorOptions> sharepointOptions,
            Common.Infrastructure.Configuration.WritableOptions.IWritableOptions<CicoServiceOptions> cicoServiceOptions,
            Common.Infrastructure.Configuration.WritableOptions.IWritableOptions<CloudStorageUploaderServiceOptions> cloudStorageUploaderServiceOptions
            )
        {
            // Each parameter is stored as given, with no null check, so a missing registration
            // would only show up when the corresponding field is first used.
            this.StorageCenter = scOptions;
            this.AntivirusScanTask = avTaskOptions;
            this.DlpScanTask = dlpScanTaskOptions;
            this.WopiServer = wopiOptions;
            this.NetworkShareConnector = networkShareOptions;
            this.SharePointConnector = sharepointOptions;
            this.CicoServiceOptions = cicoServiceOptions;
            this.CloudStorageUploaderServiceOptions = cloudStorageUploaderServiceOptions;
        }
    }
}
