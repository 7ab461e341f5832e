/*
 * Declares a single Process call with no input and no result.
 */
namespace MeldaRix.Libraries.ScanService
{
    public interface IQueueProcessor
    {
        void Process();
    }
}
