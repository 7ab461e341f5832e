/*
 * Declares the cloud storage uploader service as a component with its own options. Its base
 * constructor finds two child tasks by reflection: a heartbeat and the uploader task.
 */
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;

namespace MeldaRix.StorageCenter.Common.Infrastructure;

public class CloudStorageUploaderServiceComponent() : ProductComponent<CloudStorageUploaderServiceOptions>("cloud-storage-uploader-service")
{
    public HeartbeatServiceTask HeartbeatTask { get; } = new();

    public ProductServiceTask<CloudStorageUploaderTaskOptions> CloudStorageUploaderTask { get; } = new("cloud-storage-uploader-task");
}
