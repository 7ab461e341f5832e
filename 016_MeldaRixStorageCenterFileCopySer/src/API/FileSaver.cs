/*
 * Writes a downloaded stream to a local file, optionally through an encrypting wrapper, after
 * confirming with the queue service that the item still exists. The byte count is then stored on
 * the server's copy of the queue item. This progress update is best effort: its failures are
 * logged and never fail the save.
 */
using System.Diagnostics;
using MeldaRix.Libraries.StorageCenter;
using StorageCenter.EncryptionLibrary.Model;

namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.API;

  public class FileSaver
  {
    private readonly ILogger<FileSaver> _logger;

    public FileSaver(ILogger<FileSaver> logger)
    {
      _logger = logger;
    }

    /// <summary>
    ///   Copies the "input" stream to the specified "outputFileStream". If encryption is enabled the bytes are written
    ///   through an encrypting stream wrapped around outputFileStream; otherwise they are written to outputFileStream directly.
    /// </summary>
    public FileSaverResponse SaveToDisk(FileStream outputFileStream, Stream inputStream, byte[] encryptionKeyBytes, bool isEncryptionDisabled, MeldaRix.Libraries.StorageCenter.QueueSvcHelpers.SFQItem localDiskQueueItem, string fileId)
    {
      var buffer = new byte[1024 * 1024]; // copy in 1MB increments
      long totalBytesWritten = 0;

      // With encryption disabled, stream is null and bytes go straight to outputFileStream. The
      // wrapper is disposed when this block ends, including on the early return.
      using (var stream = isEncryptionDisabled ? null : global::StorageCenter.Libraries.Encryption.GetDefaultEncryptionStream(outputFileStream, encryptionKeyBytes, CryptoStreamMode.Write))
      {
        var outputStream = stream ?? outputFileStream;
        // The item is re-read from the queue service before any bytes are copied; states holds the
        // raw status text checked next.
        var refreshedFromServer = QueueSvcHelpers.GetValuesFromJSON(QueueSvcHelpers.sendQSvcRequest("getQItem", FileCopyTask.QueueServiceId, localDiskQueueItem), "getQItem", null, out string states) as MeldaRix.Libraries.StorageCenter.QueueSvcHelpers.SFQItem;

        var refreshHelperFailureString = "Item " + localDiskQueueItem.QItemID + " not found";
        // A not-found message for this QItemID ends the save with code 68 before any input is
        // copied.
        if (states.Contains(refreshHelperFailureString))
        {
          return new FileSaverResponse
          {
            ErrorCode = StatusCode.ERROR_GET_FILE_Q_ITEM_MISSING,
            ErrorMessage = $"CopyFile.SaveToDisk: Queue item not found. QItemID: {localDiskQueueItem.QItemID}, File ID: {fileId}",
          };
        }

        var sw = new Stopwatch();
        sw.Start();

        int bytesRead;
        // Copies until Read returns 0. totalBytesWritten counts the plaintext bytes given to
        // outputStream, which may differ from the size on disk when encrypting.
        while ((bytesRead = inputStream.Read(buffer, 0, buffer.Length)) > 0)
        {
          outputStream.Write(buffer, 0, bytesRead);
          totalBytesWritten += bytesRead;
        }

        sw.Stop();
        // Stores the total as the uploadedsize blob entry on the server's copy of the item.
        TryUpdateQueueData(refreshedFromServer, totalBytesWritten);

        _logger.LogDebug($"SaveToDisk: QItemID: {localDiskQueueItem.QItemID}, File ID: {fileId},  File Size: {totalBytesWritten}, write time = {sw.ElapsedMilliseconds} ms");
      }

      return new FileSaverResponse();
    }

    /// <summary>
    /// A null item means there is nothing to report. Any exception is logged with only its type and
    /// codes, then swallowed.
    /// </summary>
    public void TryUpdateQueueData(QueueSvcHelpers.SFQItem? localDiskQitemRetrievedFromServer, long bytesUploaded)
    {
      try
      {
        if (localDiskQitemRetrievedFromServer != null)
        {
          localDiskQitemRetrievedFromServer.AddToItemBlob("uploadedsize", bytesUploaded.ToString());
          QueueSvcHelpers.sendQSvcRequest("updateQItem", FileCopyTask.QueueServiceId, localDiskQitemRetrievedFromServer);
        }
      }
      catch (Exception ex)
      {
        _logger.LogError("CopyFile.SaveToDisk::Ignoring exception used for progress reporting: {Error} {StackTrace}", FileCopyRequestPolicy.GetSafeError(ex), ex.StackTrace);
      }
    }
  }
