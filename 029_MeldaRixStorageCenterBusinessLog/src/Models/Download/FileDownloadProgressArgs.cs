/*
 * Event data for download progress; BytesRemaining is FileSize minus BytesDownloaded, so 100 and
 * 30 give 70.
 */
using System;

namespace MeldaRix.StorageCenter.BusinessLogic.Models.Download;

public class FileDownloadProgressArgs : EventArgs
{
    public long BytesDownloaded { get; set; }
    public long FileSize { get; set; }

    public long BytesRemaining => FileSize - BytesDownloaded;
}
