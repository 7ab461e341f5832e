/*
 * Declares the fixed tree of product components and their service tasks, rooted at a Product whose
 * name is empty and whose base path defaults to the configs folder. Each component passes its
 * kebab-case identifier to its base class, and its generic arguments bind an options type and, in
 * one case, a state type. Components that run background work expose a HeartbeatServiceTask plus
 * named ProductServiceTask instances, each built with its own identifier. Every Product instance
 * builds its own set of components and tasks at construction.
 */
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;

namespace MeldaRix.StorageCenter.Common.Infrastructure;

public class Product : ProductComponent
{
    /// <summary>
    /// A const, so assemblies that reference it copy the value at compile time and need rebuilding
    /// to see a change.
    /// </summary>
    public const string CurrentConfigurationVersion = "v6.0.0";

    /// <summary>
    /// Built once when Product's static fields are initialized, so its base path is the configs
    /// folder under whatever root CommonAppFolders held then; a later SetRoot does not change it.
    /// </summary>
    public static Product V6 { get; } = new Product();

    /// <summary>
    /// The twelve component properties are created per Product instance; a property name and the
    /// identifier its component passes to the base need not match, as with
    /// SharePointShareConnector.
    /// </summary>
    public StorageCenterComponent StorageCenter { get; } = new StorageCenterComponent();

    public ConfigurationServiceComponent ConfigService { get; } = new ConfigurationServiceComponent();

    public NetworkShareConnectorComponent NetworkShareConnector { get; } = new NetworkShareConnectorComponent();

    public SharePointConnectorComponent SharePointShareConnector { get; } = new SharePointConnectorComponent();

    public WopiServerComponent WopiServer { get; } = new WopiServerComponent();

    public AntivirusServiceComponent AntivirusService { get; } = new AntivirusServiceComponent();

    public CicoServiceComponent CicoService { get; } = new CicoServiceComponent();

    public CloudStorageUploaderServiceComponent CloudStorageUploaderService { get; } = new CloudStorageUploaderServiceComponent();

    public DataLossPreventionServiceComponent DataLossPreventionService { get; } = new DataLossPreventionServiceComponent();

    public FileCopyServiceComponent FileCopyService { get; } = new FileCopyServiceComponent();

    public FileDeleteServiceComponent FileDeleteService { get; } = new FileDeleteServiceComponent();

    public ManagementServiceComponent ManagementService { get; } = new ManagementServiceComponent();

    /// <summary>
    /// A null basePath falls back to the configs folder resolved from the current CommonAppFolders
    /// root at construction time; string.Empty goes where components pass their identifiers.
    /// </summary>
    public Product(string? basePath = null) : base(string.Empty, basePath ?? CommonAppFolders.ConfigsFolder)
    {
    }
}

/// <summary>
/// This and the next four components, through WopiServerComponent, bind only an options type and
/// own no tasks.
/// </summary>
public class StorageCenterComponent : ProductComponent<StorageCenterOptions>
{
    public StorageCenterComponent() : base("storage-center")
    {
    }
}

public class ConfigurationServiceComponent : ProductComponent<ConfigurationServiceOptions>
{
    public ConfigurationServiceComponent() : base("configuration-service")
    {
    }
}

public class NetworkShareConnectorComponent : ProductComponent<NetworkShareConnectorOptions>
{
    public NetworkShareConnectorComponent() : base("network-share-connector")
    {
    }
}

public class SharePointConnectorComponent : ProductComponent<SharePointConnectorOptions>
{
    public SharePointConnectorComponent() : base("sharepoint-connector")
    {
    }
}

public class WopiServerComponent : ProductComponent<WopiServerOptions>
{
    public WopiServerComponent() : base("wopi-server")
    {
    }
}

/// <summary>
/// The only component given both an options and a state type; it owns a heartbeat task and a
/// Cico-specific heartbeat task with its own options and state.
/// </summary>
public class CicoServiceComponent : ProductComponent<CicoServiceOptions, CicoServiceState>
{
    public HeartbeatServiceTask HeartbeatTask { get; } = new HeartbeatServiceTask();

    public ProductServiceTask<CicoHeartbeatServiceTaskOptions, CicoHeartbeatState> CicoHeartbeatServiceTask { get; } = new ProductServiceTask<CicoHeartbeatServiceTaskOptions, CicoHeartbeatState>("cico-heartbeat-service-task");

    public CicoServiceComponent() : base("cico-service")
    {
    }
}

/// <summary>
/// Uses the non-generic base, so no component-level options type is bound; of its five tasks, the
/// logs archiver and settings sync tasks have an options type but no state type.
/// </summary>
public class ManagementServiceComponent : ProductComponent
{
    public HeartbeatServiceTask HeartbeatTask { get; } = new HeartbeatServiceTask();

    public ProductServiceTask<FileRecoveryTaskOptions, FileRecoveryTaskState> FileRecoveryTask { get; } = new ProductServiceTask<FileRecoveryTaskOptions, FileRecoveryTaskState>("file-recovery-task");

    public ProductServiceTask<MonitoringTaskOptions, MonitoringTaskState> MonitoringTask { get; } = new ProductServiceTask<MonitoringTaskOptions, MonitoringTaskState>("monitoring-task");

    public ProductServiceTask<LogsArchiverTaskOptions> LogsArchiverTask { get; } = new ProductServiceTask<LogsArchiverTaskOptions>("logs-archiver-task");

    public ProductServiceTask<SettingsSyncTaskOptions> SettingsSyncTask { get; } = new ProductServiceTask<SettingsSyncTaskOptions>("settings-sync-task");

    public ManagementServiceComponent() : base("management-service")
    {
    }
}

/// <summary>
/// Its FileScanTask shares a property name with the DLP component's, but the two are built with
/// different identifiers and option and state types.
/// </summary>
public class AntivirusServiceComponent : ProductComponent
{
    public HeartbeatServiceTask HeartbeatTask { get; } = new HeartbeatServiceTask();

    public ProductServiceTask<AntivirusFileScanTaskOptions, AntivirusFileScanTaskState> FileScanTask { get; } = new ProductServiceTask<AntivirusFileScanTaskOptions, AntivirusFileScanTaskState>("antivirus-file-scan-task");

    public AntivirusServiceComponent() : base("antivirus-service")
    {
    }
}

public class FileCopyServiceComponent : ProductComponent
{
    public HeartbeatServiceTask HeartbeatTask { get; } = new HeartbeatServiceTask();

    public ProductServiceTask<FileCopyTaskOptions, FileCopyTaskState> FileCopyTask { get; } = new ProductServiceTask<FileCopyTaskOptions, FileCopyTaskState>("file-copy-task");

    public FileCopyServiceComponent() : base("file-copy-service")
    {
    }
}

/// <summary>
/// The producer and processor task identifiers start with delete-queue rather than following the
/// property names; the disk-space cleanup task has no state type.
/// </summary>
public class FileDeleteServiceComponent : ProductComponent<FileDeleteServiceOptions>
{
    public HeartbeatServiceTask HeartbeatTask { get; } = new HeartbeatServiceTask();

    public ProductServiceTask<FileDeleteQueueProducerTaskOptions, FileDeleteQueueProducerTaskState> FileDeleteQueueProducerTask { get; } = new ProductServiceTask<FileDeleteQueueProducerTaskOptions, FileDeleteQueueProducerTaskState>("delete-queue-producer-task");

    public ProductServiceTask<FileDeleteQueueProcessorTaskOptions, FileDeleteQueueProcessorTaskState> FileDeleteQueueProcessorTask { get; } = new ProductServiceTask<FileDeleteQueueProcessorTaskOptions, FileDeleteQueueProcessorTaskState>("delete-queue-processor-task");

    public ProductServiceTask<DiskSpaceThresholdCleanupTaskOptions> DiskSpaceThresholdCleanupTask { get; } = new ProductServiceTask<DiskSpaceThresholdCleanupTaskOptions>("disk-space-threshold-cleanup-task");

    public FileDeleteServiceComponent() : base("file-delete-service")
    {
    }
}

public class DataLossPreventionServiceComponent : ProductComponent
{
    public HeartbeatServiceTask HeartbeatTask { get; } = new HeartbeatServiceTask();

    public ProductServiceTask<DlpFileScanTaskOptions, DlpFileScanTaskState> FileScanTask { get; } = new ProductServiceTask<DlpFileScanTaskOptions, DlpFileScanTaskState>("dlp-file-scan-task");

    public DataLossPreventionServiceComponent() : base("dlp-service")
    {
    }
}

/// <summary>
/// Binds options at both levels, the component's own CloudStorageUploaderServiceOptions and the
/// uploader task's CloudStorageUploaderTaskOptions, with no state type for either.
/// </summary>
public class CloudStorageUploaderServiceComponent : ProductComponent<CloudStorageUploaderServiceOptions>
{
    public HeartbeatServiceTask HeartbeatTask { get; } = new HeartbeatServiceTask();

    public ProductServiceTask<CloudStorageUploaderTaskOptions> CloudStorageUploaderTask { get; } = new ProductServiceTask<CloudStorageUploaderTaskOptions>("cloud-storage-uploader-task");

    public CloudStorageUploaderServiceComponent() : base("cloud-storage-uploader-service")
    {
    }
}
