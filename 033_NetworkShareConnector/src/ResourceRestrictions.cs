/*
 * Three Web API action filters that stop an action before it runs unless the connector's settings
 * allow it, throwing an ODataException with 403 Forbidden otherwise. Each first checks the
 * connector's overall IsEnabled switch and then one feature switch. A disabled connector therefore
 * always reports "This functionality is disabled", whatever the feature switches say. Settings are
 * read again on every call, so a configuration change applies from the next request.
 * base.OnActionExecuting runs only when both checks pass.
 */
using System.Net;
using System.Web.Http.Filters;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;

namespace NetworkShareConnector
{
    /// <summary>
    /// Read enabled action filter: the connector must be enabled and allow reads.
    /// </summary>
    public class ReadEnabled : ActionFilterAttribute
    {
        public override void OnActionExecuting(System.Web.Http.Controllers.HttpActionContext actionContext)
        {
            var options = V6Config.Get<NetworkShareConnectorOptions>();
            if (!options.IsEnabled)
            {
                throw new ODataException(HttpStatusCode.Forbidden, "This functionality is disabled");
            }
            // Reached only when the connector is enabled; IsReadEnabled false gives the
            // not-read-enabled message.
            if (!options.IsReadEnabled)
            {
                throw new ODataException(HttpStatusCode.Forbidden, "StorageZone Connector for Network File Shares is not read enabled.");
            }
            base.OnActionExecuting(actionContext);
        }
    }

    /// <summary>
    /// Write enabled action filter: the connector must be enabled and allow writes.
    /// </summary>
    public class WriteEnabled : ActionFilterAttribute
    {
        public override void OnActionExecuting(System.Web.Http.Controllers.HttpActionContext actionContext)
        {
            var options = V6Config.Get<NetworkShareConnectorOptions>();
            if (!options.IsEnabled)
            {
                throw new ODataException(HttpStatusCode.Forbidden, "This functionality is disabled");
            }
            // The write switch is spelled IsWriteEnable, not IsWriteEnabled.
            if (!options.IsWriteEnable)
            {
                throw new ODataException(HttpStatusCode.Forbidden, "StorageZone Connector for Network File Shares is not write enabled.");
            }
            base.OnActionExecuting(actionContext);
        }
    }

    /// <summary>
    /// Check-in/check-out action filter: the connector must be enabled and the lock service (019) turned on.
    /// </summary>
    public class CicoEnabled : ActionFilterAttribute
    {
        public override void OnActionExecuting(System.Web.Http.Controllers.HttpActionContext actionContext)
        {
            if (!V6Config.Get<NetworkShareConnectorOptions>().IsEnabled)
            {
                throw new ODataException(HttpStatusCode.Forbidden, "This functionality is disabled");
            }
            // The check-in/check-out state comes from a new CicoUtility on each call, not from
            // NetworkShareConnectorOptions.
            if (!new CicoUtility().IsCICOEnabled())
            {
                throw new ODataException(HttpStatusCode.Forbidden, "StorageZone Connector for Network File Shares features: CheckIn/Checkout are not enabled.");
            }
            base.OnActionExecuting(actionContext);
        }
    }
}
