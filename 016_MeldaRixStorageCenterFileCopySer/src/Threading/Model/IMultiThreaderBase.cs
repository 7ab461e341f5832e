/*
 * Members shared by both threader contracts: queue operations for IThreadQueueItem work, item
 * completion and exception callbacks, the active item list, waiting, exception checks and
 * shutdown.
 */
namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading.Model;

public interface IMultiThreaderBase
{
  void EnqueueThreadQueueItem(IThreadQueueItem threadQueueItem);
  int GetThreadQueueCount();
  IThreadQueueItem DequeueThreadQueueItem();
  void ClearThreadQueue();
  void ThreadQueueItemComplete(IThreadQueueItem item);
  void ThreadQueueItemException();
  List<IThreadQueueItem> GetActiveThreadQueueItems();
  void WaitTillAllThreadsComplete();
  void CheckForLastException(IThreadInvoker invoker);
  void Shutdown();
}
