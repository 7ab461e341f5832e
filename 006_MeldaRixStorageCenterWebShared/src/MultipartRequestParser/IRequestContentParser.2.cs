/*
 * Declares pulling file bytes from an HttpRequestMessage, given a temporary directory.
 */
using System.Net.Http;

namespace MeldaRix.StorageCenter.Web.Shared.MultipartRequestParser
{
    public interface IRequestContentParser
    {
        byte[] GetFileData(HttpRequestMessage request, string tempDir);
    }
}
