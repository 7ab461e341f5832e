/*
 * Init-only options built on the shared task options, adding a batch size, an empty-folder switch
 * and three TimeSpan thresholds.
 */
using System;

namespace MeldaRix.StorageCenter.Common.Configuration
{
    public class FileDeleteQueueProcessorTaskOptions : ServiceTaskOptionsBase
    {
        public int BatchSize { get; init; }

        public bool DeleteEmptyFolders { get; init; }

        public TimeSpan MinTempFilesDeletionAge { get; init; }

        public TimeSpan MinZipDeletionAge { get; init; }

        public TimeSpan CacheCleanupFileThresholdPeriodNormal { get; init; }
    }
}
