/*
 * Runs one pass over the data queue, using the ICAP provider to classify items. Each Execute call
 * builds a queue client from the storage center's queue URL and this task's queue settings. It
 * puts the injected provider into a processor entity with the thread and retry limits. Both go to
 * a QueueProcessor, whose Process call runs to its end before a completed task is returned.
 */
using Microsoft.Extensions.Options;
using MeldaRix.Libraries.ScanService;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;

namespace MeldaRix.StorageCenter.DataLossPreventionService;

public class DataLossPreventionFileScanTask : IServiceTask
{
    private readonly IcapDlpProvider _provider;
    private readonly StorageCenterOptions _scOptions;
    private readonly DlpFileScanTaskOptions _options;
    public DataLossPreventionFileScanTask(IOptionsSnapshot<StorageCenterOptions> scOptions, IOptionsSnapshot<DlpFileScanTaskOptions> options,
        IcapDlpProvider provider)
    {
        _provider = provider;
        _scOptions = scOptions.Value;
        _options = options.Value;
    }

    public Task Execute(CancellationToken ct)
    {
        // The queue type name is the enum name in lower case, so Data becomes "data"; the item cap
        // and the lock flag come from the task's queue settings.
        var queueApiClient = new QueueApiClient(_scOptions.QueueServiceUrl.ToString(), QueueType.Data.ToString().ToLower(), "B86DF0CF-0D75-42DD-ACC2-F03E8FAAAD75",
            _options.QueueSettings.MaxQueueItemsToProcess, _options.QueueSettings.LockQueueItems);

        var queueProcessorEntity = new QueueProcessorEntity
        {
            MaxQueueProcessingThreads = _options.QueueSettings.MaxQueueProcessingThreads,
            FileClassificationProviderBase = _provider,
            MaxQueueItemRetries = _options.QueueSettings.MaxQueueItemRetries
        };

        var queueProcessor = new QueueProcessor(queueProcessorEntity, queueApiClient, null!);

        // Process runs synchronously on the calling thread, so all queue work is finished before
        // Execute returns.
        queueProcessor.Process();

        return Task.CompletedTask;
    }
}
