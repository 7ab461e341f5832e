/*
 * Runs work and exposes the last exception it recorded.
 */
using System;

namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading.Model
{
    public interface IThreadInvoker
    {
        Exception GetLastException();
        void Execute();
    }
}
