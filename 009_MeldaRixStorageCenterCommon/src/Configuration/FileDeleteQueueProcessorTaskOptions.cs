/*
 * Init-only settings for processing the delete queue: batch size, empty-folder removal, and
 * minimum ages for temp files, zip files and cache cleanup.
 */
using System;

namespace MeldaRix.StorageCenter.Common.Configuration;

public class FileDeleteQueueProcessorTaskOptions : ServiceTaskOptionsBase
{
    public int BatchSize { get; init; }
    public bool DeleteEmptyFolders { get; init; }
    public TimeSpan MinTempFilesDeletionAge { get; init; }
    public TimeSpan MinZipDeletionAge { get; init; }
    public TimeSpan CacheCleanupFileThresholdPeriodNormal { get; init; }
}
