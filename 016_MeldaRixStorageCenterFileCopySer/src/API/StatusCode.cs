/*
 * Numeric result codes for the file copy steps, grouped by tens: 20s for getFileEx, 30s for
 * GetById, 49 for the encryption key, 50s for download link, content stream, file stream and temp
 * directory, 60s for getFile, 70s for upload, and 80 for an invalid queue item.
 */
namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.API;

internal class StatusCode 
{
  public const int SUCCESS = 0;
  /// <summary>
  /// In the 20s, 30s, 60s and 70s, a last digit of 0 means a general exception, 1 an IOException, 2
  /// out of memory, 8 a platform failure and 9 any other failure.
  /// </summary>
  public const int ERROR_getFileEx_Exception = 20;
  public const int ERROR_getFileEx_IOException = 21;
  public const int ERROR_getFileEx_OutOfMemoryException = 22;
  public const int ERROR_getFileEx_Platform_Failure = 28;
  public const int ERROR_getFileEx_Other_Failure = 29;
  public const int ERROR_getFile_GetById_Exception = 30;
  public const int ERROR_getFile_GetById_IOException = 31;
  public const int ERROR_getFile_GetById_OutOfMemoryException = 32;
  public const int ERROR_getFile_GetById_Platform_Failure = 38;
  public const int ERROR_getFile_GetById_Other_Failure = 39;
  public const int ERROR_getFile_GetEncKey_Failure = 49;
  public const int ERROR_getFile_DownloadLink_Exception = 51;
  public const int ERROR_getFile_DownloadLink_Failure = 52;
  public const int ERROR_getFile_ContentStream_Exception = 53;
  public const int ERROR_getFile_ContentStream_Failure = 54;
  public const int ERROR_getFile_FileStream_Exception = 55;
  public const int ERROR_getFile_TempDirCreation_Failure = 57;
  public const int ERROR_getFile_Exception = 60;
  public const int ERROR_getFile_IOException = 61;
  public const int ERROR_getFile_Other_Failure = 69;
  public const int ERROR_Upload_Exception = 70;
  public const int ERROR_Upload_IOException = 71;
  public const int ERROR_Upload_Other_Failure = 79;
  /// <summary>
  /// Declared after the upload codes, but its value 68 sits in the getFile range.
  /// </summary>
  public const int ERROR_GET_FILE_Q_ITEM_MISSING = 68;
  public const int ERROR_InvalidQueueItem = 80;
}
