/*
 * Init-only batch size, thread limit and switches for deleting uploaded files and logging an empty
 * queue.
 */
namespace MeldaRix.StorageCenter.Common.Configuration;

public class CloudStorageUploaderTaskOptions : ServiceTaskOptionsBase
{
    public int BatchSize { get; init; }

    public bool DeleteAfterUpload { get; init; }

    public bool LogEmptyQueueStatus { get; init; }

    public int MaxNumberOfThreads { get; init; }
}
