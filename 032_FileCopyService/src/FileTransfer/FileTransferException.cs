/*
 * An exception that carries only a message, used for file transfer failures.
 */
using System;

namespace FileCopyService.FileTransfer
{
    class FileTransferException : Exception
    {
        public FileTransferException(string message) : base(message)
        {
        }
    }
}
