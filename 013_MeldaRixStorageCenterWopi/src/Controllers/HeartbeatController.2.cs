/*
 * Health endpoint that sends a GET to a local WOPI files URL, through the on-premise proxy when
 * one is returned. A 401 reply shows the WOPI server is running, and the endpoint answers **OK**.
 * Any other status, including 200, falls through to a 500 "Unknown error". An exception gives a
 * 500 with that exception, unless its message reports a 401.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MeldaRix.Libraries;
using MeldaRix.StorageCenter.Wopi.Extensions;

namespace MeldaRix.StorageCenter.Wopi.Controllers
{
    [ApiController]
    public class HeartbeatController : ControllerBase
    {
        private const string SUCCESS = "**OK**";
        private const string HEARTBEAT_URL_TO_CALL = "http://localhost/WopiServer/wopi/files/123";

        [HttpGet]
        [Route("~/wopi/heartbeat.aspx")]
        [Route("~/wopiserver/wopi/heartbeat.aspx")]
        public async Task<IResult> GetStatus()
        {
            try
            {
                var handler = new HttpClientHandler();
                var proxyObject = MeldaRix.Libraries.StorageCenter.OnPremise.GetProxyObject();

                if (proxyObject != null)
                {
                    handler.Proxy = proxyObject;
                }

                var httpClient = new HttpClient(handler);
                var response = await httpClient.GetAsync(HEARTBEAT_URL_TO_CALL);
                // The request carries no access token, so a running server is expected to reject
                // it with 401.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return HttpContext.OkText(SUCCESS);
                }
            }
            catch (Exception exc)
            {
                // Handles a 401 that surfaces as exception text rather than as a status code.
                if (exc.Message.Contains("(401) Unauthorized."))
                {
                    return HttpContext.OkText(SUCCESS);
                }

                return HttpContext.InternalServerErrorJson(exc);
            }

            return HttpContext.InternalServerErrorJson(new ApplicationException("Unknown error"));
        }
    }
}
