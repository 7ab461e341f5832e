/*
 * Init-only settings for the disk-space cleanup task: a dropout threshold and a period for
 * unexpected cache files.
 */
using System;

namespace MeldaRix.StorageCenter.Common.Configuration;

public class DiskSpaceThresholdCleanupTaskOptions : ServiceTaskOptionsBase
{
    public double DiskSpaceDropoutThreshold { get; init; }
    public TimeSpan CacheCleanupFileThresholdPeriodUnexpected { get; init; }
}
