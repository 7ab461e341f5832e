/*
 * Contract for pooled work that takes a queue item and returns a typed result from Execute.
 */
using static MeldaRix.Libraries.StorageCenter.QueueSvcHelpers;

namespace FileCopyService.Threading.Model
{
    public interface IMultiThreader<T> : IMultiThreaderBase
    {
        T Execute(SFQItem sfq);

        void StartInvokerPool(IMultiThreader< T > multiThreader, ThreadStartPauseOption pauseOption = null);
    }
}
