/*
 * Holds the start and end of an off-peak window as times of day.
 */
using System;

namespace MeldaRix.StorageCenter.Common.Configuration;

public class FileDeleteServiceOptions : ComponentOptionsBase
{
    public TimeSpan OffPeakTimeOfDayStart { get; init; }

    public TimeSpan OffPeakTimeOfDayEnd { get; init; }
}
