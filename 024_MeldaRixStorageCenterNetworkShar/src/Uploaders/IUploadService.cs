/*
 * Declares upload handling: a synchronous batch upload, and an async step that overwrites a target
 * with a file already received for a resumable job.
 */
using MeldaRix.Api.Models;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders
{
    public interface IUploadService
    {
        UploadResult UploadFiles(UploadRequest uploadRequest);

        Task<string> OverwriteWithUploadedFile(
            string fileName, 
            UploadModels.ResumableUploadBase job,
            string localFile,
            string targetPath,
            string finalFilePath);
    }
}
