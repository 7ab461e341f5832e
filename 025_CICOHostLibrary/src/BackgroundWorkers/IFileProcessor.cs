/*
 * Contract for the folder refresh worker: enqueue or directly run a refresh of a folder's lock
 * info, drain queued folders in a loop, and stop.
 */
using System.Net.Http;
using System.Threading.Tasks;
using CICOHostLibrary.ApiHelpers;
using CICOHostLibrary.PersistenceManager;

namespace CICOHostLibrary.BackgroundWorkers
{
    public interface IFileProcessor
    {
        Task<bool> ProcessRefreshAsync(string parentFolderPath);
        bool ProcessRefresh(string parentFolderPath);
        bool EnqueueRefreshQueue(string parentFolderPath);
        void ProcessRefreshQueue();
        void StopProcessing();
    }
}
