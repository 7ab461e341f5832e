/*
 * Answers a GET on the site root with a fixed HTML page and status 200, independent of the request
 * or any state.
 */
using System;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.Common;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.Web.Shared;


namespace MeldaRix.StorageCenter.NetworkShareConnector.Controllers
{
    [ApiController]
    public class HomeController
    {
        [HttpGet]
        [Route("~/")]
        public IResult Index()
        {
            return ApiResult.Html("<html><body>CifsConnector</body></html>", StatusCodes.Status200OK);
        }
    }
}
