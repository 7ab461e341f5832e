/*
 * Turns task options into a run period: a disabled task gets an infinite period, which stops the
 * runner's timer, and an enabled task keeps its configured period. The method is virtual, so
 * derived evaluators can apply other rules.
 */
using System;
using System.Threading;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;

public class DefaultServiceTaskPeriodEvaluator : IServiceTaskPeriodEvaluator
{
    public virtual TimeSpan EvaluateTaskPeriod(ServiceTaskOptionsBase options)
    {
        if (!options.IsEnabled)
            return Timeout.InfiniteTimeSpan;
        return options.Period;
    }
}
