using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.StorageCenter.FileDeleteService.Services;

public class DelayCalculator : IDelayCalculator
{
    private readonly FileDeleteServiceOptions _options;
    private readonly ILogger<DelayCalculator> _logger;

    public DelayCalculator(IOptionsSnapshot<FileDeleteServiceOptions> options, ILogger<DelayCalculator> logger)
    {
        _logger = logger;
        _options = options.Value;
    }

    /// <summary>
    /// Returns how long to wait until the off-peak window opens. The result is zero when the
    /// current time is already inside the window.
    /// </summary>
    public TimeSpan GetDelayForOffPeakExecution(bool addRandomStartDelay = false)
    {
        var startTimeOfDay = _options.OffPeakTimeOfDayStart;
        // Both bounds must lie in 0 to 24 hours; anything else throws rather than returning a
        // delay.
        if (startTimeOfDay < TimeSpan.Zero || startTimeOfDay > TimeSpan.FromHours(24))
        {
            throw new ArgumentOutOfRangeException(nameof(startTimeOfDay));
        }

        var endTimeOfDay = _options.OffPeakTimeOfDayEnd;
        if (endTimeOfDay < TimeSpan.Zero || endTimeOfDay > TimeSpan.FromHours(24))
        {
            throw new ArgumentOutOfRangeException(nameof(endTimeOfDay));
        }

        // normalize times if start is after the end time e.g. start = 10pm and end = 2am
        if (startTimeOfDay > endTimeOfDay)
        {
            endTimeOfDay += TimeSpan.FromDays(1);
        }

        var stopWatchDelayedToStartTimeInMs = TimeSpan.Zero;

        var utcTimeOfDay = DateTime.Now.TimeOfDay;
        // After midnight in a window that spans midnight, the clock is moved forward a day so it
        // can be compared with the shifted end. With 10pm to 2am at 1am, now becomes 25h, which
        // lies inside the window and gives no delay.
        if (endTimeOfDay > TimeSpan.FromDays(1) && utcTimeOfDay < endTimeOfDay - TimeSpan.FromDays(1))
        {
            utcTimeOfDay += TimeSpan.FromDays(1);
        }

        if (utcTimeOfDay < startTimeOfDay)
        {
            // between midnight and start e.g. startTimeOfDay = 2am and now = 1:30am then stopWatchDelayedToStartTime = 2am - 1:30am = 30 minutes
            stopWatchDelayedToStartTimeInMs = startTimeOfDay - utcTimeOfDay;
        }
        else if (utcTimeOfDay > endTimeOfDay)
        {
            // after the end e.g. startTimeOfDay = 2am and now = 10am then stopWatchDelayedToStartTime = 24 hours - 10am + 2am = 16 hours
            stopWatchDelayedToStartTimeInMs = TimeSpan.FromDays(1) - utcTimeOfDay + startTimeOfDay;
        }

        // The jitter is added only when there is already a wait, so a run starting inside the
        // window is never pushed back.
        if (stopWatchDelayedToStartTimeInMs > TimeSpan.Zero && addRandomStartDelay)
        {
            // The random extra delay is 1 to one tenth of the window length in minutes. A 10pm to
            // 2am window is 240 minutes, which gives 1 to 24 minutes.
            var randomMinute = 1 + new Random().Next(Convert.ToInt32((endTimeOfDay - startTimeOfDay).TotalMinutes / 10));

            // add a random number of minutes so that caches servers are not all started at the same time
            stopWatchDelayedToStartTimeInMs += TimeSpan.FromMinutes(randomMinute);
        }

        _logger.LogInformation(
            $"FileCleaner::GetDelayForOffPeakExecution Start: {startTimeOfDay:g}, End: {endTimeOfDay:g}, Delay: {stopWatchDelayedToStartTimeInMs:g}, Now: {DateTime.Now:g}, Time after delay: {DateTime.Now + stopWatchDelayedToStartTimeInMs:g}");

        return stopWatchDelayedToStartTimeInMs;
    }
}
