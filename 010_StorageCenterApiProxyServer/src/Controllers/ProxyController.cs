/*
 * Forwards incoming Web API calls to the backend processor. The generic handler passes GET, POST,
 * PATCH and DELETE requests straight to ProxyAsync. Folder creation first checks for a same-named
 * folder under the parent, and only then forwards the request along with the bound folder.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MeldaRix.Api.Models;
using MeldaRix.Libraries;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;


namespace StorageCenter.Api.Proxy.Server.Controllers
{
    [CustomAuthorize]
    [SetSessionCookie]
    public class ProxyController : ApiController
    {
        private readonly ProxyBackendProcessing _proxyBackendProcessing;    
        public ProxyController()
        {
            // Both handlers go through the instance returned by
            // ProxyBackendProcessing.GetInstance.
            _proxyBackendProcessing = ProxyBackendProcessing.GetInstance();
        }

        [AcceptVerbs("GET", "POST", "PATCH", "DELETE")]
        public async Task<HttpResponseMessage> GenericProxyHandlerAsync()
        {
            return await _proxyBackendProcessing.ProxyAsync(Request);
        }

        /// <summary>
        /// Special handler for creating a folder
        /// </summary>
        /// <param name="parentid">The parent folder id that we are creating the folder in</param>
        /// <param name="folder">The folder object we are expecting</param>
        /// <returns></returns>
        [HttpPost]
        public async Task<HttpResponseMessage> CreateFolderAsync(string parentid, [FromBody]Folder folder)
        {
            // A duplicate name is rejected locally with 409 Conflict, so the request never reaches
            // the backend.
            if (await RequestPreprocessor.FolderExistsAsync(parentid, folder))
            {
                throw new ODataException(HttpStatusCode.Conflict, "A folder with this name already exists.");
            }
            return await _proxyBackendProcessing.ProxyAsync(Request, folder);
        }
    }
}
