/*
 * Declares a contract that yields a TimeSpan delay for off-peak runs, with an optional flag.
 */
using System;
namespace MeldaRix.StorageCenter.FileDeleteService.Services
{
    public interface IDelayCalculator
    {
        TimeSpan GetDelayForOffPeakExecution(bool addRandomStartDelay = false);
    }
}
