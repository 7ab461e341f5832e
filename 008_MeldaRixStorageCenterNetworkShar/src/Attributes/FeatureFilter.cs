/*
 * Gates controller actions behind configuration switches read fresh on every call. The checks run
 * in a fixed order: connector enabled, then the read switch, then the write switch, then
 * check-in/checkout through ICicoUtility. The first failing check throws a 403 ODataException, so
 * the action never runs.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using System.Net;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Attributes
{
    /// <summary>
    /// Each constructor flag opts the route into one check; with all flags false, only the global
    /// IsEnabled switch applies.
    /// </summary>
    public class FeatureFilter(bool readFile = false, bool writeFile = false, bool lockFile = false)
        : ActionFilterAttribute
    {
        /// <summary>
        /// False marks a route that changes the share, so it needs the write switch.
        /// </summary>
        public bool AllowReadOnly { get => !writeFile; set => writeFile = !value; }

        public override void OnActionExecuting(ActionExecutingContext actionContext)
        {
            NetworkShareConnectorOptions networkShareConnectorOptions = MeldaRix.Libraries.V6Compatibility.V6Config.Get<NetworkShareConnectorOptions>();
            if (!networkShareConnectorOptions.IsEnabled)
            {
                throw new ODataException(HttpStatusCode.Forbidden, "This functionality is disabled");
            }

            if (readFile && !networkShareConnectorOptions.IsReadEnabled)
            {
                throw new ODataException(HttpStatusCode.Forbidden, "StorageZone Connector for Network File Shares is not read enabled.");
            }

            if (writeFile && !networkShareConnectorOptions.IsWriteEnable)
            {
                throw new ODataException(HttpStatusCode.Forbidden, "StorageZone Connector for Network File Shares is not write enabled.");
            }

            // The utility is resolved from the request's services even when lockFile is false;
            // only the lock check uses it.
            var cicoUtility = actionContext.HttpContext.RequestServices.GetService<ICicoUtility>();
            if (lockFile && !cicoUtility.IsCICOEnabled())
            {
                throw new ODataException(HttpStatusCode.Forbidden, "StorageZone Connector for Network File Shares features: CheckIn/Checkout are not enabled.");
            }

            // Reached only when every requested switch is on.
            base.OnActionExecuting(actionContext);
        }
    }
}
