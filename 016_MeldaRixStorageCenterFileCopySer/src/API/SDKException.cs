/*
 * Exception carrying the SDK's numeric error code. The message gets " (code N)." appended, e.g.
 * "Error on file.getex (code 5).".
 */
namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.API;

  internal class SDKException : Exception
  {
    public int ErrorCode { get; }

    public SDKException(string message, int errorCode) : base(message + " (code " + errorCode + ").")
    {
      ErrorCode = errorCode;
    }
  }
