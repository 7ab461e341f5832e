/*
 * Declares checks that each report whether one kind of request parameter, such as an upload id,
 * bucket name or base path, is acceptable. SanitizeFileName returns a cleaned file name instead of
 * a verdict.
 */
namespace MeldaRix.Libraries.Filters
{
    public interface IInputParameterValidator
    {
        bool IsUploadIdValid(string uploadId);
        bool IsDownloadIdValid(string downloadId);
        bool IsRefreshUrlValid(string refreshUrl);
        bool IsAccountIdValid(string accountId);
        bool IsBucketNameValid(string bucketName);
        bool IsFileIdValid(string fileId);
        bool IsFileNameValid(string fileName);
        bool IsQueueIdValid(string queueId);
        bool IsItemIdValid(string itemId);
        bool IsFilePathSourceValid(string filePathSource);
        bool IsDestinationLocationSubdirectoryValid(string destinationLocationSubdirectory);
        bool IsBasePathValid(string basePath);
        string SanitizeFileName(string filename);
    }
}
