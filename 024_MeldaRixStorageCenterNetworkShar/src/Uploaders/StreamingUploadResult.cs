/*
 * Outcome of one UploadFiles call. Failed can only be set through the exception constructor, which
 * also rejects a null exception, so Exception is present whenever Status is Failed. UploadFiles
 * fills FileCount and ItemsUploaded only for Finish results.
 */
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;

public class StreamingUploadResult
{
    public StreamingUploadStatus Status { get; }

    public int FileCount { get; set;  }

    public List<ItemUpload>? ItemsUploaded { get; set; }
   
    public StreamingUpload? Job { get; set; }
        
    public StreamingUploadException? Exception { get; set; }

    public StreamingUploadResult(StreamingUploadStatus status, StreamingUpload job)
    {
        if (status == StreamingUploadStatus.Failed)
        {
            throw new ArgumentException("Exception must be specified for StreamingUploadStatus.Failed");
        }

        Status = status;
        Job = job;
    }

    public StreamingUploadResult(StreamingUploadException exception, StreamingUpload job)
    {
        Status = StreamingUploadStatus.Failed;
        Exception = exception ?? throw new ArgumentNullException(nameof(exception));
        Job = job;
    }
}
