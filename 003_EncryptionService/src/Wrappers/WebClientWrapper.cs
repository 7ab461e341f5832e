/*
 * Adapts WebClient to an awaitable interface, using the injected client or a new one.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Threading.Tasks;

namespace EncryptionService.Wrappers
{
    [ExcludeFromCodeCoverage]
    public class WebClientWrapper : IWebClientWrapper
    {
        private readonly WebClient _webClient;

        public WebClientWrapper(WebClient webClient = default)
        {
            // The default argument is null, so calling with no argument creates a fresh WebClient.
            _webClient = webClient ?? new WebClient();
        }

        public async Task DownloadFileAsync(System.Uri downloadUrl, string filePath)
        {
            // WebClient runs one operation at a time.
            await _webClient.DownloadFileTaskAsync(downloadUrl, filePath);
        }
    }
}
