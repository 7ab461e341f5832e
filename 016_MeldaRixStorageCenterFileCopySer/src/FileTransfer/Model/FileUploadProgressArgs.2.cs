/*
 * Signed byte delta for progress; negative values undo bytes counted by a failed chunk attempt.
 */
using System;

namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.FileTransfer.Model
{
    public class FileUploadProgressArgs : EventArgs
    {
        public long BytesUploaded;
    }
}
