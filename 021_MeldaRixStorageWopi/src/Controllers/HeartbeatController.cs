using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Results;
using MeldaRix.Libraries.StorageCenter;

namespace MeldaRix.Storage.Wopi.Controllers
{
    /// <summary>
    /// No credentials are needed, so monitoring can poll this without a session; the probe itself
    /// relies on getting rejected.
    /// </summary>
    [AllowAnonymous]
    public class HeartbeatController : ApiController
    {
        private const string SUCCESS = "**OK**";

        private const string
            /*below url will be used to make an api request so that a 401 error can be achieved.
             //This error check means the true url to MeldaRix is unknown */
            HEARTBEAT_URL_TO_CALL = "http://localhost/WopiServer/wopi/files/123";

        [HttpGet]
        [Route("wopi/heartbeat.aspx")]
        [Route("wopiserver/wopi/heartbeat.aspx")]
        public async Task<IHttpActionResult> GetStatus()
        {
            try
            {
                // The target id is arbitrary; only the status of the reply matters, not the
                // resource.
                var request = WebRequest.CreateHttp(HEARTBEAT_URL_TO_CALL);
                request.Method = "GET";
                // The proxy settings must match the real traffic path, or the probe could fail for
                // network reasons and report a false 500.
                Utils.SetSzcProxy(request);
                // GetResponseAsync throws on any non-2xx status, which is why the 401 check lives
                // in the catch block.
                var response = await request.GetResponseAsync();
            }
            catch (Exception ex)
            {
                /* A 401 is expected. This error check means that the api
                 endpoint is running, a request was made to MeldaRix, and the MeldaRix client has
                 contacted MeldaRix, but without the auth headers. The status code is compared, not
                 the message, which carries the server's reason phrase.*/
                if ((ex as WebException)?.Response is HttpWebResponse refused && refused.StatusCode == HttpStatusCode.Unauthorized)
                    return Ok(SUCCESS);

                /* if the first request attempt fails, don't make
                   a second request / attempt to query MeldaRix.
                   Return the original error */
                return InternalServerError(ex);
            }

            /* If the initial request somehow succeeded, that's very odd
               since no MeldaRix authentication header will be sent.
               At this point it's uncertain which url to query MeldaRix unauthenticated with*/
            return InternalServerError(new ApplicationException("Unknown error"));
        }
    }
}
