/*
 * Mutable per-file state for a download: the highest byte allowed in the current file, the bytes
 * still to skip, the remaining count, and a key that starts as null.
 */
namespace MeldaRix.StorageCenter.BusinessLogic.Models.Download;

public class DownloadFileState
{
    public long MaxByteInCurrentFile { get; set; }
    public long BytesToSeek { get; set; }
    public byte[] EncryptionKey { get; set; }
    public long Remaining { get; set; }

    public DownloadFileState(long maxByteInCurrentFile)
    {
        MaxByteInCurrentFile = maxByteInCurrentFile;
        BytesToSeek = 0;
        EncryptionKey = null;
    }
}
