/*
 * Returned by UploadService.UploadFiles; a FileAlreadyExists result sets only Status, leaving
 * FileCount at zero and the collections null.
 */
namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;

using System.Collections;
using MeldaRix.Libraries.RemoteStorage;

public class UploadResult
{
    public UploadStatus Status { get; }

    public int FileCount { get; set; }

    public List<ItemUpload> ItemsUploaded { get; set; }

    public Hashtable Files { get; set; }

    public UploadResult(UploadStatus status)
    {
        Status = status;
    }
}
