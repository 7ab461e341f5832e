/*
 * Serves a heartbeat on two routes by calling a fixed local WOPI file URL, through the on-premise
 * proxy when one is configured. A 401 from that call, whether returned as a status or reported in
 * an exception message, counts as healthy and returns OK text. Any other exception, or any other
 * status, yields a 500 JSON error.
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
                var clientHandler = new HttpClientHandler();
                var proxyObject = Libraries.StorageCenter.OnPremise.GetProxyObject();
                if (proxyObject != null)
                {
                    clientHandler.Proxy = proxyObject;
                }
                var client = new HttpClient(clientHandler);
                var response = await client.GetAsync(HEARTBEAT_URL_TO_CALL);
                // A file request without a token that is answered with 401 shows the WOPI endpoint
                // is up and checking access.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return HttpContext.OkText(SUCCESS);
                }
            }
            catch (Exception err)
            {
                // Recognizes a 401 by this text within the exception message.
                if (err.Message.Contains("(401) Unauthorized."))
                {
                    return HttpContext.OkText(SUCCESS);
                }
                return HttpContext.InternalServerErrorJson(err);
            }

            return HttpContext.InternalServerErrorJson(new ApplicationException("Unknown error"));
        }
    }
}
