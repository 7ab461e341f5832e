/*
 * Processes one standard upload from the request URI, upload parameters, input files, total byte
 * count and body stream, producing a FileUploadResponse.
 */
using MeldaRix.StorageCenter.Connector.Web.Shared.Uploaders;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels;
using MeldaRix.StorageCenter.NetworkShareConnector.Models;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Services;

public interface IStandardUploadHandler
{
    Task<FileUploadResponse> HandleUploadData(Uri requestUri, UploadParams uploadParams, List<InputFile> files, int totalBytes, Stream inputStream);
}
