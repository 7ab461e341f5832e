using MeldaRix.Api.Models;
using System.ComponentModel.DataAnnotations;


namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders
{
    /// <summary>
    /// Handles chunked uploads where a single request carries both file metadata and the chunk
    /// stream.
    /// </summary>
    public interface IStreamingUploadService
    {
        /// <summary>
        /// Process the StreamingUploadRequest.
        /// </summary>
        /// <param name="uploadRequest">Metadata and chunk stream for the file(s) to be uploaded.</param>
        /// <returns>The result from processing the upload(s).</returns>
        StreamingUploadResult UploadFiles(StreamingUploadRequest uploadRequest);
    }
}
