/*
 * Declares setting a target URL, sending a GET through a given HttpClient with optional
 * parameters, and getting the proxy.
 */
using System.Net;
using System.Net.Http;

namespace MeldaRix.Libraries.StorageCenter
{
    public interface IProxyServiceHelpers
    {
        void SetUrl(string uri);
        HttpResponseMessage GetRequest(HttpClient client, string uriparams = null);
        IWebProxy GetProxyObject();
    }
}
