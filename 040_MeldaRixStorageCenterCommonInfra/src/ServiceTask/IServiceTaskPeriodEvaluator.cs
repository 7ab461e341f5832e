/*
 * Turns a service task's options into the interval between its runs.
 */
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;

public interface IServiceTaskPeriodEvaluator
{
    TimeSpan EvaluateTaskPeriod(ServiceTaskOptionsBase options);
}
