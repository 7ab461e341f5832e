/*
 * Declares a contract that returns file bytes from an HTTP request message, given a temporary
 * directory path.
 */
using System.Net.Http;

namespace MeldaRix.StorageCenter.Web.Shared.MultipartRequestParser;

public interface IRequestContentParser
{
    byte[] GetFileData(HttpRequestMessage request, string tempDir);
}
