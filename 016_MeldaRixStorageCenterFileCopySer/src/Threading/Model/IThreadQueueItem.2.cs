/*
 * Disposable unit of queued work raising events when starting, progressing, completing or failing.
 */
using System;

namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading.Model
{
    public interface IThreadQueueItem : IDisposable
    {
        event EventHandler Starting;
        event EventHandler UpdateProgress;
        event EventHandler Completed;
        event EventHandler Error;

        void Execute();
    }
}
