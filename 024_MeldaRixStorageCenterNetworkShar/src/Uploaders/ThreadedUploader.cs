using FileAlreadyExistsException = MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.FileAlreadyExistsException;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;

using System.Text;
using System.Web;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;
#if NETFRAMEWORK
// On the old framework System.Web holds a class of this name too; the request wrapper meant is 006's.
using HttpContextWrapper = MeldaRix.StorageCenter.Web.Shared.HttpContextWrapper;
#endif

/// <summary>
/// Implements the Threaded <see cref="IUploader"/>.
/// </summary>
public class ThreadedUploader : Uploader
{
    private readonly IHttpContextWrapper _httpContext = new HttpContextWrapper();

    /// <summary>
    /// Initializes a new instance of the <see cref="ThreadedUploader"/> class.
    /// </summary>
    public ThreadedUploader()
        : base(UploadMethod.Threaded)
    {
    }

    /// <summary>
    /// Always builds a new record with zero bytes received. An empty batch id gets a fresh
    /// 10-character id; any other value, including null, is kept.
    /// </summary>
    private static ThreadedUpload GetResumeOrNewUpload(
        string filename,
        int numberOfUploadThreads,
        long fileSize,
        string batchID,
        string tool)
    {
        var tu = new ThreadedUpload {
            Filename = filename,
            FileSize = fileSize,
        };

        // Only the empty string is replaced here, because Configure has already turned null into a
        // full guid. The "n" format gives 32 hex digits with no hyphens, and the first 10 are
        // kept.
        tu.BatchId = batchID == string.Empty
            ? Guid.NewGuid().ToString("n").Substring(0, 10)
            : batchID;

        tu.BytesReceivedSoFar = 0;
        tu.NumberOfUploadThreads = numberOfUploadThreads;
        tu.Tool = tool;

        UploadLogic.SetFileNameAndStreamProperties(tu);

        return tu;
    }

    /// <inheritdoc/>
    public override bool OnPostConfigure()
    {
        var upload = GetResumeOrNewUpload(FileName, ThreadCount, FileSize, BatchId, Tool);

        // Correct path (ensure trailing backslash)
        if (!UploadPath.EndsWith("\\"))
        {
            UploadPath = UploadPath + "\\";
        }

        // The record is saved before it is registered in UploadList and before its UploadId is
        // copied to this uploader.
        upload.Save();

        // Add new streaming upload to list
        if (upload.FileSize != -1)
        {
            UploadList.AddStreamingUpload(upload.UploadId, upload.FileSize);
        }
        else
        {
            UploadList.AddStreamingUpload(upload.UploadId);
        }

        // Setup various URIs for receiving chunks of upload
        UploadId = upload.UploadId;
        var currentRequest = _httpContext.Request;

        // Both URIs always use https whatever the incoming scheme. The host and application path
        // are taken from the current request.
        var baseUri = "https://" + currentRequest.Url.Authority  +
                      currentRequest.ApplicationPath;

        var chunkUri = new StringBuilder();

        chunkUri.Append(baseUri + "/v3/ThreadedFile?uploadid=" + UploadId + "&batchid=" + HttpUtility.UrlEncode(upload.BatchId) + "&parentid=" + HttpUtility.UrlEncode(ParentId));

        chunkUri.AppendTool(HttpUtility.UrlEncode(Tool));
        chunkUri.AppendIsBatchLast(BatchId, IsBatchLast);
        chunkUri.AppendOverwrite(Overwrite);
        chunkUri.AppendIsRaw(IsRaw);
        chunkUri.AppendDetails(Details);
        chunkUri.AppendTitle(Title);

        var finishUri = new StringBuilder();

        // Unlike the chunk URI, the finish URI also carries the thread count and the original file
        // name, and its optional flags are appended inline.
        finishUri.Append(baseUri + "/v3/ThreadedFileFinish?uploadid=" + UploadId + "&batchid=" + HttpUtility.UrlEncode(upload.BatchId) + "&parentid=" + HttpUtility.UrlEncode(ParentId) + "&t=" + ThreadCount.ToString() + "&filename=" + HttpUtility.UrlEncode(FileName));

        finishUri.AppendTool(HttpUtility.UrlEncode(Tool));

        if (Overwrite)
        {
            finishUri.Append("&overwrite=true");
        }

        if (IsRaw)
        {
            finishUri.Append("&raw=1");
        }

        if (Details != null)
        {
            finishUri.Append("&details=" + HttpUtility.UrlEncode(Details));
        }

        if (!string.IsNullOrWhiteSpace(Title))
        {
            finishUri.Append("&title=" + HttpUtility.UrlEncode(Title));
        }

        // Files with a size of zero or less, including an unknown size of -1, send no filesize
        // parameter.
        if (!IsEmptyFile)
        {
            finishUri.AppendFormat("&filesize={0}", HttpUtility.UrlEncode(FileSize.ToString()));
        }

        ChunkUri = new Uri(chunkUri.ToString());
        FinishUri = new Uri(finishUri.ToString());
        return true;
    }
}
