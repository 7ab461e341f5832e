/*
 * Disposable unit of work run through Execute, with events for starting, progress updates,
 * completion and errors.
 */
namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading.Model;

public interface IThreadQueueItem : IDisposable
{
  event EventHandler Starting;
  event EventHandler UpdateProgress;
  event EventHandler Completed;
  event EventHandler Error;

  void Execute();
}
