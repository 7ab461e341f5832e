/*
 * Hosted service that runs every registered task specification concurrently, each in its own timer
 * loop. Each loop ticks one second after start, then runs the task. The timer is switched off
 * during a run and restored afterwards, so runs never overlap and the period is counted from the
 * end of each run. Each task's period change token updates its timer at runtime. When any loop
 * ends without a stop request, every loop's result is logged and the process exits with code 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;

public class ServiceTaskRunner : BackgroundService
{
    private readonly ILogger _logger;
    private readonly IEnumerable<IServiceTaskSpecification> _taskSpecifications;

    public ServiceTaskRunner(ILogger<ServiceTaskRunner> logger, IEnumerable<IServiceTaskSpecification> taskSpecifications)
    {
        _logger = logger;
        _taskSpecifications = taskSpecifications;
    }

    protected async Task Runner(IServiceTaskSpecification task, CancellationToken stoppingToken)
    {
        using var _ = _logger.BeginScope(task.Name);
        // Zero or negative periods count as infinite; for example, a period of 0 gives
        // InfiniteTimeSpan, and the timer then never ticks.
        TimeSpan GetPeriod() => task.Period > TimeSpan.Zero ? task.Period : Timeout.InfiniteTimeSpan;
        var period = GetPeriod();
        // With a positive period the first run happens after one second instead of a full period;
        // a disabled task's timer stays idle until a period change arrives.
        using var timer = new PeriodicTimer(period > TimeSpan.Zero ? TimeSpan.FromSeconds(1) : Timeout.InfiniteTimeSpan);

        _logger.LogInformation(
            $"Task runner started. Requested period {task.Period}, effective period {PeriodToString(period)}, immediate run {period > TimeSpan.Zero}");
        // OnChange asks for a fresh token after each signal, so every later period change is seen;
        // `period` is shared with the loop below.
        ChangeToken.OnChange(task.GetPeriodChangeToken, stateTimer =>
            {
                using var _ = _logger.BeginScope(task.Name);
                // Because the loop's finally block reads the shared `period`, a change that
                // arrives during a run takes effect once that run ends.
                if (period != task.Period)
                {
                    period = GetPeriod();
                    _logger.LogInformation($"Period has changed to {task.Period}, evaluated to {PeriodToString(period)}");

                    if (stateTimer.Period != period)
                    {
                        stateTimer.Period = period;
                    }
                }
            },
            timer);

        // Cancellation makes WaitForNextTickAsync throw OperationCanceledException, which ends
        // this loop and is handled in ExecuteAsync.
        while (!stoppingToken.IsCancellationRequested &&
               await timer.WaitForNextTickAsync(stoppingToken))
        {
            if (!task.SuppressInvocationLogs)
            {
                _logger.LogDebug($"Starting main sequence at {DateTime.Now}");
            }

            // Switching the timer off during a run prevents a tick from being queued while the
            // task is still busy.
            timer.Period = Timeout.InfiniteTimeSpan;
            try
            {
                await task.ExecuteTask(stoppingToken);

                if (!task.SuppressInvocationLogs)
                {
                    _logger.LogDebug($"Main sequence completed at {DateTime.Now}");
                }
            }
            catch (Exception e)
            {
                // A failed run is only logged and the loop continues. An
                // OperationCanceledException thrown by the task at shutdown also lands here, after
                // which the loop condition sees the stop request.
                _logger.LogError(e, "ServiceTask ended with error");
            }
            finally
            {
                if (!task.SuppressInvocationLogs)
                {
                    _logger.LogDebug("Waiting for " + PeriodToString(period));
                }

                timer.Period = period;
            }
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // ToList starts every loop at once; Runner is not awaited individually.
            var tasks = _taskSpecifications.Select(task => Runner(task, stoppingToken)).ToList();
            // Returns as soon as any loop finishes. During shutdown, WhenAll waits for the rest
            // and rethrows their cancellation, which the catch below turns into an info log.
            await Task.WhenAny(tasks);

            if (stoppingToken.IsCancellationRequested)
            {
                await Task.WhenAll(tasks);
            }
            else
            {
                foreach (var t in tasks)
                {
                    // Exception is null for loops that are still running or finished without a
                    // fault.
                    _logger.LogError(t.Exception, $"Task result: {t.IsCompleted}");
                }

                Environment.Exit(1);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation(
                $"Working is stopping. Stop signal received: {stoppingToken.IsCancellationRequested}");
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ungraceful service shutdown.");
            Environment.Exit(1);
        }
    }

    private static string? PeriodToString(TimeSpan period)
    {
        // Any non-positive value, including InfiniteTimeSpan (-1 ms), prints as "<infinite>".
        return period <= TimeSpan.Zero ? "<infinite>" : period.ToString();
    }
}
