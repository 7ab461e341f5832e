/*
 * Declares the file-lock events published for an item path: create carries the lock info, while
 * delete and discard identify the file by path and request URI alone.
 */
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;
using System;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico
{
    /// <summary>
    /// Publishes Filelock events
    /// </summary>
    public interface ICicoEventHandler
    {
        Task FileLockCreateEvent(string path, LockedFileInfo lockedFileInfo, Uri requestUri);
        Task FileLockDeleteEvent(string path, Uri requestUri);
        Task FileLockDiscardEvent(string path, Uri requestUri);
    }
}
