/*
 * Same upload contract as the standard handler, except that it takes StreamingUploadParams, with
 * the same URI, file list, byte total and body stream.
 */
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels;
using MeldaRix.StorageCenter.NetworkShareConnector.Models;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Services;

public interface IStreamedUploadHandler
{
    Task<FileUploadResponse> HandleUploadData(Uri requestUri, StreamingUploadParams uploadParams,
        List<InputFile> files, int totalBytes, Stream inputStream);
}
