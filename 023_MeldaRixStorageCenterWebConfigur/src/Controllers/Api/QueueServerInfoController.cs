/*
 * Manages queue server entries through the configuration service. It can read all entries or one
 * by id, replace one entry or the whole list, and delete an entry by id. Each read first needs
 * UpdateConfigUtils.UpdateConfig to return true; it logs and returns null when that call fails or
 * the service throws. Writes and the delete skip that call and map the service's boolean result to
 * an OK or InternalServerError message. They also turn any exception into InternalServerError
 * after logging it.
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
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.Web.Configuration.Controllers.Api
{
    [ConfigServiceAuthentication]
    [Route("api/[controller]")]
    public class QueueServerInfoController : ControllerBase
    {
        private readonly IConfigurationService _configurationService;
        private readonly ILogger<QueueServerInfoController> _logger;

        public QueueServerInfoController(IConfigurationService configurationService, ILogger<QueueServerInfoController> logger)
        {
            _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Matches a GET on api/QueueServerInfo and on api/QueueServerInfo/GetQueueServers. Routing
        /// ranks a literal segment above the {id} parameter of GetQueueServer, so the second URL is
        /// not taken as a lookup for an entry whose id is GetQueueServers.
        /// </summary>
        [HttpGet]
        [HttpGet(nameof(GetQueueServers))]
        public List<QueueServerInfo> GetQueueServers()
        {
            if (UpdateConfigUtils.UpdateConfig(_configurationService))
            {
                try
                {
                    return _configurationService.GetQueueServersFromRegistry();
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "GetQueueServers Exception");
                }
            }
            else
            {
                _logger.LogError("GetQueueServers UpdateConfig returned false");
            }
            return null;
        }

        /// <summary>
        /// Answers a GET on api/QueueServerInfo/{id} and on
        /// api/QueueServerInfo/GetQueueServer/{id}. The id reaches the service as it arrives from
        /// the route.
        /// </summary>
        [HttpGet("{id}")]
        [HttpGet(nameof(GetQueueServer) + "/{id}")]
        public QueueServerInfo GetQueueServer(String id)
        {
            if (UpdateConfigUtils.UpdateConfig(_configurationService))
            {
                try
                {
                    // Whatever the service returns for an id is passed back unchanged. Only an
                    // exception leads to the logged null path.
                    return _configurationService.GetQueueServerFromRegistry(id);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "GetQueueServer Exception");
                }
            }
            else
            {
                _logger.LogError("GetQueueServer UpdateConfig returned false");
            }
            return null;
        }

        [HttpPut( "{id}")]
        [HttpPost("{id}")]
        [HttpPut(nameof(UpdateQueueServer) + "/{id}")]
        [HttpPost(nameof(UpdateQueueServer) + "/{id}")]
        public HttpResponseMessage UpdateQueueServer(String id, [FromBody] string value)
        {
            try
            {
                QueueServerInfo queueServerInfo = SafeJsonConverter.Deserialize<QueueServerInfo>(value);
                if (_configurationService.SetQueueServerInfoInRegistry(queueServerInfo))
                {
                    return new HttpResponseMessage(HttpStatusCode.OK);
                }
                else
                {
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"UpdateQueueServer Exception");
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }
        }

        [HttpPut]
        [HttpPost]
        [HttpPut(nameof(UpdateQueueServers))]
        [HttpPost(nameof(UpdateQueueServers))]
        public HttpResponseMessage UpdateQueueServers([FromBody] string value)
        {
            try
            {
                List<QueueServerInfo> data = SafeJsonConverter.Deserialize<List<QueueServerInfo>>(value);
                if (_configurationService.SetQueueServersInRegistry(data))
                {
                    return new HttpResponseMessage(HttpStatusCode.OK);
                }
                else
                {
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"UpdateQueueServers Exception");
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }
        }

        [HttpDelete("{id}")]
        [HttpDelete(nameof(DeleteQueueServer) + "/{id}")]
        public HttpResponseMessage DeleteQueueServer(String id)
        {
            try
            {
                // Deletion is keyed only by the route id. A false result yields
                // InternalServerError with no log entry, whereas an exception is logged first.
                if (_configurationService.DeleteQueueServerFromRegistry(id))
                {
                    return new HttpResponseMessage(HttpStatusCode.OK);
                }
                else
                {
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "DeleteQueueServer Exception");
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }
        }
    }
}
