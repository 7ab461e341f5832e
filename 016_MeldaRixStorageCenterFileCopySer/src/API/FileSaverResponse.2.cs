/*
 * Result of SaveToDisk: ErrorCode 0 with a null message means success.
 */
namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.API
{
    public class FileSaverResponse
    {
        public int ErrorCode { get; set; }
        public string? ErrorMessage { get; set; }

        public FileSaverResponse()
        { }
    } 
}
