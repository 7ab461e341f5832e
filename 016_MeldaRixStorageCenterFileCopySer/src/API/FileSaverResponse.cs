/*
 * Result of FileSaver.SaveToDisk; the default ErrorCode of zero equals StatusCode.SUCCESS.
 */
namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.API;

  public class FileSaverResponse
  {
    public int ErrorCode { get; set; }
    public string ErrorMessage { get; set; }

    public FileSaverResponse()
    {
    }
  }
