/*
 * Exposes the Storage Center configuration over HTTP. A read returns the values that the
 * configuration service fetches from the registry, but only after UpdateConfigUtils.UpdateConfig
 * returns true, and it yields null otherwise or when the fetch throws. A write parses the JSON
 * body into a StorageCenterConfig and asks the service to store it, mapping true to OK and false
 * or any exception to InternalServerError.
 */
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.Logging;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services;
using MeldaRix.StorageCenter.Web.Configuration.Infrastructure;
using MeldaRix.StorageCenter.Web.Configuration.Utils;
using System;
using System.Net;
using System.Net.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.Web.Configuration.Controllers.Api
{
    [ConfigServiceAuthentication]
    [Route("api/[controller]")]
    public class StorageCenterConfigController : ControllerBase
    {
        private readonly IConfigurationService _configurationService;
        private readonly ILogger<StorageCenterConfigController> _logger;

        /// <summary>
        /// A null argument throws ArgumentNullException, so the controller is never built without
        /// its service and logger.
        /// </summary>
        public StorageCenterConfigController(IConfigurationService configurationService, ILogger<StorageCenterConfigController> logger)
        {
            _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        #region StorageCenterConfig

        /// <summary>
        /// A GET on api/StorageCenterConfig or on api/StorageCenterConfig/GetSCConfig reaches this
        /// action.
        /// </summary>
        [HttpGet]
        [HttpGet(nameof(GetSCConfig))]
        public StorageCenterConfig GetSCConfig()
        {
            if (UpdateConfigUtils.UpdateConfig(_configurationService))
            {
                try
                {
                    return _configurationService.GetSCConfigValuesFromRegistry();
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "GetSCConfig Exception");
                }
            }
            else
            {
                _logger.LogError("GetSCConfig UpdateConfig returned false");
            }
            // Returned after a false UpdateConfig or a caught exception, each of which has been
            // logged. ASP.NET Core's default formatters send null as 204 No Content.
            return null;
        }

        [HttpPut]
        [HttpPost]
        [HttpPut(nameof(UpdateSCConfig))]
        [HttpPost(nameof(UpdateSCConfig))]
        public HttpResponseMessage UpdateSCConfig([FromBody] string value)
        {
            try
            {
                StorageCenterConfig scConfig = SafeJsonConverter.Deserialize<StorageCenterConfig>(value);
                if (_configurationService.SetSCConfigValuesInRegistry(scConfig))
                {
                    return new HttpResponseMessage(HttpStatusCode.OK);
                }
                else
                {
                    // A false result from the service is not logged. Only an exception leaves a
                    // log entry.
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"UpdateSCConfig Exception");
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }
        }

        #endregion
    }
}
