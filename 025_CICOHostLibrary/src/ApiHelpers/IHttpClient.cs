/*
 * Reduces HTTP use to GET and POST by URI, returning the raw HttpResponseMessage.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace CICOHostLibrary.ApiHelpers
{
    public interface IHttpClient
    {
        Task<HttpResponseMessage> GetAsync(Uri requestUri);
        Task<HttpResponseMessage> PostAsync(Uri requestUri, HttpContent content);
    }
}
