/*
 * Declares an asynchronous download from a URI to a file path, with the same signature as
 * IFileDownloaderService.
 */
using System;
using System.Threading.Tasks;

namespace EncryptionService.Wrappers
{
    public interface IWebClientWrapper
    {
        Task DownloadFileAsync(Uri downloadUrl, string filePath);
    }
}
