using System;

namespace MeldaRix.StorageCenter.Common.Configuration;

/// <summary>
/// Configuration for the FileDeleteService.
/// </summary>
public class FileDeleteServiceOptions : ComponentOptionsBase
{
    /// <summary>
    /// These are times of day, and both default to TimeSpan.Zero, midnight, when unset.
    /// </summary>
    public TimeSpan OffPeakTimeOfDayStart { get; init; }
    public TimeSpan OffPeakTimeOfDayEnd { get; init; }
}
