/*
 * Reads and saves the cloud storage uploader service settings through the configuration service,
 * behind ConfigServiceAuthentication. The GET refreshes cached configuration with
 * UpdateConfigUtils.UpdateConfig and only then reads the values. PUT and POST take a JSON string
 * body, deserialize it and pass it to the service to store, turning its boolean result into status
 * 200 or 500. Both routes exist at the bare controller path and at a named sub-route.
 */
using Microsoft.AspNetCore.Mvc;
using MeldaRix.Libraries.Common;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Web.Configuration.Infrastructure;
using MeldaRix.StorageCenter.Web.Configuration.Utils;
using System;
using System.Net;
using System.Net.Http;
using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.Web.Configuration.Controllers.Api
{
    [ConfigServiceAuthentication]
    [Route("api/[controller]")]
    public class CloudStorageUploaderConfigController : ControllerBase
    {
        private readonly IConfigurationService _configurationService;
        private readonly ILogger<CloudStorageUploaderConfigController> _logger;

        public CloudStorageUploaderConfigController(IConfigurationService configurationService, ILogger<CloudStorageUploaderConfigController> logger)
        {
            _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        // GET api/[controller]
        // GET api/[controller]/GetCloudStorageUploaderServiceConfig
        [HttpGet]
        [HttpGet("GetCloudStorageUploaderServiceConfig")]
        public CloudStorageUploaderConfig GetCloudStorageUploaderServiceConfig()
        {
            // Starts as null and is replaced only by a successful read, so every failure path
            // returns null through the single return at the end.
            CloudStorageUploaderConfig csuploaderConfig = null;
            bool updateConfig = UpdateConfigUtils.UpdateConfig(_configurationService);
            // When the refresh fails, the registry is not read at all and the null initial value
            // is returned.
            if (updateConfig)
            {
                try
                {
                    csuploaderConfig = _configurationService.GetCloudStorageUploaderSvcConfigValuesFromRegistry();
                }
                catch (Exception ex)
                {
                    // An exception here leaves the result null and is logged rather than rethrown.
                    _logger.LogError(ex, "GetCloudStorageUploaderServiceConfig Exception");
                }
            }
            else
            {
                _logger.LogError("GetCloudStorageUploaderServiceConfig - UpdateConfig returned false");
            }

            return csuploaderConfig;
        }

        // PUT/POST: api/[controller]
        // PUT/POST: api/[controller]/UpdateCloudStorageUploaderServiceConfig
        [HttpPut]
        [HttpPost]
        [HttpPut("UpdateCloudStorageUploaderServiceConfig")]
        [HttpPost("UpdateCloudStorageUploaderServiceConfig")]
        public HttpResponseMessage UpdateCloudStorageUploaderServiceConfig([FromBody]string value)
        {
            try
            {
                // Parsing happens inside the try, so a malformed body is logged and reported as
                // 500, like a failed save.
                var csuConfig = SafeJsonConverter.Deserialize<CloudStorageUploaderConfig>(value);

                // No validator. Assuming well-formed data is passed and will just save it
                bool success = _configurationService.SetCloudStorageUploaderServiceConfigValuesInRegistry(csuConfig);
                if (success)
                {
                    return new HttpResponseMessage(HttpStatusCode.OK);
                }
                else
                {
                    // A false save result is logged before returning 500, so the log can tell it
                    // apart from an exception.
                    _logger.LogError("UpdateCloudStorageUploaderServiceConfig - saving returned False");
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "UpdateCloudStorageUploaderServiceConfig Exception");
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }
        }
    }
}
