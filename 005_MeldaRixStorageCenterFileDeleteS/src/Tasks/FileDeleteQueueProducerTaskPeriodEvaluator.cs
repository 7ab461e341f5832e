using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;

namespace MeldaRix.StorageCenter.FileDeleteService.Tasks;

/// <summary>
/// Jitters the producer task's period by up to 20 minutes on tasks that run
/// less often than once an hour, so producers across nodes don't all start
/// at identical instants.
/// </summary>
public class FileDeleteQueueProducerTaskPeriodEvaluator : DefaultServiceTaskPeriodEvaluator
{
    /// <inheritdoc />
    public override TimeSpan EvaluateTaskPeriod(ServiceTaskOptionsBase options)
    {
        // Disabled tasks and other option types keep the default period.
        if (options is not FileDeleteQueueProducerTaskOptions taskOptions || !options.IsEnabled)
        {
            return base.EvaluateTaskPeriod(options);
        }

        var periodCandidate = taskOptions.Period;

        // Next(20) removes 0 to 19 minutes, so 24 hours becomes 23:41 to 24:00. A period of
        // exactly one hour is left unchanged.
        if (periodCandidate > TimeSpan.FromHours(1))
        {
            periodCandidate -= TimeSpan.FromMinutes(new Random().Next(20));
        }

        return periodCandidate;
    }
}
