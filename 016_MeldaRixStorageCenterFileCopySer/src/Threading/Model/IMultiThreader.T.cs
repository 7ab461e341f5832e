/*
 * Threader contract whose Execute handles one queue item and returns a T, with the thread queue
 * members inherited from IMultiThreaderBase.
 */
using MeldaRix.Libraries.StorageCenter;

namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading.Model;

public interface IMultiThreader<T> : IMultiThreaderBase
{
  T Execute(QueueSvcHelpers.SFQItem sfq);
  void StartInvokerPool(IMultiThreader<T> multiThreader, ThreadStartPauseOption? pauseOption = null);
}
