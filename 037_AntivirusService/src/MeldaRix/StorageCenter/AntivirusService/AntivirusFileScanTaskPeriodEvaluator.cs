using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;

namespace MeldaRix.StorageCenter.AntivirusService;

/// <summary>
/// Gives the scan task an infinite period, so it never runs, unless ICAP scanning is enabled or the
/// command-line scanner is chosen.
/// </summary>
public class AntivirusFileScanTaskPeriodEvaluator : DefaultServiceTaskPeriodEvaluator
{
    public override TimeSpan EvaluateTaskPeriod(ServiceTaskOptionsBase options)
    {
        // Options of any other type fall back to the default period rule.
        if (options is not AntivirusFileScanTaskOptions antivirusFileScanOptions)
        {
            return base.EvaluateTaskPeriod(options);
        }
        
        // only run the task if IcapAntivirus is enabled or if we are using the command line scanner
        var runTask = antivirusFileScanOptions.IsEnabled || antivirusFileScanOptions.UseCommandLineScanner;

        return !runTask
            ? Timeout.InfiniteTimeSpan
            : options.Period;
    }
}
