using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;

namespace MeldaRix.StorageCenter.FileDeleteService.Tasks
{
    /// <summary>
    /// Shortens long periods by a random amount so that servers sharing a schedule drift apart.
    /// </summary>
    public class FileDeleteQueueProducerTaskPeriodEvaluator : DefaultServiceTaskPeriodEvaluator
    {
        public override TimeSpan EvaluateTaskPeriod(ServiceTaskOptionsBase options)
        {
            if (options is not FileDeleteQueueProducerTaskOptions taskOptions || !options.IsEnabled)
            {
                // Disabled tasks and other option types fall back to the default period.
                return base.EvaluateTaskPeriod(options);
            }

            var taskPeriod = taskOptions.Period;
            // Periods of one hour or less are used exactly as configured.
            if (taskPeriod > TimeSpan.FromHours(1))
            {
                // if the configured run period is greater than 1 hour then subtract a random time from the period to stagger the runs between servers
                taskPeriod -= TimeSpan.FromMinutes(new Random().Next(20));
            }

            return taskPeriod;
        }
    }
}
