/*
 * Declares an asynchronous download from a URI to a local file path.
 */
using System;
using System.Threading.Tasks;

namespace EncryptionService.Services
{
    public interface IFileDownloaderService
    {
        Task DownloadFileAsync(Uri downloadUrl, string filePath);
    }
}
