/*
 * Carries a StreamingUploadErrorCode and optional detail text. The base Exception message is left
 * at its default, so handlers read ErrorCode and ErrorDetails instead.
 */
namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;

public class StreamingUploadException : Exception
{
    public StreamingUploadErrorCode ErrorCode { get; }
        
    public string? ErrorDetails { get; set; }
        
    public StreamingUploadException(StreamingUploadErrorCode errorCode, string? errorDetails = null) 
    {
        ErrorCode = errorCode;
        ErrorDetails = errorDetails;
    }
}
