/*
 * Event arguments carrying a byte count; upload parts also send negative counts to take back
 * progress.
 */
using System;

namespace FileCopyService.FileTransfer.Model
{
    public class FileUploadProgressArgs : EventArgs
    {
        public long BytesUploaded;
    }
}
