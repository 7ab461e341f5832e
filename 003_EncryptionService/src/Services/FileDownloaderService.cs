/*
 * Downloads a URL to a local file through an injected web-client wrapper, so tests can replace the
 * network call.
 */
using EncryptionService.Wrappers;
using System.Threading.Tasks;

namespace EncryptionService.Services
{
    public class FileDownloaderService : IFileDownloaderService
    {
        private readonly IWebClientWrapper _webClient;

        public FileDownloaderService(IWebClientWrapper webClient)
        {
            _webClient = webClient;
        }

        public async Task DownloadFileAsync(System.Uri downloadUrl, string filePath)
        {
            await _webClient.DownloadFileAsync(downloadUrl, filePath);
        }
    }
}
