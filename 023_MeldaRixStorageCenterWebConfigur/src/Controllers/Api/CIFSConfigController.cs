/*
 * Exposes the CIFS configuration over HTTP behind ConfigServiceAuthentication. A GET first
 * refreshes cached configuration through UpdateConfigUtils.UpdateConfig and then returns the
 * configuration held in options. PUT or POST parse a JSON string body and hand it to the
 * configuration service to save. Each action answers both at the bare controller route and at a
 * named sub-route.
 */
using Microsoft.AspNetCore.Mvc;
using MeldaRix.Libraries.Common;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Web.Configuration.Infrastructure;
using MeldaRix.StorageCenter.Web.Configuration.Utils;
using System.Net;
using System.Net.Http;
using System;
using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.Web.Configuration.Controllers.Api
{
    [ConfigServiceAuthentication]
    [Route("api/[controller]")]
    public class CIFSConfigController : ControllerBase
    {
        private readonly IConfigurationService _configurationService;
        private readonly ILogger<CIFSConfigController> _logger;

        public CIFSConfigController(IConfigurationService configurationService, ILogger<CIFSConfigController> logger)
        {
            _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        // GET api/[controller]
        // GET api/[controller]/GetCIFSConfig
        [HttpGet]
        [HttpGet("GetCIFSConfig")]
        public CIFSConfig GetCIFSConfig()
        {
            // The refresh must succeed before the read. When it returns false, the method logs at
            // information level and falls through to return null, so a caller cannot tell a failed
            // refresh from a failed read.
            if (UpdateConfigUtils.UpdateConfig(_configurationService))
            {
                try
                {
                    return _configurationService.GetCifsConfigFromOptions();
                }
                catch (Exception ex)
                {
                    // A failure while reading is logged with its exception and also yields null
                    // instead of propagating.
                    _logger.LogError(ex, "CIFSConfigController.GetCIFSConfig Exception");
                    return null;
                }
            }
            else
            {
                _logger.LogInformation("CIFSConfigController.GetCIFSConfig UpdateConfig returned false");
            }

            return null;
        }

        // PUT/POST api/[controller]
        // PUT/POST api/[controller]/UpdateCIFSConfig
        [HttpPut]
        [HttpPost]
        [HttpPut("UpdateCIFSConfig")]
        [HttpPost("UpdateCIFSConfig")]
        public HttpResponseMessage UpdateCIFSConfig([FromBody]string value)
        {
            try
            {
                // The body arrives as a JSON string rather than an object bound by the framework,
                // and any parse error lands in the catch below.
                var cifsConfig = SafeJsonConverter.Deserialize<CIFSConfig>(value);

                // No validator. Assuming well-formed data is passed and will just save it

                if (_configurationService.SetCifsConfigUsingOptions(cifsConfig))
                {
                    return new HttpResponseMessage(HttpStatusCode.OK);
                }
                else
                {
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError);
                }
            }
            catch (Exception)
            {
                // Exceptions from parsing or saving map to status 500, the same as a false save
                // result, and are not logged here.
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }
        }

    }
}
