/*
 * Init-only thread count and batch size for the file copy task.
 */
namespace MeldaRix.StorageCenter.Common.Configuration;

public class FileCopyTaskOptions : ServiceTaskOptionsBase
{
    public int MaxQueueProcessingThreads { get; init; }
        
    public int BatchSize { get; init; }
}
