/*
 * Handles an upload request: from its URI, upload parameters, parsed input files, total byte count
 * and body stream, it asynchronously returns a file upload response.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using MeldaRix.StorageCenter.Connector.Web.Shared.Uploaders;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels;
using MeldaRix.StorageCenter.NetworkShareConnector.Models;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Services
{
    public interface IStandardUploadHandler
    {
        Task<FileUploadResponse> HandleUploadData(System.Uri requestUri, UploadParams uploadParams, List<InputFile> files, int totalBytes,
            Stream inputStream);
    }
}
