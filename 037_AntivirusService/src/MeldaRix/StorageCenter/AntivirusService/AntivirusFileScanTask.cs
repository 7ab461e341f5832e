/*
 * Runs one pass of antivirus scanning over the AV pickup queue. It picks the command-line or ICAP
 * provider from the options, builds a queue client and a queue processor around that provider, and
 * processes the queue synchronously before returning a completed task. Options are read from
 * snapshots when the task is constructed, so one scope sees one configuration.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.Libraries.ScanService;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using MeldaRix.StorageCenter.AntivirusService.Providers;
using MeldaRix.StorageCenter.Common;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;

namespace MeldaRix.StorageCenter.AntivirusService;

public class AntivirusFileScanTask : IServiceTask
{
    private readonly ILogger<AntivirusFileScanTask> _logger;
    private readonly StorageCenterOptions _scOptions;
    private readonly IEnumerable<IAntivirusProvider> _providers;
    private readonly AntivirusFileScanTaskOptions _options;

    public AntivirusFileScanTask(ILogger<AntivirusFileScanTask> logger,
        IOptionsSnapshot<StorageCenterOptions> scOptions,
        IOptionsSnapshot<AntivirusFileScanTaskOptions> options,
        IEnumerable<IAntivirusProvider> providers)
    {
        _logger = logger;
        _scOptions = scOptions.Value;
        _options = options.Value;
        _providers = providers;
    }

    public Task Execute(CancellationToken ct)
    {
        // UseCommandLineScanner selects the CommandLine provider, otherwise the Icap one. If
        // several providers of the same type are registered, FirstOrDefault takes the first
        // registration.
        var provider = _options.UseCommandLineScanner
            ? _providers.FirstOrDefault(x => x.Type == AntivirusProviderType.CommandLine)
            : _providers.FirstOrDefault(x => x.Type == AntivirusProviderType.Icap);

        // With no matching provider the error is logged and the run ends without touching the
        // queue.
        if (provider is null)
        {
            _logger.LogError("There are no registered providers to handle the incoming request");
            return Task.CompletedTask;
        }

        // The queue name is the lower-cased name of AVPickup. The item limit and the locking flag
        // come from QueueSettings.
        var queueClient = new QueueApiClient(_scOptions.QueueServiceUrl.ToString(),
            QueueType.AVPickup.ToString().ToLower(),
            "914DF171-825A-4E0A-B622-384C0778386F",
            _options.QueueSettings.MaxQueueItemsToProcess,
            _options.QueueSettings.LockQueueItems);

        var queueProcessor = new QueueProcessor(new QueueProcessorEntity
            {
                MaxQueueProcessingThreads = _options.QueueSettings.MaxQueueProcessingThreads,
                FileClassificationProviderBase = provider,
                MaxQueueItemRetries = _options.QueueSettings.MaxQueueItemRetries,
            },
            queueClient);

        // Process runs on the calling thread, and ct is not handed to it.
        queueProcessor.Process();

        return Task.CompletedTask;
    }
}
