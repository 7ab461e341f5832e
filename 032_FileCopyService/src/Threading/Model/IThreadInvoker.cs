/*
 * Runs a unit of work and exposes the last exception it recorded.
 */
using System;

namespace FileCopyService.Threading.Model
{
    public interface IThreadInvoker
    {
        Exception GetLastException();

        void Execute();
    }
}
