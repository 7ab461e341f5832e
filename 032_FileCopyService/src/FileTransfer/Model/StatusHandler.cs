/*
 * Progress callback that receives bytes transferred so far and total bytes.
 */
namespace FileCopyService.FileTransfer.Model
{
    public delegate void StatusHandler( long bytesDone, long bytesTotal );
}
