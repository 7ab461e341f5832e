/*
 * Declares a contract taking a path, a FileDeleteMode, a duration and an optional quiet flag.
 */
using System;
namespace MeldaRix.StorageCenter.FileDeleteService.Services
{
    public interface IDeleteProcessor
    {
        void ProcessDeletion(string path, FileDeleteMode mode, TimeSpan duration, bool quiet = false);
    }
}
