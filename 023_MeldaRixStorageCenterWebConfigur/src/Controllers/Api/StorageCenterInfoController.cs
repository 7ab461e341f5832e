/*
 * REST endpoints over storage center records held in the registry, each delegating to
 * IConfigurationService. Read actions first call UpdateConfigUtils.UpdateConfig and query the
 * service only when it returns true. On a false result or any exception they log and return null.
 * Write and delete actions skip that refresh: they deserialize JSON text from the body with
 * SafeJsonConverter, call the service, and map its boolean result to a 200 or 500
 * HttpResponseMessage. Exceptions in those actions are logged and also become 500. Every action
 * sits behind the ConfigServiceAuthentication attribute.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using MeldaRix.Libraries.Common;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Web.Configuration.Utils;
using MeldaRix.StorageCenter.Web.Configuration.Infrastructure;
using Microsoft.Extensions.Logging;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic;


namespace MeldaRix.StorageCenter.Web.Configuration.Controllers.Api
{
    [ApiController]
    [Route("api/[controller]")]
    [ConfigServiceAuthentication]
    public class StorageCenterInfoController : ControllerBase
    {
        private readonly IConfigurationService _configurationService;
        private readonly ILogger<StorageCenterInfoController> _logger;
        
        /// <summary>
        /// Both dependencies are checked here, so a missing registration fails when the controller
        /// is constructed rather than inside an action.
        /// </summary>
        public StorageCenterInfoController(IConfigurationService configurationService,ILogger<StorageCenterInfoController> logger)
        {
            _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        [HttpGet("{id}")]
        public StorageCenterInfo GetStorageCenter(string id)
        {
            if (UpdateConfigUtils.UpdateConfig(_configurationService))
            {
                try
                {
                  
                    // The return sits inside the try, so an exception from the registry lookup is
                    // logged below and the method falls through to return null.
                    return _configurationService.GetStorageCenterFromRegistry(id);
                    
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"GetStorageCenter Exception");
                }
            }
            else
            {
                _logger.LogError("GetStorageCenter UpdateConfig returned false");
            }
            
            return null;
        }        

        [HttpGet]
        public List<StorageCenterInfo> GetStorageCenters()
        {
            if (UpdateConfigUtils.UpdateConfig(_configurationService))
            {
                try
                {
                    return _configurationService.GetStorageCentersFromRegistry();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"GetStorageCenters Exception");
                }
            }
            else
            {
                _logger.LogError("GetStorageCenters UpdateConfig returned false");
            }

            return null;
        }

        [HttpPost("{id}")]
        [HttpPut("{id}")]
        public HttpResponseMessage UpdateStorageCenter(string id, [FromBody] string value)
        {

            try
            {

                // value is bound from the body as a string holding JSON text. A malformed payload
                // throws here and ends in the catch as a 500.
                StorageCenterInfo sc = SafeJsonConverter.Deserialize<StorageCenterInfo>(value);

                if (_configurationService.SetStorageCenterInfoInRegistry(sc))
                {
                    return new HttpResponseMessage(HttpStatusCode.OK);
                }
                else
                {
                    _logger.LogError("UpdateStorageCenter saving returned False");
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"UpdateStorageCenter Exception");
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }
        }

        [HttpPost]
        [HttpPut]
        public HttpResponseMessage UpdateStorageCenters([FromBody] string value)
        {

            try
            {

                List<StorageCenterInfo> scs = SafeJsonConverter.Deserialize<List<StorageCenterInfo>>(value);

                if (_configurationService.SetStorageCentersInRegistry(scs))
                {
                    return new HttpResponseMessage(HttpStatusCode.OK);
                }
                else
                {
                    _logger.LogError("UpdateStorageCenters saving returned False");
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"UpdateStorageCenters Exception");
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }
        }

        [HttpDelete]
        public HttpResponseMessage DeleteStorageCenter(string id)
        {
            try
            {

                if (_configurationService.DeleteStorageCenterFromRegistry(id))
                {
                    return new HttpResponseMessage(HttpStatusCode.OK);
                }
                else
                {
                    _logger.LogError("DeleteStorageCenter deleting returned False");
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"DeleteStorageCenter Exception");
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }
        }

    }
}
