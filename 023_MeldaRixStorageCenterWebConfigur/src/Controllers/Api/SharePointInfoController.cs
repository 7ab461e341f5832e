/*
 * Manages SharePoint connector entries through the configuration service. It can fetch one entry
 * by id or the whole list, replace one entry or the list, and delete by id. Both reads call
 * UpdateConfigUtils.UpdateConfig first, and they return null after logging when it returns false
 * or when the service throws. Writes and the delete skip that call and turn the service's boolean
 * result into OK or InternalServerError. Separate log messages for a false result and for an
 * exception let the log show which one caused a failure.
 */
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.Logging;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services;
using MeldaRix.StorageCenter.Web.Configuration.Infrastructure;
using MeldaRix.StorageCenter.Web.Configuration.Utils;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.Web.Configuration.Controllers.Api
{
    [ConfigServiceAuthentication]
    [Route("api/[controller]")]
    public class SharePointInfoController : ControllerBase
    {
        private readonly IConfigurationService _configurationService;
        private readonly ILogger<SharePointInfoController> _logger;

        /// <summary>
        /// Both dependencies are checked for null, so a missing one stops construction instead of
        /// failing inside an action.
        /// </summary>
        public SharePointInfoController(IConfigurationService configurationService, ILogger<SharePointInfoController> logger)
        {
            _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Answers a GET on api/SharePointInfo/{id} and on
        /// api/SharePointInfo/GetSharePointConnector/{id}. A GET on
        /// api/SharePointInfo/GetSharePointConnectors goes to the list action instead, because
        /// routing ranks a literal segment above the {id} parameter.
        /// </summary>
        [HttpGet("{id}")]
        [HttpGet("GetSharePointConnector/{id}")]
        public SharePointInfo GetSharePointConnector(String id)
        {
            if (UpdateConfigUtils.UpdateConfig(_configurationService))
            {
                try
                {
                    // The service's result for the id is returned unchanged. Only an exception or
                    // a false UpdateConfig makes this action return null.
                    return _configurationService.GetSharePointConnectorFromRegistry(id);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "GetSharePointConnector Exception");
                }
            }
            else
            {
                _logger.LogError("GetSharePointConnector UpdateConfig returned false");
            }
            return null;
        }

        /// <summary>
        /// A GET on the base route or on GetSharePointConnectors returns the full list that the
        /// service builds from the registry.
        /// </summary>
        [HttpGet]
        [HttpGet(nameof(GetSharePointConnectors))]
        public List<SharePointInfo> GetSharePointConnectors()
        {
            if (UpdateConfigUtils.UpdateConfig(_configurationService))
            {
                try
                {
                    return _configurationService.GetSharePointConnectorsFromRegistry();
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "GetSharePointConnectors Exception");
                }
            }
            else
            {
                _logger.LogError("GetSharePointConnectors UpdateConfig returned false");
            }
            // A null list here means the call failed, as opposed to an empty list. The default
            // formatters send it as 204 No Content.
            return null;
        }

        [HttpPut( "{id}")]
        [HttpPost("{id}")]
        [HttpPut(nameof(UpdateSharePointConnector) + "/{id}")]
        [HttpPost(nameof(UpdateSharePointConnector) + "/{id}")]
        public HttpResponseMessage UpdateSharePointConnector(String id, [FromBody] string value)
        {
            try
            {
                SharePointInfo sharePointInfo = SafeJsonConverter.Deserialize<SharePointInfo>(value);
                if (_configurationService.SetSharePointConnectorInfoInRegistry(sharePointInfo))
                {
                    return new HttpResponseMessage(HttpStatusCode.OK);
                }
                else
                {
                    _logger.LogError("UpdateSharePointConnector saveing returned False");
                    // A false result from the service is logged before InternalServerError is
                    // returned. An exception takes the catch path and is logged with its details.
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"UpdateSharePointConnector Exception");
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }
        }

        [HttpPut]
        [HttpPost]
        [HttpPut(nameof(UpdateSharePointConnectors))]
        [HttpPost(nameof(UpdateSharePointConnectors))]
        public HttpResponseMessage UpdateSharePointConnectors([FromBody] string value)
        {
            try
            {
                List<SharePointInfo> sharePointInfos = SafeJsonConverter.Deserialize<List<SharePointInfo>>(value);
                if (_configurationService.SetSharePointConnectorsInfoInRegistry(sharePointInfos))
                {
                    return new HttpResponseMessage(HttpStatusCode.OK);
                }
                else
                {
                    _logger.LogError("UpdateSharePointConnectors saving returned False");
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"UpdateSharePointConnectors Exception");
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }
        }

        [HttpDelete("{id}")]
        [HttpDelete(nameof(DeleteSharePointConnector) + "/{id}")]
        public HttpResponseMessage DeleteSharePointConnector(String id)
        {
            try
            {
                // Deletion is keyed by the route id alone. A false result and an exception both
                // end in InternalServerError, each with its own log message.
                if (_configurationService.DeleteSharePointConnectorFromRegistry(id))
                {
                    return new HttpResponseMessage(HttpStatusCode.OK);
                }
                else
                {
                    _logger.LogError("DeleteSharePointConnector deleting returned False");
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "DeleteSharePointConnector Exception");
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }
        }
    }
}
