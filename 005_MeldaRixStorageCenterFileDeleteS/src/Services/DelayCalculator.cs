/*
 * Computes how long a caller should wait until the configured off-peak window opens, returning
 * zero when the current local time is already inside it. Start and end are times of day read once
 * from options at construction. A window whose start is later than its end is treated as running
 * past midnight by moving the end into the next day. When asked, a random delay of a few minutes
 * is added on top, but only if some wait is already needed.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.StorageCenter.FileDeleteService.Services;

/// <summary>
/// Calculates how long a producer should wait before starting its work,
/// aligning execution with the configured off-peak window and optionally adding
/// a small random start delay.
/// </summary>
public class DelayCalculator : IDelayCalculator
{
    /// <summary>
    /// Options snapshot captured once in the constructor, so later configuration changes are not
    /// seen by this instance.
    /// </summary>
    private readonly FileDeleteServiceOptions _options;
    private readonly ILogger<DelayCalculator> _logger;

    /// <inheritdoc />
    public DelayCalculator(
        IOptionsSnapshot<FileDeleteServiceOptions> options,
        ILogger<DelayCalculator> logger)
    {
        _logger = logger;
        _options = options.Value;
    }

    /// <inheritdoc />
    public TimeSpan GetDelayForOffPeakExecution(bool addRandomStartDelay = false)
    {
        var startTimeOfDay = _options.OffPeakTimeOfDayStart;

        // Both bounds must lie in 0 to 24 hours inclusive; a bad value throws instead of producing
        // a negative or huge wait.
        if (startTimeOfDay < TimeSpan.Zero || startTimeOfDay > TimeSpan.FromHours(24))
        {
            throw new ArgumentOutOfRangeException(nameof(startTimeOfDay));
        }

        var endTimeOfDay = _options.OffPeakTimeOfDayEnd;
        if (endTimeOfDay < TimeSpan.Zero || endTimeOfDay > TimeSpan.FromHours(24))
        {
            throw new ArgumentOutOfRangeException(nameof(endTimeOfDay));
        }

        // Example: start 22:00 and end 06:00 makes the end 30:00, so the window can be compared on
        // one continuous scale.
        if (startTimeOfDay > endTimeOfDay)
        {
            endTimeOfDay += TimeSpan.FromDays(1);
        }

        var delay = TimeSpan.Zero;
        var currentTimeofDay = DateTime.Now.TimeOfDay;

        // Inside a window that started yesterday evening.
        if (endTimeOfDay > TimeSpan.FromDays(1) && currentTimeofDay + TimeSpan.FromDays(1) < endTimeOfDay)
        {
            currentTimeofDay += TimeSpan.FromDays(1);
        }

        // At 15:00 with the same window, 15:00 is before 22:00, so the delay is 7 hours. Times
        // between start and end leave the delay at zero.
        if (currentTimeofDay < startTimeOfDay)
        {
            delay = startTimeOfDay - currentTimeofDay;
        }
        else if (currentTimeofDay > endTimeOfDay)
        {
            // After end-of-window: wait until tomorrow's window opens.
            delay = TimeSpan.FromDays(1) - currentTimeofDay + startTimeOfDay;
        }

        if (delay > TimeSpan.Zero && addRandomStartDelay)
        {
            var random = new Random();
            // One tenth of the window length in minutes: an 8-hour window gives 48, so 1 to 48
            // minutes are added. A window under 5 minutes gives 0, and Next(0) returns 0, so
            // exactly one minute is added.
            var maxRandom = Convert.ToInt32((endTimeOfDay - startTimeOfDay).TotalMinutes / 10);
            var randomMinutes = 1 + random.Next(maxRandom);
            delay += TimeSpan.FromMinutes(randomMinutes);
        }

        _logger.LogInformation(string.Format(
            "FileCleaner::GetDelayForOffPeakExecution Start: {0:g}, End: {1:g}, Delay: {2:g}, Now: {3:g}, Time after delay: {4:g}",
            startTimeOfDay,
            endTimeOfDay,
            delay,
            DateTime.Now,
            DateTime.Now + delay));

        return delay;
    }
}
