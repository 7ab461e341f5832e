/*
 * Wraps the SDK file API. GetById fetches file metadata, and GetContentStream turns a file ID into
 * an open download stream by asking for a download link and following it with address and redirect
 * checks. GetContentStream doesn't throw for these steps: it reports failures through errorCode
 * and errorMsg and returns null.
 */
using MeldaRix.Libraries.Common.Models;

namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.API;

  public class FileService
  {
    private readonly ILogger<FileService> _logger;

    public FileService(ILogger<FileService> logger)
    {
      _logger = logger;
    }

    public Stream GetContentStream(SFContext context, MeldaRixApiV1File file, out int errorCode, out string errorMsg)
    {
      var parameters = new Dictionary<string, string> { { "id", file.Id } };

      string downloadUri = null;
      errorCode = StatusCode.SUCCESS;
      errorMsg = string.Empty;

      try
      {
        // Any failure here, including an SDKException, maps to code 51; a null link maps to code
        // 52.
        downloadUri = RestApiV1Client.GetSDKResponse<string>(context, "file", "download", parameters);
      }
      catch (Exception ex)
      {
        errorCode = StatusCode.ERROR_getFile_DownloadLink_Exception; // downloadLink excpeiton
        errorMsg = $"File.GetContentStream: Caught {ex.GetType().Name} while trying to get download link for item {file.Id}.";
        return null;
      }

      if (downloadUri == null)
      {
        errorCode = StatusCode.ERROR_getFile_DownloadLink_Failure;
        errorMsg = "File.GetContentStream: Failed to get download link for item " + file.Id + ".";
        return null;
      }

      Stream fileContentStream = null;

      try
      {
        // The link and each redirect hop must pass ValidateTransferUri, which checks the URI form
        // and the resolved addresses but not the host's domain. The caller owns the returned
        // stream.
        fileContentStream = FileCopyRequestPolicy.GetFollowingValidatedRedirects(
          FileCopyRequestPolicy.ValidateTransferUri(downloadUri), FileCopyRequestPolicy.ValidateTransferUri).GetResponseStream();
      }
      catch (Exception ex)
      {
        errorCode = StatusCode.ERROR_getFile_ContentStream_Exception; // contentStream excpeiton
        // Only the safe error text and the scheme plus host go into the message, keeping the
        // link's path and query out.
        errorMsg = $"File.GetContentStream: Caught {FileCopyRequestPolicy.GetSafeError(ex)} while trying to get ContentStream for item {file.Id}. Host: {FileCopyRequestPolicy.GetSafeHost(downloadUri)}";
        return null;
      }

      if (fileContentStream == null)
      {
        errorCode = StatusCode.ERROR_getFile_ContentStream_Failure;
        errorMsg = "File.GetContentStream: Failed to get ContentStream for item " + file.Id + ". Host: " + FileCopyRequestPolicy.GetSafeHost(downloadUri);
        return null;
      }

      return fileContentStream;
    }

    public MeldaRixApiV1File GetById(SFContext context, string id, bool includeDeleted)
    {
      var parameters = new Dictionary<string, string> { { "id", id } };

      if (includeDeleted)
      {
        // includeDeleted is sent only when true.
        parameters.Add("includeDeleted", "true");
      }

      return RestApiV1Client.GetSDKResponse<MeldaRixApiV1File>(context, "file", "getex", parameters);
    }
  }
