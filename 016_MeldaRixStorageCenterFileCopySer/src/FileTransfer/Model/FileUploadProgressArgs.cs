/*
 * Carries one progress report's byte delta, negative when a failed attempt is undone.
 */
using System;

namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.FileTransfer.Model;

public class FileUploadProgressArgs : EventArgs
{
    public long BytesUploaded;
}
