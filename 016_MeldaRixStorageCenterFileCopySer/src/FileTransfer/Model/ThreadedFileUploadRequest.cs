/*
 * Holds the settings for one threaded upload as plain fields and properties; HttpTimeout ignores
 * values of 1 or less and keeps the previous one, and NumberOfThreads stores anything below 1 as
 * 1.
 */
using MeldaRix.Libraries.Common;

namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.FileTransfer.Model;

public class ThreadedFileUploadRequest
{
    public int HttpTimeout
    {
        get => _httpTimeout;
        set
        {
            if (value > 1)
            {
                _httpTimeout = value;
            }
        }
    }
    /// <summary>
    /// Milliseconds; the default 600000 is ten minutes.
    /// </summary>
    private int _httpTimeout = 600000;

    public int NumberOfThreads
    {
        get => _numberOfThreads;
        set => _numberOfThreads = value > 1 ? value : 1;
    }
    private int _numberOfThreads = 4;

    public string FilePath;
    public int PartSize;
    public string FileName;
    public string ParentId;
    public string BatchId;
    public bool IsBatch;
    public bool Overwrite;
    public string AppUrl;
    public string AuthId;
    public string Tool;

    public StatusHandler StatusHandler;

    public ThreadedFileUploadRequest()
    {
        HttpTimeout = 600000;
    }
}
