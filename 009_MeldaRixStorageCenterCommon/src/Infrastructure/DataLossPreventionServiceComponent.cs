/*
 * Declares the DLP service as a component without options of its own, holding a heartbeat and a
 * file scan task. Their options go to 'dlp-service.settings.json' and their state to
 * 'dlp-service.state.json'.
 */
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;

namespace MeldaRix.StorageCenter.Common.Infrastructure;

public class DataLossPreventionServiceComponent() : ProductComponent("dlp-service")
{
    public HeartbeatServiceTask HeartbeatTask { get; } = new();

    public ProductServiceTask<DlpFileScanTaskOptions, DlpFileScanTaskState> FileScanTask { get; } = new("dlp-file-scan-task");
}
