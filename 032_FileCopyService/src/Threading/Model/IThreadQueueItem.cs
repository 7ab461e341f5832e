/*
 * Disposable queued work item that runs through Execute and raises start, progress, completion and
 * error events.
 */
using System;

namespace FileCopyService.Threading.Model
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
