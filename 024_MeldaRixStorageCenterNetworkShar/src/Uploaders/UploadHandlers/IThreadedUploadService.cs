/*
 * Declares HTTP handling for upload data, answered synchronously, and for the upload finish
 * request, answered asynchronously.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadHandlers
{
    public interface IThreadedUploadService
    {
        HttpResponseMessage HandleUploadData(HttpRequestMessage request);

        Task<HttpResponseMessage> HandleUploadFinish(HttpRequestMessage request);
    }
}
