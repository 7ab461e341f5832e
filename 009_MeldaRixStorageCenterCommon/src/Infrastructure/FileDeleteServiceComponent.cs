/*
 * Declares the file delete service component with its own options and four child tasks found by
 * reflection: heartbeat, queue producer, queue processor and disk space cleanup.
 */
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;

namespace MeldaRix.StorageCenter.Common.Infrastructure;

/// <summary>
/// Child tasks meldarix-delete-service.settings.json; producer and processor state lands in
/// file-delete-service.state.json under "state.&lt;task id&gt;".
/// </summary>
public class FileDeleteServiceComponent() : ProductComponent<FileDeleteServiceOptions>("file-delete-service")
{
    public HeartbeatServiceTask HeartbeatTask { get; } = new();

    public ProductServiceTask<FileDeleteQueueProducerTaskOptions, FileDeleteQueueProducerTaskState> FileDeleteQueueProducerTask { get; } =
        new("delete-queue-producer-task");

    public ProductServiceTask<FileDeleteQueueProcessorTaskOptions, FileDeleteQueueProcessorTaskState> FileDeleteQueueProcessorTask { get; } =
        new("delete-queue-processor-task");

    /// <summary>
    /// This task has options only, so it adds a settings item and nothing to the state file.
    /// </summary>
    public ProductServiceTask<DiskSpaceThresholdCleanupTaskOptions> DiskSpaceThresholdCleanupTask { get; } = new("disk-space-threshold-cleanup-task");
}
