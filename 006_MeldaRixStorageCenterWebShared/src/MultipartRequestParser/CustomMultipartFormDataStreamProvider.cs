/*
 * Multipart provider that saves each uploaded file under the name sent by the client instead of a
 * generated one.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;

namespace MeldaRix.StorageCenter.Web.Shared.MultipartRequestParser
{
    public sealed class CustomMultipartFormDataStreamProvider : MultipartFormDataStreamProvider
    {
        public CustomMultipartFormDataStreamProvider(string path) : base(path) { }

        public override string GetLocalFileName(System.Net.Http.Headers.HttpContentHeaders headers)
        {
            // Quotes are stripped from the Content-Disposition filename, and Path.GetFileName
            // keeps only its last segment, so "dir/a.txt" is saved as "a.txt".
            return Path.GetFileName(headers.ContentDisposition.FileName.Replace("\"", string.Empty));
        }
    }
}
