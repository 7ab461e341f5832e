/*
 * Progress callback taking the bytes done so far and the total byte count.
 */
namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.FileTransfer.Model;

public delegate void StatusHandler(long bytesDone, long bytesTotal);
