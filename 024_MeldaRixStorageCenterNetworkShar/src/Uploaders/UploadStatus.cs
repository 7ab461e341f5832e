/*
 * Outcome of an upload: success, or the file already existed.
 */
namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders
{
    public enum UploadStatus
    {
        Success,
        FileAlreadyExists
    }
}
