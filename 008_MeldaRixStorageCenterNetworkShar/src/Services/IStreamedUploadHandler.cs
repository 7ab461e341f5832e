/*
 * Same shape as the standard upload handler, but it takes StreamingUploadParams; it returns the
 * file upload response asynchronously from the URI, files, byte count and body stream.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels;
using MeldaRix.StorageCenter.NetworkShareConnector.Models;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Services
{
    public interface IStreamedUploadHandler
    {
        Task<FileUploadResponse> HandleUploadData(System.Uri requestUri, StreamingUploadParams uploadParams, List<InputFile> files, int totalBytes, Stream inputStream);
    }
}
